using System;
using TenthWorld.Core;

namespace TenthWorld.Rules
{
    // Pure DnD math with no Unity/Jotunn types, so it's unit-testable outside the game.
    // Scores are the scaled internal 1..20 range: a 10 is the human baseline.
    public static class RulesParams
    {
        /// <summary>
        /// Two 15s cost 9 each and use the whole budget, so the other scores must stay at 8.
        /// </summary>
        public static int PointBuyBudget = 18;
        public static int PointBuyMin = 8;
        public static int PointBuyMax = 15;
        public static int ScoreCap = 20;
        public static int WizardExtraSlots = 1;
        public static int AbsoluteMaxLevel = 20;

        // Tunable level caps; BossLevelCaps is indexed by the number of bosses defeated.
        public static int MaxLevel = 6;
        public static int[] BossLevelCaps = { 2, 4, 6, 9, 12, 15, 18, 20, 20 };
    }

    public static class DndMath
    {
        public static readonly int[] XpThresholds =
        {
            0, 300, 900, 2700, 6500, 14000, 23000, 34000, 48000, 64000, 85000,
            100000, 120000, 140000, 165000, 195000, 225000, 265000, 305000, 355000
        };

        public static readonly int[] AsiLevels = { 4, 8, 12, 16, 19 };

        /// <summary>
        /// Floor keeps odd scores below 10 rounding down: 9 gives -1, where integer division would
        /// give 0.
        /// </summary>
        public static int Mod(int score) => (int)Math.Floor((score - 10) / 2.0);

        public static int ProficiencyBonus(int level)
        {
            if (level < 1) level = 1;
            // Levels 1 to 4 give +2, levels 5 to 8 give +3, and levels 17 to 20 give +6; levels
            // below 1 count as 1.
            return 2 + ((level - 1) / 4);
        }

        public static int SpellSaveDc(int level, int magMod) => 8 + ProficiencyBonus(level) + magMod;

        public static int ClampScore(int score) => Math.Max(1, Math.Min(RulesParams.ScoreCap, score));

        // Point-buy cost to set one base score: 1 per point up to 13, then 2 per point.
        public static int PointBuyCost(int score)
        {
            if (score <= RulesParams.PointBuyMin) return 0;
            // Scores above the maximum are priced as the maximum; ValidatePointBuy rejects them
            // separately.
            if (score > RulesParams.PointBuyMax) score = RulesParams.PointBuyMax;
            int cost = 0;
            for (int s = RulesParams.PointBuyMin + 1; s <= score; s++) cost += s <= 13 ? 1 : 2;
            return cost;
        }

        public static int PointBuySpent(int[] baseStats)
        {
            if (baseStats == null) return 0;
            int total = 0;
            foreach (int b in baseStats) total += PointBuyCost(b);
            return total;
        }

        // Returns null when valid, otherwise a short human-readable reason.
        public static string ValidatePointBuy(int[] baseStats)
        {
            if (baseStats == null || baseStats.Length != 4) return "Base stats must be 4 numbers (STR, DEX, CON, MAG).";
            foreach (int b in baseStats)
                if (b < RulesParams.PointBuyMin || b > RulesParams.PointBuyMax)
                    return $"Base scores must be between {RulesParams.PointBuyMin} and {RulesParams.PointBuyMax}.";
            int spent = PointBuySpent(baseStats);
            if (spent > RulesParams.PointBuyBudget) return $"Point buy over budget ({spent}/{RulesParams.PointBuyBudget}).";
            return null;
        }

        // Max HP bonus per character level, in game hit points. Averages hit-die/2 + 1 + Con mod, scaled.
        public static float MaxHpBonus(int level, int hitDie, int conMod, float perLevelScale)
        {
            // A d8 with Con +2 at scale 1 gives 7 per level, so level 3 gets 21. A negative
            // per-level value is raised to 0, and levels below 1 count as 1.
            float perLevel = (hitDie / 2f + 1f + conMod) * perLevelScale;
            if (perLevel < 0f) perLevel = 0f;
            return System.Math.Max(1, level) * perLevel;
        }

        // XP needed to reach a level (cumulative).
        public static int XpForLevel(int level)
        {
            if (level <= 1) return 0;
            if (level <= XpThresholds.Length) return XpThresholds[level - 1];
            // Past the table each level adds 50000, e.g. level 21 needs 405000.
            return XpThresholds[XpThresholds.Length - 1] + (level - XpThresholds.Length) * 50000;
        }

        // Level implied by a cumulative XP total.
        public static int LevelFromXp(int xp)
        {
            int level = 1;
            // The result never exceeds AbsoluteMaxLevel; zero or negative XP gives level 1.
            for (int l = 2; l <= RulesParams.AbsoluteMaxLevel; l++)
            {
                if (xp < XpForLevel(l)) break;
                level = l;
            }
            return level;
        }

        public static bool IsAsiLevel(int level)
        {
            foreach (int a in AsiLevels) if (a == level) return true;
            return false;
        }

        public static int AsiCount(int level)
        {
            int n = 0;
            foreach (int a in AsiLevels) if (level >= a) n++;
            return n;
        }

        // Boss-gated level cap.
        public static int LevelCap(int bossesDefeated, int maxLevel, int[] bossCaps)
        {
            // A null or empty table falls back to BossLevelCaps.
            if (bossCaps == null || bossCaps.Length == 0) bossCaps = RulesParams.BossLevelCaps;
            // Negative counts use the first entry; counts past the end reuse the last entry.
            int idx = Math.Max(0, Math.Min(bossCaps.Length - 1, bossesDefeated));
            // With 3 bosses the table gives 9, but MaxLevel 6 limits it to 6; a maxLevel below 1
            // counts as 1.
            int bossCap = Math.Min(bossCaps[idx], Math.Max(1, maxLevel));
            return Math.Max(1, Math.Min(RulesParams.AbsoluteMaxLevel, bossCap));
        }

        public static int LevelCap(int bossesDefeated) => LevelCap(bossesDefeated, RulesParams.MaxLevel, RulesParams.BossLevelCaps);

        // XP may top up to just below the next level's threshold while still capped.
        public static int XpBankLimit(int cap)
        {
            if (cap >= RulesParams.AbsoluteMaxLevel) return 1073741823;
            // With cap 6, XpForLevel(7) is 23000, so XP banks up to 22999 and the level stays at
            // 6.
            return XpForLevel(cap + 1) - 1;
        }

        // Adds XP (clamped to the bank limit) and reports the new level (never decreases).
        public static int ApplyXp(int xp, int oldLevel, int amount, int cap, out int newLevel)
        {
            // The sum is done in long so a large amount cannot overflow; negative amounts add
            // nothing.
            long total = (long)xp + Math.Max(0, amount);
            int limit = XpBankLimit(cap);
            if (total > limit) total = limit;
            // If xp already exceeds the limit (a lower cap), the total is kept at xp rather than
            // reduced.
            if (total < xp) total = xp;
            int newXp = (int)total;
            // The level never drops below oldLevel and never rises past cap, even when the banked
            // XP is higher.
            newLevel = Math.Max(oldLevel, Math.Min(cap, LevelFromXp(newXp)));
            return newXp;
        }

        // d20 save probability: chance the save beats the DC.
        public static float SaveChance(int dc, int saveBonus)
        {
            // At DC 15 with a +3 bonus the chance is (21 - 12) / 20 = 0.45. It is clamped to 5%
            // and 95%.
            float chance = (21f - (dc - saveBonus)) / 20f;
            if (chance < .05f) chance = .05f;
            if (chance > .95f) chance = .95f;
            return chance;
        }
    }
}
