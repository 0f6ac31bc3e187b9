using System;
using System.Collections.Generic;
using System.Globalization;

namespace TenthWorld.Core
{
    // Spells a character gains. Picks are quantities, not spell ids: the table
    // says how many cantrips and spells a class may learn at each level.
    //
    //  * Level 1 entries are what a character starts with.
    //  * '*' entries are granted on every level-up from level 2.
    //  * Numbered entries are granted at that level on top.
    //
    // Paladins pick nothing: their spells are granted on schedule by the roster.
    //
    // The table is a config string so a server can change it.
    public struct PickCount
    {
        public int Cantrips;
        public int Spells;

        public PickCount(int cantrips, int spells) { Cantrips = cantrips; Spells = spells; }

        public bool IsZero { get { return Cantrips == 0 && Spells == 0; } }
        public int Total { get { return Cantrips + Spells; } }

        public static PickCount operator +(PickCount a, PickCount b)
            { return new PickCount(a.Cantrips + b.Cantrips, a.Spells + b.Spells); }

        public override string ToString() { return Cantrips + "c+" + Spells + "s"; }
    }

    public static class SpellPickData
    {
        // "Class=L:2s,L:1s,*:1s;Class..." - '*' is every level-up. Missing classes learn nothing.
        public const string MarkerKey = "spell_picks_level";

        /// <summary>
        /// Example: a Wizard gets 3c3s at level 1, 2s at levels 2 and 3, and 1c2s at level 4, so
        /// 4c9s by level 4. The Ranger has no '*', so only levels 2, 3 and 5 add picks.
        /// </summary>
        public const string DefaultTable =
            "Bard=1:2s,*:1s,4:1c;" +
            "Cleric=1:2s,*:1s,4:1c;" +
            "Druid=1:2s,*:1s,4:1c;" +
            "Sorcerer=1:3c2s,*:1s,4:1c;" +
            "Wizard=1:3c3s,*:2s,4:1c;" +
            "Warlock=1:1c1s,*:1s,4:1c;" +
            "Ranger=2:2s,3:1s,5:1s";

        static Dictionary<ClassId, Rule> _rules;

        static Dictionary<ClassId, Rule> Parse(string text, List<string> errors)
        {
            var rules = new Dictionary<ClassId, Rule>();
            foreach (string entry in (text ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string e = entry.Trim();
                if (e.Length == 0) continue;
                int eq = e.IndexOf('=');
                ClassId cls;
                // A missing '=' or a name that matches no class skips the whole entry. errors is
                // null when the default table is parsed.
                if (eq <= 0 || !TryParseClass(e.Substring(0, eq), out cls)) { if (errors != null) errors.Add("unknown class in '" + e + "'"); continue; }
                var rule = new Rule();
                foreach (string part in e.Substring(eq + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = part.IndexOf(':');
                    PickCount p;
                    // A bad part is skipped on its own, and the rest of the class's entry still
                    // counts.
                    if (colon <= 0 || !TryParsePicks(part.Substring(colon + 1), out p)) { if (errors != null) errors.Add("bad pick entry '" + part.Trim() + "' for " + cls); continue; }
                    string lvl = part.Substring(0, colon).Trim();
                    if (lvl == "*") rule.EveryLevelUp = rule.EveryLevelUp + p;
                    else
                    {
                        int n;
                        // Levels outside 1 to 20 are rejected, the same cap PicksBetween uses.
                        if (!int.TryParse(lvl, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1 || n > 20)
                            { if (errors != null) errors.Add("bad level '" + lvl + "' for " + cls); continue; }
                        PickCount cur;
                        rule.ByLevel.TryGetValue(n, out cur);
                        // Repeated levels and repeated '*' parts add up rather than replace, so
                        // "4:1c,4:1s" gives 1c1s at level 4.
                        rule.ByLevel[n] = cur + p;
                    }
                }
                // A later entry for the same class replaces the earlier one whole. A class whose
                // parts all failed is still stored, with an empty rule.
                rules[cls] = rule;
            }
            return rules;
        }

        // "2c3s" or "1s" - order does not matter, unknown characters fail the entry.
        static bool TryParsePicks(string s, out PickCount picks)
        {
            picks = new PickCount();
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return false;
            int num = 0; bool haveNum = false;
            foreach (char ch in s)
            {
                if (ch >= '0' && ch <= '9') { num = num * 10 + (ch - '0'); haveNum = true; continue; }
                // A letter with no count before it fails, so "c" and "2cs" are rejected.
                if (!haveNum) return false;
                if (ch == 'c') picks.Cantrips += num;
                else if (ch == 's') picks.Spells += num;
                else return false;
                num = 0; haveNum = false;
            }
            // A trailing count with no letter, as in "2c3", fails the entry.
            return !haveNum;
        }

        static bool TryParseClass(string name, out ClassId cls)
        {
            // Non-alphanumeric characters are dropped and case is ignored, so " sorcerer" matches.
            // ClassId.None can never be named.
            string want = new string(System.Array.FindAll((name ?? "").ToCharArray(), char.IsLetterOrDigit)).ToLowerInvariant();
            foreach (ClassId c in Enum.GetValues(typeof(ClassId)))
                if (c != ClassId.None && c.ToString().ToLowerInvariant() == want) { cls = c; return true; }
            cls = ClassId.None;
            return false;
        }

        /// <summary>
        /// Parsed lazily from the default table until Apply runs, and again after ResetToDefaults.
        /// </summary>
        static Dictionary<ClassId, Rule> Rules { get { return _rules ?? (_rules = Parse(DefaultTable, null)); } }

        // Returns parse errors (empty when the table is clean). A table with no
        // parsable class falls back to the default table.
        public static List<string> Apply(string table)
        {
            var errors = new List<string>();
            var parsed = Parse(table, errors);
            // Errors are still returned when the default is used, so the caller can report them.
            _rules = parsed.Count > 0 ? parsed : Parse(DefaultTable, null);
            return errors;
        }

        public static void ResetToDefaults() { _rules = null; }

        /// <summary>
        /// A class listed with an empty rule still counts as having picks.
        /// </summary>
        public static bool HasPicks(ClassId cls) { return cls != ClassId.Paladin && Rules.ContainsKey(cls); }

        // Picks a class collects at one level.
        public static PickCount PicksAt(ClassId cls, int level)
        {
            Rule rule;
            if (cls == ClassId.Paladin || level < 1 || !Rules.TryGetValue(cls, out rule)) return new PickCount();
            PickCount p; rule.ByLevel.TryGetValue(level, out p);
            // '*' picks start at level 2, so level 1 is only its own entry. Wizard level 4: 1c +
            // 2s = 1c2s.
            PickCount total = level >= 2 ? p + rule.EveryLevelUp : p;
            // Bards, Clerics and Druids are handed their cantrips (see SpellRoster.Granted),
            // so they pick none at level 1.
            if (level == 1 && (cls == ClassId.Bard || cls == ClassId.Cleric || cls == ClassId.Druid)) total.Cantrips = 0;
            return total;
        }

        // Picks a class collects between two levels (exclusive below, inclusive above).
        public static PickCount PicksBetween(ClassId cls, int fromExclusive, int toInclusive)
        {
            PickCount t = new PickCount();
            // Levels are clamped to 1 to 20, so PicksBetween(c, 0, 4) sums levels 1 to 4, and
            // levels above 20 add nothing.
            for (int l = Math.Max(1, fromExclusive + 1); l <= toInclusive && l <= 20; l++) t += PicksAt(cls, l);
            return t;
        }

        /// <summary>
        /// Level 20 makes every spell the class can ever be handed count as free, including all
        /// four Paladin spells.
        /// </summary>
        public static string[] FreeSpells(ClassId cls) { return SpellRoster.Granted(cls, 20); }

        public static bool IsFreeSpell(ClassId cls, string spellId) { return Array.IndexOf(FreeSpells(cls), spellId) >= 0; }

        public static int GrantedLevel(CharacterRecord r)
        {
            if (r == null || r.Choices == null) return 0;
            string s; int n;
            if (!r.Choices.TryGetValue(MarkerKey, out s) || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 0;
            // A missing, unparsable or negative marker reads as 0, meaning nothing has been paid
            // yet.
            return Math.Max(0, n);
        }

        public static void SetGrantedLevel(CharacterRecord r, int level)
        {
            if (r == null) return;
            if (r.Choices == null) r.Choices = new Dictionary<string, string>();
            r.Choices[MarkerKey] = level.ToString(CultureInfo.InvariantCulture);
        }

        // Grants everything the class is owed up to 'level' that has not been paid
        // yet. Returns what was added.
        public static PickCount GrantUpTo(CharacterRecord r, int level)
        {
            // Unconfirmed characters get nothing and no marker, so they are paid in full once
            // confirmed.
            if (r == null || !r.Confirmed) return new PickCount();
            int done = GrantedLevel(r);
            if (level <= done) return new PickCount();
            // Pays levels done+1 to level. With marker 3 and level 5, levels 4 and 5 are paid.
            PickCount got = PicksBetween(r.Class, done, level);
            r.PendingCantripPicks += got.Cantrips;
            r.PendingSpellPicks += got.Spells;
            // The marker is what stops a second call from paying the same levels. A lower level
            // never takes picks back.
            SetGrantedLevel(r, level);
            return got;
        }

        // Clears a character's known spells, pending picks and grant marker.
        public static void Clear(CharacterRecord r)
        {
            if (r == null) return;
            if (r.KnownSpells != null) r.KnownSpells.Clear();
            r.PendingCantripPicks = 0;
            r.PendingSpellPicks = 0;
            if (r.Choices != null) r.Choices.Remove(MarkerKey);
        }

        // Characters made before this feature: work out which picks were already
        // taken (by known spells) against what they are owed, and mark them paid so
        // nobody is handed a level's picks a second time.
        public static PickCount MigrateLegacy(CharacterRecord r)
        {
            // Only a character with no marker is migrated. Once any grant has been recorded, this
            // does nothing.
            if (r == null || !r.Confirmed || GrantedLevel(r) > 0) return new PickCount();
            if (!HasPicks(r.Class)) { SetGrantedLevel(r, r.Level); return new PickCount(); }
            PickCount owed = PicksBetween(r.Class, 0, r.Level);
            int taken = 0;
            int taken1 = 0;
            if (r.KnownSpells != null)
                foreach (string id in r.KnownSpells)
                {
                    SpellDef def = SpellData.Find(id);
                    // Free spells and ids missing from SpellData were never picked, so they do not
                    // count as taken.
                    if (def == null || IsFreeSpell(r.Class, id)) continue;
                    if (def.Level == 0) taken++; else taken1++;
                }
            // Picks already banked but not yet learned must not be granted again either.
            int missingC = Math.Max(0, owed.Cantrips - taken - Math.Max(0, r.PendingCantripPicks));
            // Example: a level 4 Wizard owed 4c9s, who knows 3 cantrips and 5 spells and has 0c2s
            // pending, gets 1c2s. Knowing more than owed never gives a negative grant.
            int missingS = Math.Max(0, owed.Spells - taken1 - Math.Max(0, r.PendingSpellPicks));
            r.PendingCantripPicks += missingC;
            r.PendingSpellPicks += missingS;
            SetGrantedLevel(r, r.Level);
            return new PickCount(missingC, missingS);
        }

        public static string Describe(PickCount p)
        {
            var parts = new List<string>();
            if (p.Cantrips > 0) parts.Add(p.Cantrips + (p.Cantrips == 1 ? " cantrip" : " cantrips"));
            if (p.Spells > 0) parts.Add(p.Spells + (p.Spells == 1 ? " spell" : " spells"));
            return parts.Count > 0 ? string.Join(" and ", parts) : "nothing";
        }

        public static string Describe(ClassId cls)
        {
            if (cls == ClassId.Paladin) return "Granted: Bless and Cure Wounds at level 2; Shield of Faith at 3; Aid at 5. No spell picks.";
            Rule rule;
            if (!Rules.TryGetValue(cls, out rule)) return "This class does not learn spells.";
            var sb = new System.Text.StringBuilder();
            // PicksAt is used rather than ByLevel[1], so the cantrips Bards, Clerics and Druids
            // are handed are not shown as picks.
            PickCount l1 = PicksAt(cls, 1);
            if (!l1.IsZero) sb.Append("At creation: ").Append(Describe(l1)).Append(". ");
            if (!rule.EveryLevelUp.IsZero) sb.Append("Each level-up: ").Append(Describe(rule.EveryLevelUp)).Append(". ");
            var lvls = new List<int>(rule.ByLevel.Keys); lvls.Sort();
            foreach (int l in lvls)
            {
                if (l < 2) continue;
                if (rule.ByLevel[l].IsZero) continue;
                // "(extra)" marks picks that come on top of the every-level-up grant.
                sb.Append("Level ").Append(l).Append(rule.EveryLevelUp.IsZero ? ": " : " (extra): ")
                    .Append(Describe(rule.ByLevel[l])).Append(". ");
            }
            string[] free = FreeSpells(cls);
            if (free.Length > 0)
            {
                sb.Append("Automatically known: ");
                sb.Append(string.Join(", ", System.Linq.Enumerable.Select(free, id =>
                {
                    SpellDef d = SpellData.Find(id);
                    return d != null && d.Name != null ? d.Name : id;
                })));
                sb.Append(". ");
            }
            return sb.ToString().Trim();
        }

        sealed class Rule
        {
            /// <summary>
            /// Added on every level-up from level 2, on top of ByLevel.
            /// </summary>
            public PickCount EveryLevelUp;
            public readonly Dictionary<int, PickCount> ByLevel = new Dictionary<int, PickCount>();
        }
    }
}
