// Stand-in for the game's own classes: Heightmap, the terrain. The world here is flat ground at height 0, and one
// biome everywhere at a time (the host moves the player between biomes by setting HostBiome).

public class Heightmap : MonoBehaviour
{
    public static Biome HostBiome = Biome.Meadows;

    public static Heightmap.Biome FindBiome(Vector3 point) => HostBiome;

    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }

    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}
