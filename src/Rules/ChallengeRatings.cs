/*
 * Maps creatures to a challenge rating, turns that rating into kill XP, and computes a
 * save-difficulty tier. CrData.Table holds per-prefab ratings and can be extended through
 * Register. CrOf reads that table by prefab name and, when an entry is missing and config allows,
 * estimates a rating from health. KillXp passes the rating through the interpolated XpByCr table
 * and the configured star and global scales. SaveBonus works independently, combining biome, star
 * level and the boss flag. Table is a single static dictionary, so any registration changes every
 * later lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;

namespace TenthWorld.Rules
{
    public static class ChallengeRatings
    {
        // Register a CR override for a modded creature (e.g. from a data file).
        // Later registrations win.
        public static void Register(string prefabName, float cr)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            // Writes straight into the shared table, replacing a built-in entry with the same
            // name. Keys compare case-insensitively.
            CrData.Table[prefabName] = cr;
        }

        /// <summary>
        /// Returns -1 for empty or unknown names. The sentinel is negative because 0 is a valid
        /// rating, and callers test for values below zero.
        /// </summary>
        public static float Get(string prefabName)
            => (string.IsNullOrEmpty(prefabName) || !CrData.Table.TryGetValue(prefabName, out float cr)) ? -1f : cr;

        public static int XpFor(float cr) => CrData.XpFor(cr);

        // Save-DC difficulty tier: sum of biome tier and effective level tier;
        // bosses get the boss bonus on top.
        public static int SaveBonus(Character c)
        {
            if (c == null) return 0;
            int biome = 0;
            // Any exception from the biome lookup leaves the biome tier at 0 rather than
            // propagating.
            try { biome = Progression.BiomeIndex(Heightmap.FindBiome(c.transform.position)); } catch { }
            // Stars add their count: level 1 adds 0, and level 3 adds 2. Example: biome index 2,
            // level 3, boss with the default bonus 4 gives 2 + 2 + 4 = 8.
            int level = Math.Max(0, c.GetLevel() - 1);
            int boss = c.IsBoss() ? CoreConfigBossBonus() : 0;
            // Floors the tier at zero, in case the biome index is negative.
            return Math.Max(0, biome + level + boss);
        }
        /// <summary>
        /// Uses 4 while the config entry is unbound (null).
        /// </summary>
        private static int CoreConfigBossBonus() => Core.CoreConfig.BossSaveBonus == null ? 4 : Core.CoreConfig.BossSaveBonus.Value;
        public static float CrOf(Character c)
        {
            if (c == null) return -1f;
            // An explicit table entry, keyed by prefab name, takes priority over the health
            // estimate.
            float overridden = Get(Utils.GetPrefabName(c.gameObject));
            if (overridden >= 0f) return overridden;
            // The health estimate applies only when its config entry exists and is enabled.
            // Otherwise -1 is returned, meaning no rating.
            if (Core.CoreConfig.FallbackXpFromHealth != null && Core.CoreConfig.FallbackXpFromHealth.Value)
                return CrData.EstimateFromHealth(c.m_health, c.IsBoss());
            return -1f;
        }

        // XP awarded for killing `c`: CR XP scaled by the per-star bonus and the global XP scale.
        public static int KillXp(Character c)
        {
            // A null character gets -1 from CrOf, so the method returns 0 before c.GetLevel is
            // reached.
            float cr = CrOf(c);
            if (cr < 0f) return 0;
            int starPerLevel = System.Math.Max(0, c.GetLevel() - 1);
            // Example: CR 2 gives 450. A level 3 creature has starPerLevel 2; with XpStarBonus 0.5
            // and XpScale 1, that is 450 × 2.0 × 1 = 900.
            double xp = XpFor(cr) * (1.0 + CoreConfig.XpStarBonus.Value * starPerLevel) * CoreConfig.XpScale.Value;
            return (int)System.Math.Round(xp);
        }
    }

    public static class CrData
    {
        // 5e creature XP by challenge rating
        public static readonly System.Collections.Generic.KeyValuePair<float, int>[] XpByCr = new[]
        {
            new System.Collections.Generic.KeyValuePair<float,int>(0f, 10),
            new System.Collections.Generic.KeyValuePair<float,int>(0.125f, 25),
            new System.Collections.Generic.KeyValuePair<float,int>(0.25f, 50),
            new System.Collections.Generic.KeyValuePair<float,int>(0.5f, 100),
            new System.Collections.Generic.KeyValuePair<float,int>(1f, 200),
            new System.Collections.Generic.KeyValuePair<float,int>(2f, 450),
            new System.Collections.Generic.KeyValuePair<float,int>(3f, 700),
            new System.Collections.Generic.KeyValuePair<float,int>(4f, 1100),
            new System.Collections.Generic.KeyValuePair<float,int>(5f, 1800),
            new System.Collections.Generic.KeyValuePair<float,int>(6f, 2300),
            new System.Collections.Generic.KeyValuePair<float,int>(7f, 2900),
            new System.Collections.Generic.KeyValuePair<float,int>(8f, 3900),
            new System.Collections.Generic.KeyValuePair<float,int>(9f, 5000),
            new System.Collections.Generic.KeyValuePair<float,int>(10f, 5900),
            new System.Collections.Generic.KeyValuePair<float,int>(11f, 7200),
            new System.Collections.Generic.KeyValuePair<float,int>(12f, 8400),
            new System.Collections.Generic.KeyValuePair<float,int>(13f, 10000),
            new System.Collections.Generic.KeyValuePair<float,int>(14f, 11500),
            new System.Collections.Generic.KeyValuePair<float,int>(15f, 13000),
            new System.Collections.Generic.KeyValuePair<float,int>(16f, 15000),
            new System.Collections.Generic.KeyValuePair<float,int>(17f, 18000),
            new System.Collections.Generic.KeyValuePair<float,int>(18f, 20000),
            new System.Collections.Generic.KeyValuePair<float,int>(19f, 22000),
            new System.Collections.Generic.KeyValuePair<float,int>(20f, 25000),
            new System.Collections.Generic.KeyValuePair<float,int>(21f, 33000),
            new System.Collections.Generic.KeyValuePair<float,int>(22f, 41000),
            new System.Collections.Generic.KeyValuePair<float,int>(23f, 50000),
            new System.Collections.Generic.KeyValuePair<float,int>(24f, 62000),
            new System.Collections.Generic.KeyValuePair<float,int>(25f, 75000),
            new System.Collections.Generic.KeyValuePair<float,int>(30f, 155000),
        };

        /// <summary>
        /// Relies on XpByCr being sorted ascending by key, because the scan looks for the first
        /// bracketing pair.
        /// </summary>
        public static int XpFor(float cr)
        {
            if (cr < 0f) return 0;
            // Linear interpolation between thresholds.
            var t = XpByCr;
            // Ratings of 30 or more return 155000; values past the last key are not extrapolated.
            if (cr >= t[t.Length - 1].Key) return t[t.Length - 1].Value;
            for (int i = 0; i < t.Length - 1; i++)
            {
                // A rating within 0.0005 of a table key returns that entry's value exactly, which
                // absorbs float noise such as 0.125 stored imprecisely.
                if (System.Math.Abs(cr - t[i].Key) < 0.0005f) return t[i].Value;
                if (cr > t[i].Key && cr < t[i + 1].Key)
                {
                    // Example: CR 0.375 lies between 0.25 (50) and 0.5 (100), so f = 0.5 and the
                    // result is 75. CR 27 lies between 25 (75000) and 30 (155000), so f = 0.4 and
                    // the result is 107000.
                    float f = (cr - t[i].Key) / (t[i + 1].Key - t[i].Key);
                    return (int)System.Math.Round(t[i].Value + f * (t[i + 1].Value - t[i].Value));
                }
            }
            // Reached only when no comparison above succeeds, for example with a NaN rating.
            return t[t.Length - 1].Value;
        }

        // Fallback CR estimate from base health for unmapped creatures (e.g. modded content).
        public static float EstimateFromHealth(float baseHealth, bool boss)
        {
            // Each bound is inclusive: health 12 gives 0, 13 gives 0.125, 450 gives 3, 451 gives
            // 5, and anything above 6000 gives 15. Ratings 4, 7, 9 and 12 are never produced.
            float cr;
            if (baseHealth <= 12f) cr = 0f;
            else if (baseHealth <= 30f) cr = 0.125f;
            else if (baseHealth <= 60f) cr = 0.25f;
            else if (baseHealth <= 100f) cr = 0.5f;
            else if (baseHealth <= 160f) cr = 1f;
            else if (baseHealth <= 300f) cr = 2f;
            else if (baseHealth <= 450f) cr = 3f;
            else if (baseHealth <= 650f) cr = 5f;
            else if (baseHealth <= 900f) cr = 6f;
            else if (baseHealth <= 1300f) cr = 8f;
            else if (baseHealth <= 2000f) cr = 10f;
            else if (baseHealth <= 3000f) cr = 11f;
            else if (baseHealth <= 6000f) cr = 13f;
            else cr = 15f;
            // Bosses are floored at CR 3, so even a low-health boss yields at least 700 base XP
            // from XpFor.
            if (boss && cr < 3f) cr = 3f;
            return cr;
        }

        // Prefab names that award no XP (training dummies, the player, etc.)
        public static readonly HashSet<string> NoXp = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TrainingDummy", "piece_TrainingDummy", "Player", "Wolf_spiritcaller",
            "Boar_spiritcaller", "Bjorn_spiritcaller", "Moose_spiritcaller", "Skeleton_Friendly",
            "staff_greenroots_tentaroot"
        };

        // Challenge rating by prefab name. Approximate 5e values.
        public static readonly Dictionary<string, float> Table = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            // Meadows
            { "Hare", 0f }, { "Hen", 0f }, { "Chicken", 0f },
            { "Deer", 0f }, { "Deer_White", 0.125f }, { "Boar", 0.125f }, { "Boar_piggy", 0f }, { "Neck", 0.125f },
            { "Greyling", 0.125f }, { "Skeleton_Meadows", 0.25f }, { "Skeleton_Meadows_noarcher", 0.25f },
            { "Eikthyr", 3f }, { "Aspect_Eikthyr", 3f },
            // Black forest
            { "Greydwarf", 0.25f }, { "Greydwarf_Shaman", 1f }, { "Greydwarf_Elite", 2f },
            { "Skeleton", 0.25f }, { "Skeleton_NoArcher", 0.25f }, { "Skeleton_aspect", 0.25f },
            { "Ghost", 1f }, { "Ghost_sleeping", 1f }, { "Ghost_old", 2f }, { "Ghost_Void", 4f },
            { "Troll", 5f }, { "Troll_sleeping", 5f }, { "Troll_Summoned", 5f },
            { "Bjorn", 3f }, { "Bjorn_sleeping", 3f },
            { "gd_king", 6f }, { "Aspect_Elder", 6f },
            // Swamp
            { "Draugr", 1f }, { "Draugr_sleeping", 1f }, { "Draugr_Ranged", 1f }, { "Draugr_Ranged_sleeping", 1f },
            { "Draugr_Elite", 3f }, { "Draugr_Elite_sleeping", 3f },
            { "Blob", 0.5f }, { "BlobAspect", 0.5f }, { "BlobElite", 2f },
            { "Leech", 0.5f }, { "Leech_cave", 0.5f }, { "Wraith", 5f }, { "Surtling", 1f },
            { "Abomination", 6f },
            { "Skeleton_Poison", 2f },
            { "Skeleton_Swamps", 1f }, { "Skeleton_Swamps_noarcher", 1f },
            { "Bat_Swamp", 0f },
            { "Writhan", 4f }, { "Tendril", 0f }, { "Tendril_back", 0f },
            { "TentaRoot", 0.5f }, { "Aspect_TentaRoot", 0.5f }, { "TentaRoot_wild", 0.5f },
            { "Bonemass", 9f }, { "Aspect_Bonemass", 9f },
            // Plains
            { "Wolf", 1f }, { "Wolf_cub", 0.125f }, { "Ulv", 0.5f }, { "Bat", 0f }, { "Hatchling", 2f },
            { "StoneGolem", 5f }, { "Fenring", 3f }, { "Fenring_Cultist", 4f },
            // Mountains
            { "Skeleton_Mountains", 1f }, { "Skeleton_Mountains_noarcher", 1f }, { "Dragon", 12f }, { "Aspect_Moder", 12f },
            { "Goblin", 2f }, { "GoblinArcher", 2f }, { "GoblinShaman", 3f }, { "GoblinBrute", 5f },
            { "Goblin_Gem", 4f },
            // Mistlands
            { "Deathsquito", 2f }, { "Lox", 6f }, { "Lox_Calf", 1f }, { "Unbjorn", 6f },
            { "BlobTar", 3f }, { "GoblinKing", 14f }, { "Aspect_Yagluth", 14f },
            { "Seeker", 7f }, { "SeekerBrood", 1f }, { "SeekerBrute", 9f }, { "Tick", 3f },
            { "Gjall", 8f }, { "Mistile", 1f },
            { "Dverger", 6f }, { "DvergerTest", 6f }, { "DvergerMage", 7f },
            { "DvergerMageFire", 7f }, { "DvergerMageIce", 7f }, { "DvergerMageSupport", 7f },
            { "SeekerQueen", 16f }, { "Aspect_SeekerQueen", 16f }, { "Hive", 10f }, { "TheHive", 8f },
            // Ashlands + Deep North
            { "Charred_Melee", 7f }, { "Charred_Archer", 6f }, { "Charred_Mage", 8f },
            { "Charred_Twitcher", 5f }, { "Charred_Twitcher_Summoned", 2f },
            { "Charred_Melee_Dyrnwyn", 10f }, { "Charred_Melee_Fader", 2f }, { "Charred_Archer_Fader", 2f },
            { "FallenValkyrie", 12f }, { "Morgen", 12f }, { "Morgen_NonSleeping", 12f },
            { "Volture", 6f }, { "BlobLava", 6f },
            { "Asksvin", 7f }, { "Asksvin_hatchling", 3f }, { "BonemawSerpent", 10f },
            { "DvergerAshlands", 8f }, { "FallenWarrior", 8f },
            { "Fader", 19f }, { "Aspect_Fader", 19f },
            { "Frysling", 3f }, { "FrostWisp", 4f }, { "Seal", 3f }, { "Seal_Pup", 0f }, { "Moose", 6f }, { "Moose_calf", 1f },
            { "Skeleton_DeepNorth", 3f }, { "GoblinDeepNorth", 4f }, { "DvergerDeepNorth", 9f },
            { "Greydwarf_Frozen", 2f }, { "Greydwarf_Shaman_Frozen", 3f }, { "BlobFrost", 3f },
            { "TrollFrost", 10f }, { "JotunWarrior", 12f }, { "JotunWarriorDualWield", 12f },
            { "JotunWitch", 11f }, { "ShadowPerson", 8f }, { "Elaking", 8f }, { "ElakingLantern", 6f },
            { "ElakingMole", 10f }, { "Barka", 11f }, { "BlobMork", 5f }, { "BlobMorkMini", 2f },
            { "FrozenKing", 16f }, { "FrozenKing_p2", 17f }, { "FrozenKing_p3", 21f },
            { "Serpent", 5f }, { "Skeleton_Hildir", 6f }, { "Skeleton_Hildir_nochest", 4f },
            { "Fenring_Cultist_Hildir", 8f }, { "Fenring_Cultist_Hildir_nochest", 6f },
            { "GoblinBruteBros", 9f }, { "GoblinBruteBros_nochest", 7f }, { "GoblinBrute_Hildir", 5f },
            { "GoblinShaman_Hildir", 5f }, { "GoblinShaman_Hildir_nochest", 3f },
            { "BogWitchKvastur", 3f },
        };
    }
}
