// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomCreature, with only the members the mod uses.

namespace Jotunn.Entities
{
    // A creature prefab with the game's spawn entries made from its config's spawn configs.
    public class CustomCreature
    {
        /// <summary>A copy of the creature prefab basePrefabName, renamed to name.</summary>
        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab != null) Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Apply(creatureConfig);
        }

        /// <summary>
        /// The fixReference argument is ignored in this stub, unlike Jotunn, which keeps it so that
        /// mock references inside the prefab are resolved when the creature is added.
        /// </summary>
        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            Apply(creatureConfig);
        }

        public GameObject Prefab { get; }
        public List<SpawnSystem.SpawnData> Spawns { get; } = new List<SpawnSystem.SpawnData>();

        private void Apply(CreatureConfig config)
        {
            if (Prefab == null) return;
            Character character = Prefab.GetComponent<Character>();
            if (character != null)
            {
                if (config.Name != null) character.m_name = config.Name;
                if (config.Group != null) character.m_group = config.Group;
                if (config.Faction.HasValue) character.m_faction = config.Faction.Value;
            }
            foreach (SpawnConfig spawn in config.SpawnConfigs)
            {
                Spawns.Add(new SpawnSystem.SpawnData
                {
                    m_enabled = true,
                    m_prefab = Prefab,
                    m_biome = spawn.Biome,
                    m_maxSpawned = spawn.MaxSpawned,
                    m_spawnInterval = spawn.SpawnInterval,
                    m_spawnChance = spawn.SpawnChance,
                    m_spawnDistance = spawn.SpawnDistance,
                    m_groupSizeMin = spawn.MinGroupSize,
                    m_groupSizeMax = spawn.MaxGroupSize,
                    m_groupRadius = spawn.GroupRadius,
                    m_spawnAtDay = spawn.SpawnAtDay,
                    m_spawnAtNight = spawn.SpawnAtNight
                });
            }
        }
    }
}
