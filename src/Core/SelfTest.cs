/*
 * Registers a console command that runs a fixed sequence of check groups against the live game
 * state and the mod's data tables, collecting tagged PASS, WARN, FAIL and INFO lines in one shared
 * Report. Run creates that Report and passes it through each group via Section, which catches
 * exceptions so a crashing group becomes a single FAIL and the later groups still run. Each line
 * is appended to the report buffer and logged the moment it is produced. Groups that need
 * ObjectDB, ZNetScene or a local character record stop early with a FAIL or WARN when those are
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Features;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>
    /// Debug tool: `tw_selftest` checks every system this mod renders and writes a PASS/WARN/FAIL
    /// report to the console and the BepInEx log. Each section either passes or names the exact
    /// asset/id that is missing.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Registration sits in its own try/catch, so a failure here only logs an error and leaves
        /// the command unavailable rather than throwing to the caller.
        /// </summary>
        internal static void Register()
        {
            try
            {
                CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_selftest",
                    "Check every TenthWorld system and write a PASS/WARN/FAIL report to the console and the BepInEx log.",
                    false,
                    Run, null));
            }
            catch (Exception e) { TWLog.Error("[SelfTest] register failed: " + e); }
        }

        private static string Run(string[] args)
        {
            // One Report carries the counters across every section, and the order of the Section
            // calls below fixes the order of lines in the output.
            var r = new Report();
            Section(r, "Environment", Environment);
            Section(r, "Harmony patches", Patches);
            Section(r, "Prefabs & items", Prefabs);
            Section(r, "Status effects", StatusEffects);
            Section(r, "Classes & races", ClassesRaces);
            Section(r, "Spells", SpellsCheck);
            Section(r, "Features", FeaturesCheck);
            Section(r, "Character", CharacterCheck);
            Section(r, "Scaling", ScalingCheck);

            // Only Ok, W and F lines count toward these totals; Info lines are never counted.
            string summary = $"TenthWorld self-test: {r.Pass} pass, {r.Warn} warn, {r.Fail} fail  " +
                             "(full report in BepInEx/LogOutput.log, search [SelfTest])";
            TWLog.Info("[SelfTest] " + summary);
            // The returned text is the whole buffer followed by the summary, and the summary is
            // also logged on its own line.
            return r.Sb.ToString() + summary;
        }

        // Dice notation (e.g. 2d6) in player-facing text.
        private static readonly Regex Dice = new Regex(@"\b\d+d\d+\b", RegexOptions.Compiled);

        /// <summary>Runs one check group, converting a crash into a FAIL line instead of losing the report.</summary>
        private static void Section(Report r, string name, Action<Report> body)
        {
            // The header line is written before the body runs, so it appears even when the body
            // throws at once.
            r.Info("--- " + name);
            // Lines the body wrote before throwing stay in the report; the throw adds exactly one
            // counted FAIL named after the section, and the full exception goes to the log.
            try { body(r); }
            catch (Exception e) { r.F(name + ": threw " + e.GetType().Name + ": " + e.Message); TWLog.Error("[SelfTest] " + e); }
        }

        // ---------------------------------------------------------------- groups

        private static void Environment(Report r)
        {
            // The two version strings are literal constants in the interpolation; only the game
            // version is read at runtime.
            r.Info($"TenthWorld {"0.1.0"}, Jotunn {"2.30.2"}, Valheim {Version.CurrentVersion}");
            // A missing ZNet is a FAIL, while a missing local player below is only a WARN.
            r.Check(ZNet.instance != null, "in a world (ZNet running)");
            if (ZNet.instance != null)
                r.Info($"server={ZNet.instance.IsServer()} dedicated={ZNet.instance.IsDedicated()} peers={ZNet.instance.GetPeers().Count}");
            r.Check(Player.m_localPlayer != null, "local player present", warnOnly: true);
            // Passes only with more than 50 config entries; a null File shows 0 and fails.
            r.Check(TWConfig.File != null && TWConfig.File.Count > 50, $"config loaded ({TWConfig.File?.Count ?? 0} entries)");
        }

        private static void Patches(Report r)
        {
            // Keeps only methods whose patch owners include this Harmony id; the null-conditional
            // plus "== true" treats a method with no patch info as not ours.
            var methods = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m)?.Owners.Contains("telrivik.tenthworld") == true).ToList();
            r.Check(methods.Count >= 40, $"{methods.Count} game methods patched by TenthWorld");
            // Named patches whose target method moved in a game update must be caught here, not via a silently dead feature.
            string[] must = new[]
            {
                "Character.Damage", "Character.RPC_Damage", "Character.ApplyDamage", "Player.OnSpawned",
                "Player.GetTotalFoodValue", "Player.RaiseSkill", "Player.UseHotbarItem", "BaseAI.IsEnemy",
                "Player.SetSleeping", "SEMan.AddStatusEffect",
            };
            // Keys are the declaring type's short name, a dot and the method name (for example
            // "Character.Damage"), so overloads and same-named types in other namespaces collapse
            // to one key.
            var names = new HashSet<string>(methods.Select(m => m.DeclaringType?.Name + "." + m.Name));
            // Each required name that is absent is its own FAIL line.
            foreach (string m in must) r.Check(names.Contains(m), "patched: " + m);
        }

        private static void Prefabs(Report r)
        {
            var zns = ZNetScene.instance;
            if (zns == null) { r.F("ZNetScene missing"); return; }
            // Counts scene prefabs whose names start with "TW_" under an ordinal comparison; null
            // entries are skipped.
            var registered = zns.m_prefabs.Where(p => p != null && p.name.StartsWith("TW_", StringComparison.Ordinal)).Select(p => p.name).ToList();
            r.Check(registered.Count >= 30, $"{registered.Count} TW_ prefabs registered");
            foreach (string must in new[] { "TW_Bandit", "TW_Troll", "TW_Mimic", "TW_Owlbear", "TW_BlackPudding", "TW_GelatinousCube", "TW_Necromancer", "TW_PactHound" })
                r.Check(zns.GetPrefab(must) != null, "prefab " + must);

            // When ObjectDB is missing, the prefab checks above are already reported and only the
            // item checks are skipped.
            var db = ObjectDB.instance;
            if (db == null) { r.F("ObjectDB missing"); return; }
            foreach (string must in new[] { "TW_Goodberry", "TW_GoodberryRestoring", "TW_SpellScroll", "TW_PotionHealing" })
                r.Check(db.GetItemPrefab(must) != null, "item " + must);
            foreach (var t in SpellFocus.Tiers)
            {
                r.Check(db.GetItemPrefab(t.Prefab) != null, "focus " + t.Prefab);
                // The check looks the model up by the focus prefab, but the label shows the name
                // returned by StaffModelRules.Prefab for that prefab.
                r.Check(StaffVisuals.Model(t.Prefab) != null, "staff model " + StaffModelRules.Prefab(t.Prefab));
            }
            r.Check(db.GetItemPrefab("SurtlingCore") != null, "runtime SurtlingCore resolves");
            foreach (string shield in SpellFocus.ShieldTiers.Value.Split(','))
            {
                // Each comma-separated entry contributes the trimmed text before its first colon,
                // so an entry "Name:2" is looked up as "Name".
                string prefab = shield.Split(':')[0].Trim();
                r.Check(db.GetItemPrefab(prefab) != null, "holy-symbol shield " + prefab);
            }
        }

        private static void StatusEffects(Report r)
        {
            var db = ObjectDB.instance;
            if (db == null) { r.F("ObjectDB missing"); return; }
            var ours = db.m_StatusEffects.Where(s => s != null && s.name.StartsWith("SE_TW", StringComparison.Ordinal)).ToList();
            r.Check(ours.Count >= 35, $"{ours.Count} SE_TW* status effects registered");
            // SE_TWF_Passive is exempt from the icon requirement, and missing icons on the rest
            // only warn.
            var iconless = ours.Where(s => s.m_icon == null && s.name != "SE_TWF_Passive").Select(s => s.name).ToList();
            r.Check(iconless.Count == 0, $"status effects without an icon: {iconless.Count}" + (iconless.Count > 0 ? " (" + string.Join(", ", iconless) + ")" : ""), warnOnly: true);
        }

        private static void ClassesRaces(Report r)
        {
            // Exact counts: adding or removing a class or race definition makes these fail until
            // the numbers here change.
            r.Check(ClassData.Defs.Count == 12, $"{ClassData.Defs.Count} classes");
            r.Check(RaceData.Defs.Count == 10, $"{RaceData.Defs.Count} races");
            // The Dragonborn head model comes from an optional bundle.
            var dragon = RaceLooks.DragonModel(out string why);
            r.Check(dragon != null, dragon != null ? "race bundle: Dragonborn head model loaded"
                                                   : "race bundle: " + why + " (Dragonborn fall back to the vanilla cut)", warnOnly: true);
        }

        private static void SpellsCheck(Report r)
        {
            var all = SpellEngine.All;
            // Requires exactly 44 spells; a null list reports 0, fails, and ends the group at the
            // next line.
            r.Check(all != null && all.Count == 44, $"{all?.Count ?? 0} spells");
            if (all == null) return;
            int noIcon = 0, dice = 0, noTooltip = 0;
            foreach (var s in all)
            {
                if (SpellEngine.Icon(s.Id) == null) noIcon++;
                string tip = SpellEngine.Tooltip(s) ?? "";
                if (tip.Length == 0) noTooltip++;
                // Dice notation in either the tooltip or the description adds one WARN per spell
                // and one to the total, which then fails below; a null tooltip counts as empty.
                if (Dice.IsMatch(tip) || Dice.IsMatch(s.Description ?? "")) { dice++; r.W("dice text in " + s.Id); }
            }
            r.Check(noIcon == 0, $"spells without an icon: {noIcon}", warnOnly: true);
            r.Check(noTooltip == 0, $"spells without a tooltip: {noTooltip}");
            r.Check(dice == 0, $"spells with dice notation: {dice}");
        }

        private static void FeaturesCheck(Report r)
        {
            // Every feature/trait id a class or race can grant must have a description, and
            // must not carry dice notation.
            var ids = new HashSet<string>();
            // The HashSet removes ids shared by several classes or races, and "asi" is never
            // added.
            foreach (var c in ClassData.Defs.Values)
                foreach (var arr in c.FeaturesByLevel.Values)
                    foreach (string id in arr)
                        if (id != "asi") ids.Add(id);
            foreach (var race in RaceData.Defs.Values)
                foreach (string id in race.TraitIds) ids.Add(id);

            int missing = 0;
            foreach (string id in ids)
            {
                var info = FeatureRegistry.Describe(id);
                // A missing or empty description warns and skips the dice check for that id; the
                // totals produce one aggregate FAIL below.
                if (info == null || string.IsNullOrEmpty(info.Description)) { missing++; r.W("no description: " + id); continue; }
                if (Dice.IsMatch(info.Description)) r.W("dice text in feature " + id);
            }
            r.Check(missing == 0, $"{ids.Count} feature/trait ids described ({missing} missing)");
        }

        private static void CharacterCheck(Report r)
        {
            var local = CharacterApi.Local;
            // Without a record the group only warns and stops, so it adds no FAIL outside a game.
            if (local == null) { r.W("no character record (not in game as a player?)"); return; }
            r.Info($"record: confirmed={local.Confirmed} race={local.Race} class={local.Class} level={local.Level} xp={local.Xp} cap={CharacterApi.LevelCap()}");
            // An unconfirmed character stops the group before any checks that assume seeded skills
            // or spells.
            if (!local.Confirmed) { r.W("character not created yet - press K to create one, then run tw_selftest again"); return; }

            r.Check(local.SkillsSeeded, "starting skills applied");
            int known = SpellEngine.KnownTo(local).Count();
            SpellEngine.SpendablePicks(local, out int cantrip, out int spell);
            r.Info($"known spells {known}, pending picks: {cantrip} cantrips / {spell} spells, bar: {string.Join(",", local.SpellBar.Select(x => x ?? "-"))}");

            var p = Player.m_localPlayer;
            if (p != null)
            {
                r.Info($"armor {CharacterApi.WornArmorCategory(p)} proficient={CharacterApi.IsArmorProficient(p)}  maxHP {((Character)p).GetMaxHealth():0} carry {p.GetMaxCarryWeight():0}");
                var feats = FeatureRegistry.ActiveFor(local).ToList();
                r.Info("keys: " + (feats.Count == 0 ? "(none for this class/race)" : string.Join(", ", feats.Select(a => $"{a.Key}={a.Name} [{a.UsesText}]"))));
                // Any key held by more than one active feature fails, and the duplicated keys are
                // listed.
                var dupKeys = feats.GroupBy(a => a.Key).Where(g => g.Count() > 1).Select(g => g.Key.ToString()).ToList();
                r.Check(dupKeys.Count == 0, "one active feature per key" + (dupKeys.Count > 0 ? " (dupes: " + string.Join(",", dupKeys) + ")" : ""));
            }

            // The points line is shown only for a class and level whose full pool is above zero.
            if (SpellPoints.MaxFor(local.Class, local.Level) > 0)
                r.Info($"spell points: {SpellPoints.Current(local)}/{SpellPoints.MaxFor(local.Class, local.Level)}");
        }

        private static void ScalingCheck(Report r)
        {
            // Log the live scaling numbers so a tester report shows exactly what is in effect, and verify the level anchor.
            r.Check(Math.Abs(Scaling.TierAt(1) - 1f) < 0.01f && Scaling.TierAt(20) > Scaling.TierAt(5),
                    $"tier curve 1.0 -> {Scaling.TierAt(5):0.00} (L5) -> {Scaling.TierAt(20):0.00} (L20)");
            r.Info($"skill floor {Scaling.Floor:0.00}, variance {Scaling.Variance:0.00}, power/dice point {Scaling.PowerPerDicePoint:0.0}");
        }

        // ---------------------------------------------------------------- report buffer

        private sealed class Report
        {
            /// <summary>
            /// Info lines leave all three counters unchanged.
            /// </summary>
            public int Pass, Warn, Fail;
            public readonly StringBuilder Sb = new StringBuilder();

            public void Ok(string m)   { Pass++; Line("PASS", m); }
            public void W(string m)    { Warn++; Line("WARN", m); }
            public void F(string m)    { Fail++; Line("FAIL", m); }
            public void Info(string m) { Line("INFO", m); }
            /// <summary>
            /// A true check counts as Pass; a false one counts as Warn when warnOnly is set and as
            /// Fail otherwise.
            /// </summary>
            public void Check(bool ok, string m, bool warnOnly = false) { if (ok) Ok(m); else if (warnOnly) W(m); else F(m); }
            /// <summary>
            /// Each line reaches the log immediately, so the log holds a partial report even when a
            /// later section throws.
            /// </summary>
            private void Line(string tag, string m) { Sb.AppendLine("[" + tag + "] " + m); TWLog.Info("[SelfTest] [" + tag + "] " + m); }
        }
    }
}
