/*
 * Classifies a worn item into an armor category from its name and stats, tests a name against
 * metal keywords, and checks a proficiency mask against a category. Classify first consults a
 * caller-supplied override map, such as one built by ParseOverrides from a config string. It then
 * tries lowercase substring lists in a fixed priority, and finally numeric thresholds. The only
 * shared state is the static readonly name arrays.
 */
using System;
using System.Collections.Generic;
using TenthWorld.Core;

namespace TenthWorld.Rules
{
    // Pure armor classification: no Unity/Jotunn types, so it's unit-testable. Explicit
    // per-item overrides always win; otherwise we fall back to vanilla name/stat heuristics.
    public static class ArmorRules
    {
        /// <summary>
        /// Order decides ties: any positive eitrRegen beats every name list, and lists are tried
        /// robes, heavy, medium, then light. So "berserkerundead" lands in Medium before Light's
        /// "berserker" is reached. Example with no name match, movement 0 and armor 14: not ≤1.01,
        /// not ≥30, but ≥12, so the result is Medium.
        /// </summary>
        public static ArmorCategory Classify(string name, float armor, float movement, float eitrRegen,
            IDictionary<string, ArmorCategory> overrides)
        {
            if (string.IsNullOrEmpty(name)) return ArmorCategory.None;
            // The override lookup uses the original name and the map's own comparer, so a map from
            // ParseOverrides matches regardless of case.
            if (overrides != null && overrides.TryGetValue(name, out ArmorCategory over)) return over;
            string lower = name.ToLowerInvariant();
            if (eitrRegen > 0f) return ArmorCategory.Robes;
            if (ContainsAny(lower, RobeNames)) return ArmorCategory.Robes;
            if (ContainsAny(lower, HeavyNames)) return ArmorCategory.Heavy;
            if (ContainsAny(lower, MediumNames)) return ArmorCategory.Medium;
            if (ContainsAny(lower, LightNames)) return ArmorCategory.Light;
            // Stat heuristics.
            if (movement <= -0.05f) return ArmorCategory.Heavy;      // armor-type speed penalty
            // Armor of 1.0 or less with no name match counts as Robes.
            if (armor <= 1.01f) return ArmorCategory.Robes;
            if (armor >= 30f) return ArmorCategory.Heavy;
            if (armor >= 12f) return ArmorCategory.Medium;
            return ArmorCategory.Light;
        }

        /// <summary>
        /// Each keyword is trimmed and lowercased before the substring test, so " Iron" matches
        /// "IronHelmet". Null or empty keywords are skipped, and a null name or keyword list gives
        /// false.
        /// </summary>
        public static bool IsMetal(string name, IEnumerable<string> keywords)
        {
            if (string.IsNullOrEmpty(name) || keywords == null) return false;
            string lower = name.ToLowerInvariant();
            foreach (string k in keywords)
                if (!string.IsNullOrEmpty(k) && lower.Contains(k.Trim().ToLowerInvariant())) return true;
            return false;
        }

        /// <summary>
        /// Picks the category with the larger underlying integer, so the result depends on the
        /// enum's declaration order.
        /// </summary>
        public static ArmorCategory Heaviest(ArmorCategory a, ArmorCategory b) => (ArmorCategory)Math.Max((int)a, (int)b);

        public static bool IsProficient(ArmorProf prof, ArmorCategory worn)
        {
            switch (worn)
            {
                // Each armored category needs its own flag bit in the proficiency mask.
                case ArmorCategory.Light: return (prof & ArmorProf.Light) != 0;
                case ArmorCategory.Medium: return (prof & ArmorProf.Medium) != 0;
                case ArmorCategory.Heavy: return (prof & ArmorProf.Heavy) != 0;
                default: return true; // no body armor, or robes (no proficiency required)
            }
        }

        // "ItemName=Light;ItemName2=Heavy" -> dictionary of category overrides.
        public static Dictionary<string, ArmorCategory> ParseOverrides(string text)
        {
            var dict = new Dictionary<string, ArmorCategory>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return dict;
            // Entries may be separated by ';' or ','; empty pieces are dropped.
            string[] items = text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in items)
            {
                int eq = item.IndexOf('=');
                // Skips pieces with no '=' or with '=' as the first character.
                if (eq <= 0) continue;
                string key = item.Substring(0, eq).Trim();
                string val = item.Substring(eq + 1).Trim();
                if (key.Length == 0) continue;
                // Unrecognised category names are ignored. The parse is case-insensitive, and a
                // repeated key keeps the last value.
                if (Enum.TryParse(val, true, out ArmorCategory c)) dict[key] = c;
            }
            return dict;
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            // Plain substring test; the haystack is already lowercased and every list entry is
            // lowercase.
            for (int i = 0; i < needles.Length; i++) if (haystack.Contains(needles[i])) return true;
            return false;
        }

        private static readonly string[] RobeNames = { "rags", "tunic", "dress", "harvester", "mage", "robe" };
        private static readonly string[] HeavyNames = { "bronze", "iron", "padded", "pcuirass", "pgreaves", "carapace", "flametal", "heavy", "plate" };
        private static readonly string[] MediumNames = { "root", "wolf", "fenring", "fenris", "lox", "medium", "berserkerundead", "berserker_undead" };
        private static readonly string[] LightNames = { "leather", "troll", "armorask", "berserker" };
    }
}
