/*
 * Registers console commands with Jotunn's CommandManager. Each handler takes the argument array
 * and returns the text shown in the console. Most handlers fetch the local character through Rec,
 * which refuses when no record exists or when the saved record could not be read. They then
 * validate arguments and edit the record. Race and class changes clear dependent state and run
 * Finish, which fills choice defaults, assigns starting scores once, refills spell points and
 * grants spell picks. Every mutating command then calls CharacterStore.MarkDirty so the change is
 * persisted, while read-only commands only format reports from the record and the rule helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Effects;
using TenthWorld.Rules;

namespace TenthWorld.Core
{
    /// <summary>Jotunn console commands mirroring the API surface.</summary>
    internal static class Commands
    {
        /// <summary>
        /// The boolean given to each TwCommand is true for every command that changes the character
        /// or triggers a rest, and false for the read-only reports.
        /// </summary>
        internal static void Register()
        {
            CommandManager cm = CommandManager.Instance;
            cm.AddConsoleCommand(new TwCommand("tw_info", "Show your TenthWorld character sheet summary.", false, info));
            // Skip(1) drops the first enum name from tab completion, matching the usage text in
            // setRace, which also rejects RaceId.None when it is typed.
            cm.AddConsoleCommand(new TwCommand("tw_setrace", "tw_setrace <race>: set your race (debug).", true, setRace,
                () => Enum.GetNames(typeof(RaceId)).Skip(1).ToList()));
            cm.AddConsoleCommand(new TwCommand("tw_setclass", "tw_setclass <class>: set your class (debug).", true, setClass,
                () => Enum.GetNames(typeof(ClassId)).Skip(1).ToList()));
            cm.AddConsoleCommand(new TwCommand("tw_setlevel", "tw_setlevel <1-20>: set level and matching XP (ignores caps).", true, setLevel));
            cm.AddConsoleCommand(new TwCommand("tw_addxp", "tw_addxp <amount>: add XP (respects the level cap and banking).", true, addXp));
            cm.AddConsoleCommand(new TwCommand("tw_reset", "Wipe your character back to 'not created' (the sheet opens again). If your saved character could not be read: tw_reset confirm.", true, reset));
            cm.AddConsoleCommand(new TwCommand("tw_longrest", "Take a long rest now (HP, spell points, features).", true, longRest));
            cm.AddConsoleCommand(new TwCommand("tw_shortrest", "Take a short rest now (short-rest features, Warlock spell points, Arcane Recovery).", true, shortRest));
            // Takes no arguments and always returns the same fixed attribution text.
            cm.AddConsoleCommand(new TwCommand("tw_credits", "Show the SRD 5.1 / 5.2.1 (CC-BY-4.0) attribution and credits.", false,
                _ => "TenthWorld - credits & legal\nThis work includes material taken from the System Reference Document 5.1 (\"SRD 5.1\") by Wizards of the Coast LLC and available at https://dnd.wizards.com/resources/systems-reference-document. The SRD 5.1 is licensed under the Creative Commons Attribution 4.0 International License available at https://creativecommons.org/licenses/by/4.0/legalcode.\nThis work includes material from the System Reference Document 5.2.1 (\"SRD 5.2.1\") by Wizards of the Coast LLC, available at https://www.dndbeyond.com/srd. The SRD 5.2.1 is licensed under the Creative Commons Attribution 4.0 International License, available at https://creativecommons.org/licenses/by/4.0/legalcode.\nSRD material has been adapted for a real-time video game: rules, numbers and text were changed (no dice, skill-based scaling, merged ability scores, simplified classes). Unofficial fan content; not affiliated with or endorsed by Wizards of the Coast or Iron Gate."));
            cm.AddConsoleCommand(new TwCommand("tw_slots", "Show spell points (left / max).", false, slots));
            cm.AddConsoleCommand(new TwCommand("tw_cr", "tw_cr <prefab>: challenge rating and XP of a creature prefab.", false, cr));
            cm.AddConsoleCommand(new TwCommand("tw_armor", "Show your worn armor category and proficiency; 'tw_armor all' dumps the classification table.", false, armor));
            // Completion offers only the choice keys; the usage message of choose lists the
            // allowed values.
            cm.AddConsoleCommand(new TwCommand("tw_choose", "tw_choose <key> <value>: set a choice (fighting_style, dragon_element, favored_biome, invocations).", true, choose,
                () => new List<string>(ClassData.ChoiceOptions.Keys)));
        }

        /// <summary>
        /// Returns the record only when it exists and loaded cleanly; otherwise returns null and
        /// sets error, so callers never edit a record whose saved data failed to load.
        /// </summary>
        private static CharacterRecord Rec(out string error)
        {
            CharacterRecord r = CharacterStore.Local;
            error = r == null ? "No character loaded (spawn into a world first)." : (CharacterStore.LoadFailed ? CharacterStore.LoadFailMessage : null);
            return error == null ? r : null;
        }

        private static string Norm(string s)
        {
            // Keeps only letters and digits, lowercased culture-invariantly, and treats null as
            // empty; "Half-Elf", "half elf" and "HALFELF" all become "halfelf".
            return new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Compares the normalized input with each normalized enum name and returns the first
        /// match; with no match, value is default(T) and the result is false.
        /// </summary>
        private static bool TryParseEnum<T>(string text, out T value) where T : struct
        {
            string want = Norm(text);
            foreach (T e in (T[])Enum.GetValues(typeof(T)))
            {
                if (Norm(e.ToString()) == want)
                {
                    value = e;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        /// <summary>14/13/12/10 sorted onto the class's primary stats then CON/DEX/STR/MAG.</summary>
        private static int[] DefaultBaseStats(ClassDef cd)
        {
            // The primary stats come first, in their declared order; the remaining stats follow in
            // CON, DEX, STR, MAG order, skipping any already listed.
            List<Stat> order = new List<Stat>();
            if (cd != null) order.AddRange(cd.PrimaryStats);
            Stat[] rest = new[] { Stat.CON, Stat.DEX, Stat.STR, Stat.MAG };
            foreach (Stat s in rest) if (!order.Contains(s)) order.Add(s);
            int[] vals = { 14, 13, 12, 10 };
            int[] result = { 8, 8, 8, 8 };
            // Stat values index the four-slot array. For primaries DEX and MAG, the order becomes
            // DEX, MAG, CON, STR, giving DEX 14, MAG 13, CON 12 and STR 10.
            for (int i = 0; i < 4; i++) result[(int)order[i]] = vals[i];
            return result;
        }

        /// <summary>
        /// Reconciles a record after race, class or other edits. It is safe to call repeatedly
        /// because the score assignment and confirmation happen only once.
        /// </summary>
        private static void Finish(CharacterRecord r)
        {
            ClassDef cd = ClassData.Get(r.Class);
            RaceDef rd = RaceData.Get(r.Race);
            HashSet<string> keys = new HashSet<string>();
            // The needed choice keys are the union of the class's and the race's keys; a key
            // listed by both is handled once.
            if (cd != null) foreach (string k in cd.ChoiceKeys) keys.Add(k);
            if (rd != null) foreach (string k in rd.ChoiceKeys) keys.Add(k);
            foreach (string k in keys)
            {
                // Missing or invalid values are replaced by defaults. Every key must exist in
                // ChoiceDefaults, or the indexer throws KeyNotFoundException.
                if (!r.Choices.ContainsKey(k) || ClassData.ValidateChoice(k, r.Choices[k]) != null) r.Choices[k] = ClassData.ChoiceDefaults[k];
            }
            if (r.Race != RaceId.None && r.Class != ClassId.None && !r.Confirmed)
            {
                // Scores are filled only if all four are still the initial 8, so scores already
                // chosen on the sheet are kept.
                if (r.BaseStats.All(b => b == 8)) r.BaseStats = DefaultBaseStats(cd);
                r.Confirmed = true;     // once; later Finish calls must not re-roll the scores
                Progression.RecomputePendingAsi(r);
            }
            // Runs on every call, so any race or class change also restores full spell points.
            Array.Clear(r.SlotsUsed, 0, r.SlotsUsed.Length);
            SpellPoints.Refill(r);
            if (r.Confirmed)
            {
                // Picks and skill seeding apply only to a confirmed character. Seeding repeats
                // only after setRace or setClass clears SkillsSeeded.
                SpellPickData.GrantUpTo(r, r.Level);
                if (!r.SkillsSeeded) SkillSeeding.Seed(global::Player.m_localPlayer, r);
            }
        }

        // ---------------- commands ----------------

        private static string info(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            StringBuilder sb = new StringBuilder();
            ClassDef cd = ClassData.Get(r.Class);
            RaceDef rd = RaceData.Get(r.Race);
            // An unconfirmed record is tagged "(not created)"; a missing race or class prints a
            // placeholder instead of failing.
            sb.AppendLine($"TenthWorld: {(r.Confirmed ? "" : "(not created) ")}{rd?.Name ?? "no race"} {cd?.Name ?? "no class"}  level {r.Level}  xp {r.Xp}  pending ASI {r.PendingAsi}");
            int cap = Progression.LevelCap();
            // The next-level threshold uses Math.Min(20, Level + 1), so a level-20 character sees
            // level 20's XP instead of asking for a level 21.
            sb.AppendLine($"  level cap {cap} (bosses defeated {Progression.BossesDefeated()}, MaxLevel {RulesParams.MaxLevel}); next level at {DndMath.XpForLevel(Math.Min(20, r.Level + 1))} xp; bank limit {DndMath.XpBankLimit(cap)}");
            sb.Append("  stats:");
            foreach (Stat s in Enum.GetValues(typeof(Stat)))
            {
                int i = (int)s;
                // The format "+0;-0;+0" always shows a sign: a modifier of 2 prints "+2", -1
                // prints "-1", and 0 prints "+0". Without a race, the race column shows 0.
                sb.Append($" {s} {CharacterApi.Score(r, s)} ({CharacterApi.Mod(r, s):+0;-0;+0})" +
                          $" [base {r.BaseStats[i]} race {rd?.StatBonus[i] ?? 0} asi {r.AsiBonus[i]}]");
            }
            sb.AppendLine();
            sb.AppendLine($"  proficiency +{CharacterApi.ProficiencyBonus(r.Level)}  spell save DC {CharacterApi.SpellSaveDC(r)} (+1 per 25 skill levels)  hit points per level {CoreUtil.HpPerLevelText(cd, true)}  caster {cd?.Caster}");
            sb.AppendLine($"  known spells: {(r.KnownSpells.Count == 0 ? "none" : string.Join(", ", r.KnownSpells))}  picks to spend: {r.PendingCantripPicks} cantrip(s), {r.PendingSpellPicks} spell(s)  (granted through level {SpellPickData.GrantedLevel(r)}; skills seeded {r.SkillsSeeded})");
            if (r.Choices.Count > 0) sb.AppendLine("  choices: " + string.Join(", ", r.Choices.Select(kv => kv.Key + "=" + kv.Value)));
            List<string> features = new List<string>();
            if (cd != null)
            {
                // Features are collected in ascending level order up to the current level, then
                // the race traits are appended.
                foreach (KeyValuePair<int, string[]> lv in cd.FeaturesByLevel.OrderBy(k => k.Key))
                    if (lv.Key <= r.Level) features.AddRange(lv.Value);
            }
            if (rd != null) features.AddRange(rd.TraitIds);
            sb.AppendLine("  features: " + string.Join(", ", features));
            sb.AppendLine("  " + SlotsText(r));
            sb.Append($"  last short rest day {r.LastShortRestDay} (today {Rests.CurrentDay()}; available: {Rests.ShortRestAvailableToday()})");
            return sb.ToString();
        }

        private static string SlotsText(CharacterRecord r)
        {
            int max = SpellPoints.MaxFor(r.Class, r.Level);
            // A class with no spell points at this level gets a one-line "none" report.
            if (max <= 0) return "spell points: none";
            StringBuilder sb = new StringBuilder($"spell points: {SpellPoints.Current(r)}/{max}, spells up to {SpellPoints.Ordinal(CharacterApi.HighestSlotLevel(r))} level");
            // Only levels 6 through 9 are checked for a lock that lasts until a long rest.
            for (int lv = 6; lv <= 9; lv++)
                if (SpellPoints.LockedUntilLongRest(r, lv)) sb.Append($", {SpellPoints.Ordinal(lv)} used until long rest");
            ClassDef cd2 = ClassData.Get(r.Class);
            if (cd2 != null && cd2.Caster == CasterType.Pact) sb.Append(" (pact: refills on a short rest)");
            return sb.ToString();
        }

        private static string setRace(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            if (args.Length < 1 || !TryParseEnum(args[0], out RaceId race) || race == RaceId.None)
                return "usage: tw_setrace <" + string.Join("|", Enum.GetNames(typeof(RaceId)).Skip(1)) + ">";
            r.Race = race;
            // Removing the key lets Finish re-add a default only when the new race lists
            // dragon_element among its choice keys; otherwise the key stays absent.
            r.Choices.Remove("dragon_element");   // re-pick for the new race
            r.SkillsSeeded = false;             // reseed the skill grants
            Finish(r);
            CharacterStore.MarkDirty();
            return "Race set to " + race + ".";
        }

        private static string setClass(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            if (args.Length < 1 || !TryParseEnum(args[0], out ClassId cls) || cls == ClassId.None)
                return "usage: tw_setclass <" + string.Join("|", Enum.GetNames(typeof(ClassId)).Skip(1)) + ">";
            r.Class = cls;
            // These are the class-specific choice keys; Finish re-adds defaults for whichever of
            // them the new class uses.
            foreach (string key in new[] { "fighting_style", "favored_biome", "invocations" }) r.Choices.Remove(key);
            r.FeatureUses.Clear();    // the new class uses its own resources (Second Wind, Lay on Hands, ...)
            r.Counters.Clear();
            // Clearing before Finish means GrantUpTo grants picks again for the new class at the
            // current level.
            SpellPickData.Clear(r);
            r.SkillsSeeded = false;
            Finish(r);
            CharacterStore.MarkDirty();
            return "Class set to " + cls + ".";
        }

        private static string setLevel(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            // Accepts only whole numbers from 1 to 20.
            if (args.Length < 1 || !int.TryParse(args[0], out int lvl) || lvl < 1 || lvl > 20) return "usage: tw_setlevel <1-20>";
            int old = r.Level;
            r.Level = lvl;
            // XP is set to exactly the threshold of the chosen level.
            r.Xp = DndMath.XpForLevel(lvl);
            Progression.RecomputePendingAsi(r);
            // An unconfirmed character gets no picks, and default(PickCount) reports zero of each.
            PickCount gained = r.Confirmed ? SpellPickData.GrantUpTo(r, lvl) : default(PickCount);
            CharacterStore.MarkDirty();
            // The level-up event fires only on an increase and after the record is marked dirty;
            // lowering the level raises nothing.
            if (lvl > old) CharacterApi.RaiseLevelUp(old, lvl);
            return $"Level set to {lvl} (xp {r.Xp}, pending ASI {r.PendingAsi}, new spell picks {gained.Cantrips} cantrip + {gained.Spells} spell, banked {r.PendingCantripPicks}c+{r.PendingSpellPicks}s). Level cap is {Progression.LevelCap()}.";
        }

        private static string addXp(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            if (!r.Confirmed) return "Create your character first (or use tw_setrace / tw_setclass).";
            // Negative amounts are rejected; zero is accepted and passed on.
            if (args.Length < 1 || !int.TryParse(args[0], out int amount) || amount < 0) return "usage: tw_addxp <amount>";
            Progression.AddXp(amount, "tw_addxp");
            return $"Level {r.Level}, xp {r.Xp}, cap {Progression.LevelCap()}.";
        }

        private static string reset(string[] args)
        {
            // Does not use Rec, because it must still work when the saved record failed to load.
            if (CharacterStore.Local == null) return "No character loaded (spawn into a world first).";
            if (CharacterStore.LoadFailed)
            {
                // Discarding an unreadable record requires the extra word "confirm", matched
                // case-insensitively.
                if (args.Length < 1 || !args[0].Equals("confirm", StringComparison.OrdinalIgnoreCase))
                    return CharacterStore.LoadFailMessage + "\nType 'tw_reset confirm' to discard it and start a new character.";
                CharacterApi.ResetLocalConfirmed();
                return "Unreadable character discarded (a copy is kept in the character file as 'TW_Record.bak'). The character sheet creates a new one.";
            }
            CharacterApi.ResetLocal();
            return "Character reset. The character sheet creates a new one.";
        }

        private static string longRest(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            Rests.DoLongRest();
            // The report is built after the rest, so it shows the refilled points.
            return "Long rest taken. " + SlotsText(r);
        }

        private static string shortRest(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            Rests.DoShortRest();
            return "Short rest taken. " + SlotsText(r);
        }

        private static string slots(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            return SlotsText(r);
        }

        private static string cr(string[] args)
        {
            if (args.Length < 1) return "usage: tw_cr <prefab name>  (e.g. tw_cr Troll)";
            float v = ChallengeRatings.Get(args[0]);
            // A negative value from ChallengeRatings.Get means the prefab has no table entry.
            if (v < 0f)
            {
                // Falls back to the prefab's Character component for a health-based estimate; with
                // no ZNetScene or no such component, the prefab is reported as unknown.
                Character probe = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0])?.GetComponent<Character>() : null;
                if (probe != null)
                {
                    float est = CrData.EstimateFromHealth(probe.m_health, probe.m_boss);
                    return $"{args[0]}: not in the CR table. Health-based estimate: CR {est} = {ChallengeRatings.XpFor(est)} XP (fallback {(CoreConfig.FallbackXpFromHealth.Value ? "on" : "off")}).";
                }
                return $"{args[0]}: unknown prefab / no CR.";
            }
            string noxp = CrData.NoXp.Contains(args[0]) ? " (never gives XP)" : "";
            // One-star XP is round(base × (1 + XpStarBonus)); a base of 100 with a bonus of 0.5
            // gives 150.
            return $"{args[0]}: CR {v} = {ChallengeRatings.XpFor(v)} XP base; 1 star = {(int)Math.Round(ChallengeRatings.XpFor(v) * (1f + CoreConfig.XpStarBonus.Value))} XP{noxp}.";
        }

        private static string armor(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // The classification table needs the item database, so it is refused until
                // ObjectDB exists.
                if (ObjectDB.instance == null) return "ObjectDB not ready.";
                string dump = ArmorClassifier.DumpTable();
                TWLog.Info(dump);   // full table also lands in the BepInEx log (it's long)
                return dump;
            }
            Player p = Player.m_localPlayer;
            if (p == null) return "No player.";
            CharacterRecord r = CharacterStore.Local;
            ClassDef cd = r != null ? ClassData.Get(r.Class) : null;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("chest: " + describe(p.m_chestItem));
            sb.AppendLine("legs:  " + describe(p.m_legItem));
            sb.AppendLine("helmet: " + describe(p.m_helmetItem) + "   shield/left: " + describe(p.m_leftItem));
            sb.AppendLine($"worn category: {CharacterApi.WornArmorCategory(p)}");
            // Lists the class's armor proficiency and metal restriction alongside the final
            // proficiency result for what is worn.
            sb.Append($"class {cd?.Name ?? "none"}: armor proficiency {(cd != null ? cd.Armor.ToString() : "n/a")}{((cd != null && cd.NoMetalArmor) ? " + no metal" : "")} -> proficient: {CharacterApi.IsArmorProficient(p)}");
            return sb.ToString();
        }

        private static string describe(ItemDrop.ItemData item)
        {
            if (item == null) return "-";
            // Shields are reported as "Shield" rather than passed through the armor classifier.
            string bucket = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "Shield" : ArmorClassifier.Classify(item).ToString();
            return ArmorClassifier.PrefabName(item) + " = " + bucket + (ArmorClassifier.IsMetal(item) ? " (metal)" : "");
        }

        private static string choose(string[] args)
        {
            CharacterRecord r = Rec(out string err);
            if (r == null) return err;
            if (args.Length < 2)
                return "usage: tw_choose <key> <value>  keys: " + string.Join(", ", ClassData.ChoiceOptions.Select(kv => kv.Key + "=[" + string.Join("|", kv.Value) + "]"));
            // The key is lowercased, but the value keeps its case. Every argument after the key is
            // joined with commas, so "tw_choose invocations a b" stores "a,b".
            string key = args[0].ToLowerInvariant();
            string value = string.Join(",", args.Skip(1));
            // Validation runs before the write, so an invalid value never reaches the record.
            string verr = ClassData.ValidateChoice(key, value);
            if (verr != null) return verr;
            r.Choices[key] = value;
            CharacterStore.MarkDirty();
            return key + " = " + value;
        }
    }
}
