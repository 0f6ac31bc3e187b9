// Stand-in for Jotunn (mod library): Jotunn.Configs.SpawnConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    /// <summary>
    /// Every property here starts at its type's default, zero or false, unless it is set. Jotunn's
    /// own SpawnConfig gives most of these properties non-zero defaults, so a config that leaves
    /// one unset gets a different value here than in Jotunn.
    /// </summary>
    public class SpawnConfig
    {
        public string Name { get; set; }
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; }
        public int MaxSpawned { get; set; }
        public float SpawnInterval { get; set; }
        public float SpawnChance { get; set; }
        public float SpawnDistance { get; set; }
        public int MinGroupSize { get; set; }
        public int MaxGroupSize { get; set; }
        public float GroupRadius { get; set; }
        /// <summary>
        /// In Jotunn, SpawnAtDay and SpawnAtNight both default to true; in this stub they start
        /// false.
        /// </summary>
        public bool SpawnAtDay { get; set; }
        public bool SpawnAtNight { get; set; }
        public float MinAltitude { get; set; }
        public float MaxAltitude { get; set; }
        public float MaxTilt { get; set; }
        public bool SpawnInForest { get; set; }
        public bool SpawnOutsideForest { get; set; }
        /// <summary>
        /// In Jotunn, MinLevel and MaxLevel default to 1; in this stub they start at 0.
        /// </summary>
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
    }
}
