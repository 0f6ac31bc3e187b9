using System;
using TenthWorld.Core;

namespace TenthWorld.Spells
{
    /// <summary>
    /// Spell power and the factors derived from the caster's skill and
    /// casting modifier.
    ///
    ///   Power   = (dice + flat + mod) × per-point × tier
    ///   Value   = Power × skill × mod × class bonus
    ///   Span    = base × (floor + (1 − floor) × skill)      duration
    /// </summary>
    public static class SpellPower
    {
        public const float DefaultFloor = 0.4f;
        public const float DefaultPerPoint = 4f;
        public const float DurationFloor = 0.6f;
        public const int SkillPerDcPoint = 25;

        public static int Flat(SpellDef s)
        {
            if (s == null) return 0;
            // Only magic_missile carries a flat point.
            return s.Id == "magic_missile" ? 1 : 0;
        }

        /// <summary>Sum of the rolled dice at their maxima.</summary>
        public static int DiceMax(SpellDef s) => s == null ? 0 : s.DiceCount * s.DiceSides;

        /// <summary>Power in points: the dice at their maxima, the flat part, and the casting modifier.</summary>
        public static float Points(SpellDef s, float extraFlat, int magMod) =>
            s == null ? 0f : Math.Max(0f, DiceMax(s) + Flat(s) + extraFlat + (s.AddCastingMod ? magMod : 0));

        /// <summary>
        /// 2d6 maximum 12, plus modifier 3 when added, is 15 points; at 4 per point and tier 1 that
        /// gives power 60.
        /// </summary>
        public static float Power(SpellDef s, float extraFlat, int magMod, float perPoint, float tierScale) =>
            Points(s, extraFlat, magMod) * perPoint * tierScale;

        /// <summary>
        /// At 0.1 per point, modifier −3 gives 0.7, and −6 would give 0.4 but is held at 0.5.
        /// </summary>
        public static float MagFactor(int magMod, float perMod) => Math.Max(0.5f, 1f + perMod * magMod);

        /// <summary>
        /// Skill 0→100 mapped from the floor up to 1.
        /// </summary>
        public static float SkillFactor(float skill, float floor)
        {
            // Skill is clamped to 0–100; with floor 0.4, skill 50 gives 0.7 and skill 150 gives 1.
            float f = Math.Max(0f, Math.Min(1f, skill / 100f));
            return floor + (1f - floor) * f;
        }

        public static float Value(float power, float skillFactor, float magFactor, float classBonus) =>
            power * skillFactor * magFactor * classBonus;

        /// <summary>
        /// Durations shrink less than values: the floor sits at 60% and full
        /// skill reaches the base duration. The casting modifier does not
        /// touch it.
        /// </summary>
        public static float DurationFactor(float skill)
        {
            // Skill 0 gives 0.6, 50 gives 0.8, and 100 or more gives 1.
            float f = Math.Max(0f, Math.Min(1f, skill / 100f));
            return DurationFloor + (1f - DurationFloor) * f;
        }

        /// <summary>
        /// Bonus DC points from skill: +1 at 25, +2 at 50, +3 at 75, +4 at
        /// 100, and without a cap above (+5 at 125 …).
        /// </summary>
        public static int DcSkillBonus(float skill) => (int)Math.Floor(Math.Max(0f, skill) / SkillPerDcPoint);

        /// <summary>
        /// Proficiency 2, modifier 3, skill 50: 8 + 2 + 3 + 2 = 15.
        /// </summary>
        public static int SaveDc(int proficiency, int magMod, float skill) => 8 + proficiency + magMod + DcSkillBonus(skill);

        /// <summary>Beams at the caster's level: 1 → 1 beam, 5 → 2, 11 → 3, 17 → 4.</summary>
        public static int EldritchBeams(int characterLevel)
        {
            if (characterLevel >= 17) return 4;
            if (characterLevel >= 11) return 3;
            if (characterLevel >= 5) return 2;
            return 1;
        }

        /// <summary>Sleep's pool: the dice maximum as hit points, scaled like everything else.</summary>
        public static float SleepPool(SpellDef s, float hpPerPoint, float tierScale, float skillFactor) =>
            DiceMax(s) * hpPerPoint * tierScale * skillFactor;

        /// <summary>A value's span from its floor to its full power, as text.</summary>
        public static string Range(float power, float floor)
        {
            // Power 60 with floor 0.4 reads "24–60". Math.Round rounds halves to even, so 2.5
            // becomes 2, and hi is never below lo.
            int lo = Math.Max(0, (int)Math.Round(power * floor));
            int hi = Math.Max(lo, (int)Math.Round(power));
            return lo == hi ? hi.ToString() : lo + "–" + hi;
        }
    }
}
