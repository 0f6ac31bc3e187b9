using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// How a creature definition is turned into a prefab.
    /// </summary>
    internal enum CreatureKind
    {
        /// <summary>A clone of a vanilla creature with its stats overridden.</summary>
        Clone,
        /// <summary>A humanoid NPC built in code by the bandit or cultist builders.</summary>
        Humanoid,
        /// <summary>A treasure-chest trap assembled in code (see Bestiary/Mimic).</summary>
        Mimic
    }

    /// <summary>
    /// One natural spawn rule. The defaults describe a single Black Forest spawn, day and night, in
    /// and outside forest.
    /// </summary>
    internal sealed class SpawnRule
    {
        public string Tag = "";
        public Heightmap.Biome Biome = Heightmap.Biome.BlackForest;
        public int Max = 1;
        public float Interval = 1500f;
        public float Chance = 10f;
        public float Distance = 40f;
        public int GroupMin = 1;
        public int GroupMax = 1;
        public float GroupRadius = 4f;
        public bool Day = true;
        public bool Night = true;
        public float MinAltitude = 1f;
        public float MaxAltitude = 1000f;
        public float MaxTilt = 35f;
        public bool InForest = true;
        public bool OutsideForest = true;

        public SpawnConfig ToConfig(string prefabName)
        {
            // Name is prefab + "_" + Tag, so rules of one prefab need distinct tags to get
            // distinct names. BiomeArea is always Everything, and levels are pinned to 1.
            return new SpawnConfig()
            {
                Name = prefabName + "_" + Tag,
                Biome = Biome,
                BiomeArea = Heightmap.BiomeArea.Everything,
                MaxSpawned = Max,
                SpawnInterval = Interval,
                SpawnChance = Chance,
                SpawnDistance = Distance,
                MinGroupSize = GroupMin,
                MaxGroupSize = GroupMax,
                GroupRadius = GroupRadius,
                SpawnAtDay = Day,
                SpawnAtNight = Night,
                MinAltitude = MinAltitude,
                MaxAltitude = MaxAltitude,
                MaxTilt = MaxTilt,
                SpawnInForest = InForest,
                SpawnOutsideForest = OutsideForest,
                MinLevel = 1,
                MaxLevel = 1
            };
        }

        public string Describe()
        {
            string when = Day && Night ? "day+night" : (Day ? "day" : "night");
            string where = InForest && OutsideForest ? "" : (InForest ? ", forest only" : ", outside forest only");
            // A group range is printed only when GroupMax exceeds 1.
            string group = GroupMax > 1 ? string.Format(", group {0}-{1}", GroupMin, GroupMax) : "";
            // With the defaults this reads "BlackForest max 1, every 1500s @ 10%, day+night".
            return string.Format("{0} max {1}, every {2:0}s @ {3:0.#}%{4}, {5}{6}",
                Biome, Max, Interval, Chance, group, when, where);
        }
    }

    /// <summary>
    /// Static data for one creature plus its config entries and runtime state.
    /// </summary>
    internal sealed class CreatureDef
    {
        public CreatureKind Kind = CreatureKind.Clone;
        /// <summary>Prefab id part; full prefab name is "TW_" + Id.</summary>
        public string Id;
        /// <summary>Name shown above the creature (fallback display name).</summary>
        public string DisplayName;
        /// <summary>Vanilla prefab to clone (used when <see cref="Kind"/> is <see cref="CreatureKind.Clone"/>).</summary>
        public string Base;
        /// <summary>Challenge rating shown in the bestiary (fractions as decimals: 0.5 = 1/2).</summary>
        public float Cr;
        /// <summary>Max health.</summary>
        public float Health;
        /// <summary>Skin color to tint the model with, null keeps the base creature's look.</summary>
        public Color? Tint;
        /// <summary>Faction override, null keeps the base creature's faction.</summary>
        public Character.Faction? Faction;
        /// <summary>Creature group override, null keeps the base creature's group.</summary>
        public string Group;
        /// <summary>Optional script that runs once on the prefab after the stats above have been applied.</summary>
        public Action<GameObject> Customize;
        /// <summary>Replacement loot, empty list = drops nothing. Null keeps the base creature's loot without its trophies.</summary>
        public DropSpec[] Drops;
        /// <summary>Adds a leader-group component to the prefab.</summary>
        public bool LeaderGroup;

        // Config.
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> SpawnMultiplier;
        public ConfigEntry<float> HealthCfg;
        public ConfigEntry<float> DamageCfg;

        // Runtime.
        public bool Registered;
        public GameObject PrefabObject;
        public readonly List<SpawnSystem.SpawnData> LiveSpawns = new List<SpawnSystem.SpawnData>();

        /// <summary>
        /// Id "Stirge" gives "TW_Stirge".
        /// </summary>
        public string Prefab
        {
            get { return "TW_" + Id; }
        }

        /// <summary>
        /// Id "Stirge" gives "tw_stirge_name". A null Id throws here, while Prefab would just yield
        /// "TW_".
        /// </summary>
        public string NameKey
        {
            get { return "tw_" + Id.ToLowerInvariant() + "_name"; }
        }

        /// <summary>
        /// False while either entry is unbound. A multiplier of 0 turns spawning off even when
        /// enabled.
        /// </summary>
        public bool SpawnsAllowed
        {
            get { return Enabled != null && Enabled.Value && SpawnMultiplier != null && SpawnMultiplier.Value > 0f; }
        }

        /// <summary>Damage multiplier of the creature.</summary>
        public float DamageScale = 1f;
        public float PushScale = 1f;
        /// <summary>Uniform scale applied to the spawned prefab (0.5 = half size).</summary>
        public float Scale = 1f;
        /// <summary>Spawn rules of the prefab.</summary>
        public SpawnRule[] Spawns = new SpawnRule[0];
        public string VanillaNote = "";
        public string Mechanic = "";
    }

    internal sealed class DropSpec
    {
        public string Prefab;
        public int Min = 1;
        public int Max = 1;
        /// <summary>Drop chance 0-1.</summary>
        public float Chance = 1f;

        /// <summary>
        /// No checks here. ApplyDrops lifts a Max below Min up to Min.
        /// </summary>
        public DropSpec(string prefab, int min, int max, float chance)
        {
            Prefab = prefab;
            Min = min;
            Max = max;
            Chance = chance;
        }
    }
}
