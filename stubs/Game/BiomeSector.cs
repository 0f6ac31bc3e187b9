// Stand-in for the game's own classes: BiomeSector, a discovered biome as the player's biome list keeps it.

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
    public static string GetBiomeName(Heightmap.Biome biome) => biome.ToString();
    public override bool Equals(object obj) => obj is BiomeSector other && other.Biome == Biome;
    public override int GetHashCode() => (int)Biome;
}
