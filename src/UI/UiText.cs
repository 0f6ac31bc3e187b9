/*
 * Turns game and mod identifiers into player-facing text for the interface. Spell and feature
 * lookups go through the spell engine and feature registry and fall back to Pretty on a miss or an
 * exception, so callers always get a string. FeaturesFor and NextBossName combine registry or
 * config data with these formatters. The static tables at the end supply exact names Pretty cannot
 * derive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.UI
{
    internal static class UiText
    {
        /// <summary>Turns an ID into a display name: "bear_totem" -> "Bear Totem", "two_weapon" -> "Two Weapon".
        /// A hand-written override table handles the IDs whose casing or punctuation is part of the name.</summary>
        public static string Pretty(string id)
        {
            // Null or empty ids give an empty string.
            if (string.IsNullOrEmpty(id)) return "";

            // Overrides match the exact, case-sensitive id and bypass all splitting.
            if (NameOverrides.TryGetValue(id, out var over)) return over;

            // IDs also arrive in PascalCase ("Primeval", "BlackForest"). Split on case
            // boundaries as well as underscores, so the display name is the same either way.
            var sb = new System.Text.StringBuilder(id.Length + 4);
            bool atStart = true;
            // For "twoWeapon", the "t" is capitalized at the start, and the upper "W" after a
            // lower "o" opens a new word, giving "Two Weapon"; only a lower-to-upper change
            // splits, never a digit.
            for (int i = 0; i < id.Length; i++)
            {
                char ch = id[i];
                if (ch == '_' || ch == '-') { sb.Append(' '); atStart = true; continue; }
                if (i > 0 && char.IsUpper(ch) && char.IsLower(id[i - 1])) { sb.Append(' '); atStart = true; }
                sb.Append(atStart ? char.ToUpperInvariant(ch) : ch);
                atStart = false;
            }
            // Each word after the first that is in SmallWords is lowered, so "rage_of_storms"
            // becomes "Rage of Storms" instead of "Rage Of Storms".
            var parts = sb.ToString().Split(' ');
            for (int i = 1; i < parts.Length; i++)
            {
                if (SmallWords.Contains(parts[i].ToLowerInvariant())) parts[i] = parts[i].ToLowerInvariant();
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Only 1 to 9 have numerals; 0 yields an empty string and any other value falls back to
        /// digits, so Roman(12) is "12".
        /// </summary>
        public static string Roman(int n) => n >= 0 && n < RomanNumerals.Length ? RomanNumerals[n] : n.ToString();

        /// <summary>
        /// Any stat other than STR, DEX and CON is labelled MAG.
        /// </summary>
        public static string StatName(Stat s) => s switch
        {
            Stat.STR => "STR", Stat.DEX => "DEX", Stat.CON => "CON", _ => "MAG",
        };

        public static string StatBlurb(Stat s) => s switch
        {
            Stat.STR => "melee damage, carry weight",
            Stat.DEX => "bow and knife damage, cheaper attacks and dodges",
            Stat.CON => "bonus hit points each level",
            _ => "spell power, spell save DC, trader prices",
        };

        /// <summary>
        /// Zero and positives gain a plus sign: 0 gives "+0", -3 gives "-3".
        /// </summary>
        public static string Signed(int v) => v < 0 ? v.ToString() : "+" + v;

        public static string CasterName(CasterType t) => t switch
        {
            CasterType.Full => "Full caster",
            CasterType.Half => "Half caster",
            CasterType.Pact => "Pact caster",
            _ => "Non-caster",
        };

        /// <summary>
        /// Lists granted proficiencies in fixed order; Light | Shields gives "Light, Shields", and
        /// no flags give "Robes only".
        /// </summary>
        public static string ArmorText(ArmorProf a)
        {
            var parts = new List<string>();
            if ((a & ArmorProf.Light) != 0) parts.Add("Light");
            if ((a & ArmorProf.Medium) != 0) parts.Add("Medium");
            if ((a & ArmorProf.Heavy) != 0) parts.Add("Heavy");
            if ((a & ArmorProf.Shields) != 0) parts.Add("Shields");
            return parts.Count > 0 ? string.Join(", ", parts) : "Robes only";
        }

        /// <summary>The category the WORN ITEM belongs to — singular, because about an item
        /// ("Your armor: Light armor"). ArmorProf is the plural about the *class*.</summary>
        public static string ArmorCategoryName(ArmorCategory c) => c switch
        {
            ArmorCategory.Robes => "Robes",
            ArmorCategory.Light => "Light armor",
            ArmorCategory.Medium => "Medium armor",
            ArmorCategory.Heavy => "Heavy armor",
            _ => "No armor",
        };

        /// <summary>Player-facing name for a <see cref="SpellSkill"/>.</summary>
        public static string SkillName(SpellSkill s) => s switch
        {
            SpellSkill.Faith => "Faith",
            SpellSkill.Elemental => "Elemental Magic",
            _ => "Blood Magic",
        };

        /// <summary>
        /// Other damage types use their enum name in lower case.
        /// </summary>
        public static string DamageName(DndDamage d) => d switch
        {
            DndDamage.Healing => "healing",
            _ => d.ToString().ToLowerInvariant(),
        };

        /// <summary>
        /// Cooldown appears only for level 0 or lower spells above 0.05 s, so a level 0 Elemental
        /// spell with cooldown 2 reads "Cantrip | Elemental Magic | 2s cooldown".
        /// </summary>
        public static string SpellMeta(SpellDef s)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(s.Level <= 0 ? "Cantrip" : "Level " + s.Level);
            sb.Append(" | ").Append(SkillName(s.Skill));
            if (s.Concentration) sb.Append(" | Concentration");
            if (s.Cooldown > 0.05f && s.Level <= 0) sb.Append(" | ").Append(s.Cooldown.ToString("0.#")).Append("s cooldown");
            return sb.ToString();
        }

        /// <summary>Display name for a spell id, from the registry, falling back to <see cref="Pretty"/>.</summary>
        public static string SpellName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Engine errors are swallowed, so a missing or failing entry still gets a readable
            // name from Pretty.
            try
            {
                var def = SpellEngine.Get(id);
                if (def != null && !string.IsNullOrEmpty(def.Name)) return def.Name;
            }
            catch { }
            return Pretty(id);
        }

        /// <summary>
        /// Uses the same lookup and fallback as SpellName, against the feature registry.
        /// </summary>
        public static string FeatureName(string id)
        {
            try
            {
                var fi = Features.FeatureRegistry.Describe(id);
                if (fi != null && !string.IsNullOrEmpty(fi.Name)) return fi.Name;
            }
            catch { }
            return Pretty(id);
        }

        /// <summary>
        /// Gives an empty string, not derived text, when no description is found or the lookup
        /// throws.
        /// </summary>
        public static string FeatureDescription(string id)
        {
            try
            {
                var fi = Features.FeatureRegistry.Describe(id);
                if (fi != null && !string.IsNullOrEmpty(fi.Description)) return fi.Description;
            }
            catch { }
            return "";
        }

        /// <summary>Everything the character has picked up so far, in level-up order — name plus
        /// description. Falls back to the class and race tables when the registry has nothing.</summary>
        public static List<FeatureInfo> FeaturesFor(CharacterRecord rec)
        {
            var list = new List<FeatureInfo>();
            // A throwing registry is logged at debug level and treated like an empty result.
            try
            {
                var all = Features.FeatureRegistry.AllFor(rec);
                if (all != null)
                {
                    foreach (var fi in all)
                    {
                        if (fi != null) list.Add(fi);
                    }
                }
            }
            catch (Exception e)
            {
                TWLog.Debug("[UI] FeatureRegistry.AllFor failed: " + e.Message);
            }
            if (list.Count > 0)
            {
                // Registry entries with blank names get one from Pretty, written onto the returned
                // objects.
                foreach (var fi in list)
                {
                    if (string.IsNullOrEmpty(fi.Name)) fi.Name = Pretty(fi.Id);
                }
                return list;
            }

            // Used only when the registry gave nothing: class features up to the character's level
            // in ascending level order, then race traits tagged level 0.
            var cd = CharacterApi.GetClassDef(rec.Class);
            if (cd != null)
            {
                var levels = new List<int>(cd.FeaturesByLevel.Keys);
                levels.Sort();
                foreach (int lvl in levels)
                {
                    if (lvl > rec.Level) continue;
                    foreach (var id in cd.FeaturesByLevel[lvl])
                    {
                        list.Add(new FeatureInfo { Id = id, Name = FeatureName(id), Description = FeatureDescription(id), Level = lvl });
                    }
                }
            }

            var race = CharacterApi.GetRaceDef(rec.Race);
            if (race != null)
            {
                foreach (var id in race.TraitIds)
                {
                    list.Add(new FeatureInfo { Id = id, Name = FeatureName(id), Description = FeatureDescription(id), Level = 0 });
                }
            }
            return list;
        }

        /// <summary>
        /// Covers levels oldLevel+1 through newLevel inclusive, so 3 to 5 checks levels 4 and 5,
        /// and an equal or lower newLevel gives an empty list.
        /// </summary>
        public static List<string> NewFeatureNames(ClassDef cd, int oldLevel, int newLevel)
        {
            var result = new List<string>();
            if (cd == null) return result;
            for (int lvl = oldLevel + 1; lvl <= newLevel; lvl++)
            {
                if (!cd.FeaturesByLevel.TryGetValue(lvl, out var ids)) continue;
                foreach (var id in ids)
                {
                    if (id == "asi") continue; // shown separately
                    result.Add(FeatureName(id));
                }
            }
            return result;
        }

        /// <summary>The first configured boss key not yet held, checked against the world and/or
        /// the player depending on the key mode, as a display name.</summary>
        public static string NextBossName()
        {
            try
            {
                // Mode "Player" checks only player keys, "World" only world keys, and any other
                // value checks both, where either source counts as defeated.
                string mode = CoreConfig.BossKeyMode.Value;
                bool checkWorld = mode != "Player";
                bool checkPlayer = mode != "World";
                var zone = ZoneSystem.instance;
                var player = Player.m_localPlayer;
                // Keys are tried in configured order, and the first one not yet defeated decides
                // the result.
                foreach (var key in CoreConfig.ParseStringList(CoreConfig.BossKeys.Value))
                {
                    bool defeated = (checkWorld && zone != null && zone.GetGlobalKey(key))
                        || (checkPlayer && player != null && player.HaveUniqueKey(key));
                    if (!defeated)
                        return BossNames.TryGetValue(key, out var name) ? name : Pretty(key.Replace("defeated_", ""));
                }
            }
            catch { }
            // Null means every listed key is held, the list is empty, or the lookup threw.
            return null;
        }

        public static int ConfiguredMaxLevel()
        {
            // A config read that throws yields 20.
            try { return CoreConfig.MaxLevel.Value; }
            catch { return 20; }
        }

        /// <summary>
        /// Ids whose display form Pretty cannot build, such as apostrophes, parenthesized tags or
        /// lower-case connecting words.
        /// </summary>
        private static readonly Dictionary<string, string> NameOverrides = new Dictionary<string, string>
        {
            { "asi", "Ability Score Improvement" },
            { "devils_sight", "Devil's Sight" },
            { "unarmored_defense_con", "Unarmored Defense (CON)" },
            { "unarmored_defense_mag", "Unarmored Defense (MAG)" },
            { "jack_of_all_trades", "Jack of All Trades" },
            { "hunters_mark", "Hunter's Mark" },
            { "BlackForest", "Black Forest" },
            { "GreatWeapon", "Great Weapon" },
        };

        /// <summary>
        /// Compared against each word lowered; the first word is never lowered.
        /// </summary>
        private static readonly HashSet<string> SmallWords = new HashSet<string> { "of", "the", "and", "to", "a", "in" };

        /// <summary>
        /// Index 0 maps to an empty string, and the table stops at 9.
        /// </summary>
        private static readonly string[] RomanNumerals =
        {
            "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX",
        };

        /// <summary>
        /// Both frozenking keys map to the same name, so either one held or missing reads the same.
        /// </summary>
        private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
        {
            { "defeated_eikthyr", "Eikthyr" },
            { "defeated_gdking", "The Elder" },
            { "defeated_bonemass", "Bonemass" },
            { "defeated_dragon", "Moder" },
            { "defeated_goblinking", "Yagluth" },
            { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" },
            { "defeated_frozenking_p3", "Kall Fimbulbringer" },
            { "defeated_frozenking", "Kall Fimbulbringer" },
        };
    }
}
