using System;
using System.Collections.Generic;
using System.Linq;

namespace TenthWorld.Core
{
    // What a character learns and which spells they may pick.
    public static class SpellRoster
    {
        // d20 spell name that now points at another entry (these are the d20 ids).
        public static readonly Dictionary<string, string> Merged = new Dictionary<string, string>
        {
            { "produce_flame", "fire_bolt" }, { "healing_word", "cure_wounds" }, { "spike_growth", "entangle" },
            { "dispel_magic", "counterspell" },
        };

        // Existing in d20 but gone entirely, nobody keeps theirs.
        public static readonly HashSet<string> Cut = new HashSet<string> { "chill_touch", "faerie_fire", "web", "flaming_sphere", "darkness", "hypnotic_pattern" };

        // Whether a spell may be picked: the class's own list, plus the elemental
        // spells for Bards, Clerics and Druids from level 4.
        internal static bool OnPickList(CharacterRecord r, SpellDef s)
        {
            // The class's own list is checked first. s.Classes must not be null.
            if (Array.IndexOf(s.Classes, r.Class) >= 0) return true;
            return r.Level >= 4 && (r.Class == ClassId.Bard || r.Class == ClassId.Cleric || r.Class == ClassId.Druid)
                && Elemental.Contains(s.Id);
        }

        // Spells the class is handed outright, so they do not need picking.
        public static string[] Granted(ClassId cls, int level)
        {
            // Only the Paladin's list depends on level. The others are the same at every level.
            switch (cls)
            {
                case ClassId.Bard: return new[] { "vicious_mockery", "light" };
                case ClassId.Cleric: return new[] { "sacred_flame", "light" };
                case ClassId.Druid: return new[] { "shillelagh", "fire_bolt" };
                case ClassId.Warlock: return new[] { "eldritch_blast" };
                case ClassId.Paladin:
                    var l = new List<string>();
                    if (level >= 2) { l.Add("bless"); l.Add("cure_wounds"); }
                    if (level >= 3) l.Add("shield_of_faith");
                    if (level >= 5) l.Add("aid");
                    return l.ToArray();
                default: return new string[0];
            }
        }

        // Renames merged spells, drops cut ones (handing their pick back) and clears
        // both from the spell bar. Once per character, Bards, Clerics and Druids
        // give back the pending cantrip picks their granted cantrips replace.
        public static void Normalize(CharacterRecord record)
        {
            if (record.KnownSpells == null) return;
            if (record.Choices == null) record.Choices = new Dictionary<string, string>();
            // The marker is set even when no refund applies, so a character confirmed later never
            // has these picks deducted.
            if (!record.Choices.ContainsKey("spell_roster_011"))
            {
                if (record.Confirmed && SpellPickData.GrantedLevel(record) > 0
                    && (record.Class == ClassId.Bard || record.Class == ClassId.Cleric || record.Class == ClassId.Druid))
                {
                    string[] granted = Granted(record.Class, 1);
                    // Merged ids are mapped first, so a Druid who knows produce_flame counts as
                    // having fire_bolt. Distinct stops a duplicate from counting twice.
                    int had = record.KnownSpells.Distinct()
                        .Count(id => granted.Contains(Merged.TryGetValue(id, out string t) ? t : id));
                    // 2 is the number of cantrips each of these classes is handed. A Cleric
                    // knowing one of them loses one pending cantrip pick, never going below 0.
                    record.PendingCantripPicks = Math.Max(0, record.PendingCantripPicks
                        - Math.Max(0, 2 - had));
                }
                record.Choices["spell_roster_011"] = "1";
            }

            // This loops over a distinct snapshot because KnownSpells changes inside the loop. A
            // cut spell listed twice refunds one pick.
            string[] names = record.KnownSpells.Distinct().ToArray();
            for (int i = 0; i < names.Length; i++)
            {
                string id = names[i];
                if (Merged.TryGetValue(id, out string to))
                {
                    record.KnownSpells.RemoveAll(s => s == id);
                    if (!record.KnownSpells.Contains(to)) record.KnownSpells.Add(to);
                }
                else if (Cut.Contains(id))
                {
                    record.KnownSpells.RemoveAll(s => s == id);
                    // chill_touch is the only cantrip in Cut, so it alone refunds a cantrip pick.
                    if (id == "chill_touch") record.PendingCantripPicks++;
                    else record.PendingSpellPicks++;
                }
            }
            // Removes any repeats left over from the original list.
            record.KnownSpells = record.KnownSpells.Distinct().ToList();
            // Old slots are emptied rather than renamed.
            if (record.SpellBar != null)
                for (int i = 0; i < record.SpellBar.Length; i++)
                    if (Merged.ContainsKey(record.SpellBar[i] ?? "") || Cut.Contains(record.SpellBar[i] ?? "")) record.SpellBar[i] = null;
        }

        static readonly string[] Elemental = { "fire_bolt", "ray_of_frost", "shocking_grasp", "acid_splash" };
    }
}
