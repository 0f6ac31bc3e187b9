/*
 * Turns two text tables into per-race starting skill levels and per-class core skill lists. The
 * parsed results live in static fields that EnsureTables fills lazily from the defaults, Apply
 * replaces from config, and ResetToDefaults clears. All names go through Norm, which keeps only
 * lowercase letters and digits, so "Elemental Magic", "elemental_magic" and "ElementalMagic"
 * resolve to the same skill. StartingLevels adds ClassCoreStart to each core skill on top of the
 * race levels, and XpMultiplier scales experience by ClassCoreXpMultiplier for core skills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Skills;

namespace TenthWorld.Core
{
    /// <summary>Race skill bonuses and class core skills, parsed from config tables, and the starting skill levels they give.</summary>

    public static class SkillData
    {
        // Race:Skill=Level,...; entries. "Weapons" raises every weapon skill.
        public const string DefaultRaceTable = "Human:Weapons=5,Blocking=5;Elf:Bows=15,Sneak=15,Dodge=10,Knives=5;HalfElf:Bows=10,Sneak=10,BloodMagic=5,Swords=5;Dwarf:Pickaxes=20,Axes=10,Clubs=10,Blocking=10,Crafting=10;Halfling:Sneak=20,Knives=10,Dodge=10,Cooking=15;Gnome:ElementalMagic=10,Crafting=15,Crossbows=10;HalfOrc:Axes=15,Clubs=10,Unarmed=10,Run=10;Tiefling:ElementalMagic=15,BloodMagic=10,Knives=5;Dragonborn:Swords=10,Polearms=10,ElementalMagic=10,Blocking=5;Goliath:Clubs=15,Run=10,Jump=10,Swim=10,Polearms=5";
        /// <summary>
        /// The class table lists Class:Skill,Skill;... with no levels. Every listed skill becomes a
        /// core skill that receives ClassCoreStart and the core XP multiplier.
        /// </summary>
        public const string DefaultClassTable = "Barbarian:Axes,Clubs,Unarmed,Run;Bard:Knives,Swords,BloodMagic,Dodge;Cleric:Clubs,Blocking,Faith;Druid:Spears,ElementalMagic,BloodMagic,Farming;Fighter:Swords,Axes,Polearms,Blocking;Monk:Unarmed,Dodge,Run,Jump;Paladin:Swords,Clubs,Blocking,Faith;Ranger:Bows,Spears,Sneak,Run;Rogue:Knives,Swords,Crossbows,Sneak,Dodge;Sorcerer:ElementalMagic,Dodge;Warlock:ElementalMagic,BloodMagic,Knives;Wizard:ElementalMagic,BloodMagic";
        public const int DefaultClassCoreStart = 5;
        public const float DefaultClassCoreXpMultiplier = 1.5f;

        /// <summary>
        /// A null value means "not parsed yet". EnsureTables fills it from the defaults on the next
        /// read.
        /// </summary>
        static Dictionary<RaceId, Dictionary<SkillType, int>> _races;
        static Dictionary<ClassId, SkillType[]> _cores;
        /// <summary>
        /// The lookup is built once on first use and never invalidated, which is fine because it
        /// depends only on the enum and fixed aliases.
        /// </summary>
        static Dictionary<string, SkillType> _lookup;

        /// <summary>
        /// A null input yields "". For example, "Half-Elf" becomes "halfelf" and matches
        /// RaceId.HalfElf.
        /// </summary>
        static string Norm(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s ?? "")
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        static Dictionary<string, SkillType> Lookup()
        {
            if (_lookup != null) return _lookup;
            var m = new Dictionary<string, SkillType>();
            // None and All are excluded, so neither can appear in a table.
            foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
                if (t != SkillType.None && t != SkillType.All)
                    m[Norm(t.ToString())] = t;
            // The aliases are added after the enum names, so they win over any enum name that
            // normalizes to the same key.
            m["elemental"] = SkillType.ElementalMagic;
            m["blood"] = SkillType.BloodMagic;
            m["faith"] = Faith.Skill;
            return _lookup = m;
        }

        public static bool TryParseSkill(string name, out SkillType skill)
            => Lookup().TryGetValue(Norm(name), out skill);

        /// <summary>Display name: "ElementalMagic" -> "Elemental Magic".</summary>
        public static string DisplayName(SkillType t)
        {
            // Faith.Skill is answered before the generic split, so it always shows as "Faith".
            if (t == Faith.Skill) return "Faith";
            var s = t.ToString();
            var sb = new System.Text.StringBuilder(s.Length + 2);
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes in only where an uppercase letter follows a lowercase one, so
                // "BloodMagic" becomes "Blood Magic" while runs of capitals stay joined.
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        static bool TryParseRace(string name, out RaceId race)
        {
            string n = Norm(name);
            // This is a linear scan over the enum values, and None is skipped so "none" never
            // parses as a race.
            foreach (RaceId r in Enum.GetValues(typeof(RaceId)))
                if (r != RaceId.None && Norm(r.ToString()) == n) { race = r; return true; }
            race = RaceId.None;
            return false;
        }

        static bool TryParseClass(string name, out ClassId cls)
        {
            string n = Norm(name);
            foreach (ClassId c in Enum.GetValues(typeof(ClassId)))
                if (c != ClassId.None && Norm(c.ToString()) == n) { cls = c; return true; }
            cls = ClassId.None;
            return false;
        }

        /// <summary>Parses Race:Skill=Level,Skill=Level;... tables. Unknown names go into errors.</summary>
        public static Dictionary<RaceId, Dictionary<SkillType, int>> ParseRaceTable(string text, List<string> errors)
        {
            var result = new Dictionary<RaceId, Dictionary<SkillType, int>>();
            // Entries may be separated by ';' or by newlines, and whitespace-only chunks are
            // dropped after trimming.
            foreach (string chunk in (text ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string c = chunk.Trim();
                if (c.Length == 0) continue;
                int colon = c.IndexOf(':');
                // colon <= 0 rejects both a missing colon (-1) and an empty race name (0).
                if (colon <= 0 || !TryParseRace(c.Substring(0, colon), out var race))
                {
                    errors?.Add($"unknown race in '{c}'");
                    continue;
                }
                // A race listed in more than one chunk keeps accumulating into the same map.
                var map = result.TryGetValue(race, out var existing) ? existing
                    : (result[race] = new Dictionary<SkillType, int>());
                foreach (string part in c.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    // eq <= 0 rejects a missing '=' and an empty skill name. A non-integer level
                    // is reported and that entry is skipped.
                    if (eq <= 0 || !int.TryParse(part.Substring(eq + 1).Trim(), out int level))
                    {
                        errors?.Add($"bad skill '{part.Trim()}' for {race}");
                        continue;
                    }
                    // Levels are clamped to 0–100, so 150 becomes 100 and -5 becomes 0.
                    level = Math.Max(0, Math.Min(100, level));
                    string skillName = part.Substring(0, eq);
                    // "Weapons" raises every skill in ClassData.AllWeaponSkills, currently nine.
                    // Because Raise keeps the higher value, Human's "Weapons=5" followed by
                    // "Clubs=3" leaves Clubs at 5.
                    if (Norm(skillName) == "weapons")
                    {
                        foreach (var ws in ClassData.AllWeaponSkills)
                            Raise(map, ws, level);
                    }
                    else if (!TryParseSkill(skillName, out var skill))
                    {
                        errors?.Add($"unknown skill '{skillName.Trim()}' for {race}");
                    }
                    else
                    {
                        Raise(map, skill, level);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Duplicate skills within a class are dropped. A class repeated in a later chunk replaces
        /// its earlier list, and a class with no valid skills gets an empty array.
        /// </summary>
        public static Dictionary<ClassId, SkillType[]> ParseClassTable(string text, List<string> errors)
        {
            var result = new Dictionary<ClassId, SkillType[]>();
            foreach (string chunk in (text ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string c = chunk.Trim();
                if (c.Length == 0) continue;
                int colon = c.IndexOf(':');
                if (colon <= 0 || !TryParseClass(c.Substring(0, colon), out var cls))
                {
                    errors?.Add($"unknown class in '{c}'");
                    continue;
                }
                var list = new List<SkillType>();
                foreach (string part in c.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!TryParseSkill(part, out var skill))
                    {
                        errors?.Add($"unknown skill '{part.Trim()}' for {cls}");
                        continue;
                    }
                    if (!list.Contains(skill)) list.Add(skill);
                }
                result[cls] = list.ToArray();
            }
            return result;
        }

        static void Raise(Dictionary<SkillType, int> map, SkillType skill, int level)
        {
            // Keeps the highest level seen for a skill and never lowers one.
            if (!map.TryGetValue(skill, out int cur) || level > cur) map[skill] = level;
        }

        static void EnsureTables()
        {
            // The defaults are parsed with a null error list, so any problems in them are not
            // reported.
            if (_races == null) _races = ParseRaceTable(DefaultRaceTable, null);
            if (_cores == null) _cores = ParseClassTable(DefaultClassTable, null);
        }

        /// <summary>Applies config tables (empty string = defaults). Returns problem messages.</summary>
        public static List<string> Apply(string raceTable, string classTable, int classCoreStart, float classCoreXpMultiplier)
        {
            var errors = new List<string>();
            var races = ParseRaceTable(raceTable, errors);
            var cores = ParseClassTable(classTable, errors);
            // A table that yields no entries, whether empty or made entirely of unknown names,
            // falls back to the defaults, while its errors are still returned. A non-empty table
            // replaces the defaults entirely, so races or classes it omits get nothing.
            _races = races.Count > 0 ? races : ParseRaceTable(DefaultRaceTable, null);
            _cores = cores.Count > 0 ? cores : ParseClassTable(DefaultClassTable, null);
            // The start bonus is clamped to 0–100, and the multiplier is floored at 0.
            ClassCoreStart = Math.Max(0, Math.Min(100, classCoreStart));
            ClassCoreXpMultiplier = Math.Max(0f, classCoreXpMultiplier);
            return errors;
        }

        public static void ResetToDefaults()
        {
            // Clearing to null makes the next RaceSkills or CoreSkills call re-parse the default
            // tables.
            _races = null;
            _cores = null;
            ClassCoreStart = SkillData.DefaultClassCoreStart;
            ClassCoreXpMultiplier = SkillData.DefaultClassCoreXpMultiplier;
        }

        public static IReadOnlyDictionary<SkillType, int> RaceSkills(RaceId race)
        {
            EnsureTables();
            // On a hit this returns the stored dictionary itself through a read-only view. On a
            // miss it returns a fresh empty one.
            return _races.TryGetValue(race, out var m) ? m : new Dictionary<SkillType, int>();
        }

        public static SkillType[] CoreSkills(ClassId cls)
        {
            EnsureTables();
            return _cores.TryGetValue(cls, out var v) ? v : new SkillType[0];
        }

        /// <summary>
        /// None is never a core skill, even if it somehow reached the list.
        /// </summary>
        public static bool IsCoreSkill(ClassId cls, SkillType skill)
            => skill != SkillType.None && Array.IndexOf(CoreSkills(cls), skill) >= 0;

        /// <summary>Starting levels for a race + class combination: race skills first, then class core skills get +ClassCoreStart (capped to 0–100).</summary>
        public static Dictionary<SkillType, int> StartingLevels(RaceId race, ClassId cls)
        {
            // With the defaults, Human + Fighter gives Swords, Axes and Polearms 5 + 5 = 10,
            // Blocking 5 + 5 = 10, while the other weapon skills stay at 5.
            var levels = new Dictionary<SkillType, int>();
            foreach (var kv in RaceSkills(race))
                levels[kv.Key] = kv.Value;
            foreach (var skill in CoreSkills(cls))
            {
                // TryGetValue leaves cur at 0 when the race gives no level, so a core-only skill
                // starts at ClassCoreStart.
                levels.TryGetValue(skill, out int cur);
                levels[skill] = cur + ClassCoreStart;
            }
            // The keys are copied first so the dictionary can be written inside the loop. Race
            // levels are already clamped, but race plus class can exceed 100.
            foreach (var skill in new List<SkillType>(levels.Keys))
                levels[skill] = Math.Max(0, Math.Min(100, levels[skill]));
            return levels;
        }

        /// <summary>Seeding never lowers a skill level.</summary>
        public static float SeededLevel(float current, int target) => Math.Max(current, target);

        /// <summary>Multiplier applied to skill experience gains.</summary>
        public static float XpMultiplier(bool core, bool proficient, float coreMult, float nonProfMult)
        {
            // The factors multiply. For example, core with coreMult 1.5 and non-proficient with
            // nonProfMult 0.5 gives 0.75.
            float m = 1f;
            if (core) m *= coreMult;
            if (!proficient) m *= nonProfMult;
            return m;
        }

        /// <summary>As above, but looks up whether <paramref name="skill"/> is a core skill of <paramref name="cls"/>.</summary>
        public static float XpMultiplier(ClassId cls, SkillType skill, bool proficient, float nonProfMult)
            => XpMultiplier(IsCoreSkill(cls, skill), proficient, ClassCoreXpMultiplier, nonProfMult);

        /// <summary>Human-readable "Skill Level" list, highest levels first.</summary>
        public static string Describe(IDictionary<SkillType, int> levels)
        {
            if (levels == null || levels.Count == 0) return "";
            // Entries are ordered by level descending, with ties ordered by display name using
            // ordinal comparison. For example, {Swords 10, Axes 10, Clubs 5} becomes "Axes 10,
            // Swords 10, Clubs 5".
            return string.Join(", ", levels.OrderByDescending(kv => kv.Value).ThenBy(kv => DisplayName(kv.Key),
                StringComparer.Ordinal).Select(kv => $"{DisplayName(kv.Key)} {kv.Value}"));
        }

        /// <summary>
        /// These public static fields are set by Apply, which clamps them, and by ResetToDefaults.
        /// StartingLevels and the class-based XpMultiplier read their current values.
        /// </summary>
        public static int ClassCoreStart = DefaultClassCoreStart;
        public static float ClassCoreXpMultiplier = DefaultClassCoreXpMultiplier;
    }
}
