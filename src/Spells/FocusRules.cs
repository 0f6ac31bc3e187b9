using System;

namespace TenthWorld.Spells
{
    /// <summary>
    /// Focus rules with no game references. SpellFocus wires these to the
    /// consuming spell, the equipped item and the crafting tables.
    /// </summary>
    public static class FocusRules
    {
        /// <summary>Default top levels for wood through flametal.</summary>
        public static readonly int[] DefaultTopLevels = { 2, 4, 6, 9, 12, 15, 20 };

        /// <summary>Required for offensive spells by default, optional for all spells or none.</summary>
        public static bool Required(Core.ClassId cls, Core.SpellDef spell, FocusRequirement requirement, bool racialFree = false)
        {
            // No focus is needed for a null spell, a racial free cast with uses left, or when the
            // requirement is None.
            if (spell == null || racialFree || requirement == FocusRequirement.None) return false;
            // Only these six classes ever need a focus. Any other class, including shield users
            // such as Paladin, casts without one.
            if (cls != Core.ClassId.Bard && cls != Core.ClassId.Cleric && cls != Core.ClassId.Druid &&
                cls != Core.ClassId.Sorcerer && cls != Core.ClassId.Warlock && cls != Core.ClassId.Wizard) return false;
            // All skips the archetype check, so every spell of these classes needs a focus.
            if (requirement == FocusRequirement.All) return true;
            switch (spell.Archetype)
            {
                case Core.SpellArchetype.Projectile:
                case Core.SpellArchetype.Ray:
                case Core.SpellArchetype.Cone:
                case Core.SpellArchetype.Line:
                case Core.SpellArchetype.SphereAtPoint:
                case Core.SpellArchetype.Melee:
                case Core.SpellArchetype.Zone:
                case Core.SpellArchetype.Summon:
                case Core.SpellArchetype.Control:
                    return true;
                // Archetypes not listed above never need a focus under Offensive.
                default:
                    return false;
            }
        }

        /// <summary>A focus channels levels up to its top level.</summary>
        public static bool Allows(int spellLevel, int topLevel) =>
            topLevel > 0 && Core.Scaling.HomeLevelForSpellLevel(spellLevel) <= topLevel;

        /// <summary>
        /// A level 10 caster holding a focus with top level 6 is scaled as level 6.
        /// </summary>
        public static int CappedLevel(int characterLevel, int topLevel) => Math.Min(characterLevel, topLevel);

        /// <summary>Focus bonus scales spell power.</summary>
        public static float QualityMultiplier(int quality, float bonus) =>
            1f + bonus * (Math.Max(1, quality) - 1);

        /// <summary>Upgrade material is independent of the quality being created.</summary>
        public static int UpgradeAmount(int baseAmount, float fraction) => (int)Math.Ceiling(baseAmount * fraction);

        /// <summary>
        /// Tiers 1 to 7 line up with DefaultTopLevels and the staff tiers in the same order, so
        /// tier 3 channels like the third staff.
        /// </summary>
        public const string DefaultShieldTiers =
            "ShieldWood:1,ShieldWoodTower:1,ShieldBronzeBuckler:2,ShieldBoneTower:3,ShieldBanded:3," +
            "ShieldIronBuckler:3,ShieldIronTower:3,ShieldSilver:4,ShieldSerpentscale:4,ShieldBlackmetal:5," +
            "ShieldBlackmetalTower:5,ShieldCarapace:6,ShieldCarapaceBuckler:6,ShieldFlametal:7,ShieldFlametalTower:7";

        /// <summary>Held-shield tier from a prefab:tier configuration table.</summary>
        public static int ShieldTier(string prefab, string table)
        {
            // Zero means the item isn't a focus.
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(table)) return 0;
            foreach (string entry in table.Split(','))
            {
                string[] pair = entry.Split(':');
                // Malformed pairs are skipped. The key is trimmed before comparing, and
                // int.TryParse allows surrounding spaces in the tier.
                if (pair.Length != 2 || pair[0].Trim() != prefab ||
                    !int.TryParse(pair[1], out int tier)) continue;
                // The first matching entry decides the result, so a later duplicate is never read.
                // A tier outside 1 to 7 gives 0.
                return tier >= 1 && tier <= FocusRules.DefaultTopLevels.Length ? tier : 0;
            }
            return 0;
        }
    }
}
