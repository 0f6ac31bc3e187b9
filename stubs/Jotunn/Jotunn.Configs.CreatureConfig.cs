// Stand-in for Jotunn (mod library): Jotunn.Configs.CreatureConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public Character.Faction? Faction { get; set; }
        public List<SpawnConfig> SpawnConfigs { get; } = new List<SpawnConfig>();
        public void AddSpawnConfig(SpawnConfig spawnConfig) => SpawnConfigs.Add(spawnConfig);
    }
}
