/*
 * Starts the mod's interface once per process and turns character events into on-screen notices.
 * Init skips everything in batch or headless mode. Otherwise it loads UI config and input,
 * subscribes to GUI and character events, registers the tw_sheet console command and creates the
 * runner. Level-up notices draw on UiText, the slot tables and the spell engine, with WrapList
 * keeping a long feature list to a few short lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.UI
{
    public static class UiModule
    {
        private static bool _inited;

        public static void Init()
        {
            // The flag is set before the headless check, so later Init calls do nothing even after
            // a headless start.
            if (_inited) return;
            _inited = true;

            if (Application.isBatchMode || GUIManager.IsHeadless())
            {
                TWLog.Info("[UI] headless / batch mode: UI skipped");
                return;
            }

            UiConfig.Init();
            UiInput.Register();

            GUIManager.OnCustomGUIAvailable += OnGuiAvailable;
            CharacterApi.OnChanged += OnCharacterChanged;
            CharacterApi.OnLevelUp += OnLevelUp;

            CommandManager.Instance.AddConsoleCommand(new SheetCommand());
            UiRunner.Create();
        }

        /// <summary>
        /// When the custom GUI becomes available, any existing radial and character sheet instances
        /// are torn down.
        /// </summary>
        private static void OnGuiAvailable()
        {
            SpellRadial.Destroy();
            CharacterSheet.Destroy();
        }

        private static void OnCharacterChanged()
        {
            CharacterSheet.MarkDirty();
            TwHud.MarkDirty();
        }

        private static void OnLevelUp(int oldLevel, int newLevel)
        {
            // Any failure while composing notices is logged and swallowed, so a level-up handler
            // never throws back to its caller.
            try
            {
                var rec = CharacterApi.Local;
                if (rec == null) return;

                // Covers every level passed, so a jump of several levels lists all of their
                // features once.
                var newNames = UiText.NewFeatureNames(CharacterApi.GetClassDef(rec.Class), oldLevel, newLevel);
                if (newNames.Count > 0)
                {
                    foreach (var line in WrapList("New: ", newNames, maxChars: 44, maxLines: 3)) UiApi.Notify(line);
                }

                // New slot tiers unlocked this level — and the spells they bring.
                int oldTop = SlotTables.HighestSlotLevel(rec.Class, oldLevel);
                int newTop = SlotTables.HighestSlotLevel(rec.Class, newLevel);
                // Spell notices appear only when the highest slot level rises, e.g. from 2 to 3,
                // listing unlocks between the old and new top among spells the character knows.
                if (newTop > oldTop)
                {
                    UiApi.Notify("New: " + SpellPoints.Ordinal(newTop) + "-level spells");
                    var known = SpellEngine.KnownTo(rec).Select(s => s.Id);
                    foreach (var unlock in SpellUnlocks.GainedBetween(known, oldTop, newTop))
                        UiApi.Notify(UiText.SpellName(unlock.SpellId) + ": " + unlock.Text);
                }

                // Two notices, even though both live in the one sheet — they mean
                // different things.
                if (rec.PendingAsi > 0)
                    UiApi.Notify("Press " + UiInput.SheetKeyLabel() + " to spend " + rec.PendingAsi +
                                 " ability point" + (rec.PendingAsi == 1 ? "" : "s"));

                // If counting picks throws, both counts stay zero and only that notice is skipped.
                int spellsOwed = 0, swaps = 0;
                try { SpellEngine.SpendablePicks(rec, out spellsOwed, out swaps); } catch { }
                if (spellsOwed + swaps > 0)
                    UiApi.Notify("Press " + UiInput.SheetKeyLabel() + " to learn " +
                                 SpellPickData.Describe(new PickCount(spellsOwed, swaps)));

                TwHud.MarkDirty();
            }
            catch (Exception e)
            {
                TWLog.Error("[UI] level-up notice failed: " + e.Message);
            }
        }

        /// <summary>Comma-lists a long flat list across lines, so a long list does not run off
        /// the right edge of the screen in one blob.</summary>
        internal static List<string> WrapList(string prefix, List<string> items, int maxChars, int maxLines)
        {
            // Appends "item, " pieces and starts a new line when the next piece would pass
            // maxChars, but only once the line's trimmed text is longer than the trimmed prefix,
            // so one oversized item stays whole. With prefix "New: ", items Rage and Unarmored
            // Defense, and maxChars 12: "New: Rage, " is 11 characters, and adding 17 more exceeds
            // 12, giving "New: Rage," then "Unarmored Defense".
            var lines = new List<string>();
            string cur = prefix;
            for (int i = 0; i < items.Count; i++)
            {
                // Every item but the last carries a trailing comma and space; TrimEnd drops the
                // space at each line end.
                string piece = items[i] + (i < items.Count - 1 ? ", " : "");
                if (cur.Length + piece.Length > maxChars && cur.Length > 0 && cur.Trim().Length > prefix.Trim().Length)
                {
                    lines.Add(cur.TrimEnd());
                    // Continuation lines start empty, without the prefix.
                    cur = "";
                    // Reaching maxLines returns at once, and the items not yet placed are dropped.
                    if (lines.Count >= maxLines) return lines;
                }
                cur += piece;
            }
            // The last line is added only if it holds text and there is still room.
            if (cur.Trim().Length > 0 && lines.Count < maxLines) lines.Add(cur.TrimEnd());
            return lines;
        }

        /// <summary>
        /// Console command that checks a character is loaded and then queues the sheet through
        /// UiController.
        /// </summary>
        private sealed class SheetCommand : ConsoleCommand
        {
            public override string Name => "tw_sheet";
            public override string Help => "Open the TenthWorld character sheet (it opens when the console is closed).";

            public override void Run(string[] args, Terminal context)
            {
                // Both a spawned local player and a character record are required before anything
                // is queued.
                if (Player.m_localPlayer == null || CharacterApi.Local == null)
                {
                    context?.AddString("No character is loaded yet.");
                    return;
                }
                // Opening mustn't depend on ZInput flags surviving the round-trip.
                UiController.RequestOpen();
                context?.AddString("The character sheet opens as soon as the console is closed.");
            }
        }
    }
}
