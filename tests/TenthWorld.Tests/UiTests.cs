/*
 * Tests that drive the mod's UI through a hosted game: each test resets the world with Ready,
 * sends scripted input and console commands through TestGame.Do, then reads everything drawn as
 * text through Screen and checks the local CharacterRecord. The host, local player, key bindings,
 * settings menu and message log are shared by all tests, so a test that changes one restores it,
 * in a finally block or through the next Ready. After calling UiHost directly, a test waits a
 * frame with Host.Frames so the UI has updated before it is read.
 */
using System.Linq;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Example;
using TenthWorld.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Valheim.SettingsGui;
using Xunit;

namespace TenthWorld.Tests
{
    /// <summary>UI: the character sheet, tooltips, the HUD, the selected-spell panel, the radial, spell keys and the
    /// attack-button cast, the Controls page rows, messages and level-up notices.</summary>
    public class UiTests
    {
        /// <summary>
        /// Read fresh on every access, so after Ready or tw_reset it is the current record, not one
        /// captured earlier.
        /// </summary>
        private static CharacterRecord Rec => CharacterApi.Local;

        /// <summary>
        /// Joins the dump into one string, so Assert.Contains on it is a substring test across all
        /// lines: "Slot 1" matches any line containing those words.
        /// </summary>
        private static string Screen => string.Join("\n", UiHost.Dump());

        /// <summary>A newly spawned player alone in the world with a new confirmed character, no menu or sheet open and no key
        /// held.</summary>
        private static CharacterRecord Ready(string race, string cls)
        {
            // Starts the host before anything below touches game objects.
            Host.Start();
            // A settings menu left open by another test changes what the sheet key does, so it is
            // removed first.
            if (Settings.instance != null) Object.DestroyImmediate(Settings.instance.gameObject);
            CharacterSheet.Close();
            // Keys held by an earlier test are released; a held LeftAlt would otherwise turn the
            // next digit press into a spell-bar cast.
            foreach (KeyCode key in new[] { KeyCode.LeftAlt, KeyCode.T, KeyCode.Mouse0, KeyCode.Mouse1 }) ZInput.HostRelease(key);
            // Walks a copy of the list so destroying characters does not touch the collection
            // being enumerated; players are kept so the local player survives.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (!(c is Player)) Object.DestroyImmediate(c.gameObject);
            TestGame.Do("relog", "wait 2");
            TestGame.Player.m_knownBiome.IntersectWith(new[] { "Meadows" });   // a character made on the sheet gets no XP for other tests' biomes
            // NewCharacter makes and confirms the character, so Rec read afterwards is the new
            // record.
            TestGame.NewCharacter(race, cls);
            return Rec;
        }

        /// <summary>
        /// Creating a Settings object opens the settings menu, and the one frame lets its pages
        /// build before Screen reads them. Settings.instance is then set, and callers must destroy
        /// it again.
        /// </summary>
        private static void OpenSettings()
        {
            new GameObject("Settings").AddComponent<Settings>();
            Host.Frames(1);
        }

        [Fact]
        public void SheetOpensByKeyAndCommandClosesOnXAndEscapeAndReleasesInput()
        {
            Ready("Dwarf", "Cleric");
            TestGame.Do("press K");
            Assert.True(CharacterSheet.IsOpen);
            Assert.True(GUIManager.InputBlocked);
            string shown = Screen;
            foreach (string line in new[] { "Level 1 Dwarf Cleric", "[button] Spells", "[button] Summary", "[button] Learn (2)",
                "Credits: tw_credits  |  SRD 5.1 / 5.2.1  CC-BY-4.0" })
                Assert.Contains(line, shown);

            TestGame.Do("click X");
            Assert.False(CharacterSheet.IsOpen);
            // Input stays blocked briefly after the X closes the sheet, so two frames pass before
            // the release is checked.
            Host.Frames(2);
            Assert.False(GUIManager.InputBlocked);

            // The console command only queues the sheet, which then opens, as the next assertion
            // shows.
            Assert.Contains("The character sheet opens as soon as the console is closed.", TestGame.Text("tw_sheet"));
            Assert.True(CharacterSheet.IsOpen);
            TestGame.Do("press Escape", "wait 0.2");
            Assert.False(CharacterSheet.IsOpen);
            Assert.False(GUIManager.InputBlocked);
            // The credits footer is missing from the dump once the sheet is closed by Escape.
            Assert.DoesNotContain("Credits: tw_credits", Screen);

            // Opening through the API and closing with K shows that the key toggles whatever
            // opened the sheet.
            UiApi.OpenCharacterSheet();
            Host.Frames(1);
            Assert.True(CharacterSheet.IsOpen);
            TestGame.Do("press K", "wait 0.2");
            Assert.False(CharacterSheet.IsOpen);
        }

        [Fact]
        public void CreationPageMakesTheCharacterThroughPointBuyAndStartingSpells()
        {
            Ready("Human", "Fighter");
            // After tw_reset confirm no character is confirmed, so K shows the creation page
            // instead of the sheet.
            TestGame.Do("tw_reset confirm", "press K");
            string page = Screen;
            foreach (string line in new[] { "Create your character", "1. Pick a race", "2. Pick a class", "3. Ability scores",
                "Points left: 18 / 18", "[button] Suggested", "[button] Reset", "[button] Create character (disabled)" })
                Assert.Contains(line, page);

            // Suggested spends all 18 points (18 to 0 left) and Reset gives all of them back.
            TestGame.Do("click Dwarf", "click Cleric", "click Suggested");
            Assert.Contains("Points left: 0 / 18", Screen);
            TestGame.Do("click Reset");
            Assert.Contains("Points left: 18 / 18", Screen);
            TestGame.Do("click Suggested", "click Next: choose spells");
            Assert.Contains("Create your character: choose your spells", Screen);

            // Create waits for the starting spells; a third spell is refused in red.
            TestGame.Do("click Create character", "click Bless", "click Cure Wounds", "click Guiding Bolt");
            // The first Create click did nothing because no spells were chosen yet.
            Assert.False(Rec.Confirmed);
            Assert.Contains("You can only choose 2 spells. Click a chosen one to take it back first.", Screen);

            Assert.Contains("[message] Welcome, Dwarf Cleric!", TestGame.Do("click Create character"));
            Assert.True(Rec.Confirmed);
            // The whole sequence is compared, so BaseStats holds exactly these four values from
            // the Suggested spread.
            Assert.Equal(new[] { 10, 12, 13, 14 }, Rec.BaseStats);
            Assert.Contains("bless", Rec.KnownSpells);
            Assert.Contains("cure_wounds", Rec.KnownSpells);
            // After creation the sheet switches to the summary for the new character.
            Assert.Contains("Dwarf Cleric, level ", Screen);
        }

        [Fact]
        public void SummaryShowsTheCharacterAndSpendsOwedAbilityPoints()
        {
            Ready("Human", "Wizard");
            TestGame.Do("tw_setlevel 4", "press K");
            string summary = Screen;
            // At level 4 the XP shows the level-4 threshold against the next one, and the cap
            // message appears because this world has no Eikthyr kill.
            foreach (string line in new[] { "Human Wizard, level 4", "2700 / 6500 XP", "Level cap reached - defeat Eikthyr to raise it.",
                "You have 2 ability points to spend", "Proficiency bonus +2", "Spell save DC", "Core skills", "Wearing: No armor",
                "Short rest: available today", "22 / 22  (refills on a long rest)", "Arcane Recovery", "Ability Score Improvement" })
                Assert.Contains(line, summary);
            // A + button appears only while ability points are owed.
            Assert.Contains("[button] +", summary);

            // One click spends one point: PendingAsi goes 2 to 1, and the text switches to the
            // singular.
            TestGame.Do("click +");
            Assert.Equal(1, Rec.PendingAsi);
            Assert.Contains("You have 1 ability point to spend", Screen);
        }

        [Fact]
        public void LearnTabLearnsTheChosenSpells()
        {
            Ready("Human", "Wizard");
            // A new Wizard is owed 6 picks, 3 cantrips and 3 spells as the count line shows; this
            // chooses two cantrips and one 1st-level spell.
            TestGame.Do("press K", "click Learn (6)", "click Fire Bolt", "click Light", "click Magic Missile");
            Assert.Contains("Chosen: 2 / 3 cantrips, 1 / 3 spells", Screen);

            Assert.Contains("[message] (corner) You learned 3 new spells.", TestGame.Do("click Learn selected (3)"));
            Assert.Equal(new[] { "fire_bolt", "light", "magic_missile" }, Rec.KnownSpells.OrderBy(s => s));
            string after = Screen;
            // The tab label now counts the 3 picks still owed: 6 minus the 3 just learned.
            Assert.Contains("[button] Learn (3)", after);
            Assert.Contains("[button] Learn (disabled)", after);
        }

        [Fact]
        public void SpellBarEditorAssignsClearsAndAutoFills()
        {
            Ready("Human", "Wizard");
            // Misty Step is 2nd-level, so at level 1 the editor marks it as needing 2nd-level
            // spells.
            TestGame.Do("tw_pick fire_bolt", "tw_pick magic_missile", "tw_learn misty_step", "press K", "click Spells");
            Assert.Contains("Needs 2nd-level spells", Screen);

            TestGame.Do("click Clear all");
            Assert.All(Rec.SpellBar, Assert.Null);
            // Clicking Slot3 selects index 2, and each spell click fills the selected slot and
            // moves on: Magic Missile goes to 2, Fire Bolt to 3, and Misty Step is refused, so
            // index 4 stays empty.
            TestGame.Do("click Slot3", "click Magic Missile", "click Fire Bolt", "click Misty Step");
            Assert.Equal("magic_missile", Rec.SpellBar[2]);
            Assert.Equal("fire_bolt", Rec.SpellBar[3]);
            Assert.Null(Rec.SpellBar[4]);

            // A right click empties the slot, which shows only after a frame.
            UiHost.RightClick(UiHost.Find("Slot3"));
            Host.Frames(1);
            Assert.Null(Rec.SpellBar[2]);

            // Auto-fill keeps filled slots and puts known spells not yet on the bar into the first
            // empty ones: from [null, null, null, fire_bolt] Magic Missile lands in index 0.
            TestGame.Do("click Auto-fill");
            Assert.Equal(new[] { "magic_missile", null, null, "fire_bolt" }, Rec.SpellBar.Take(4));
            Assert.Contains("Slot 1", Screen);
        }

        [Fact]
        public void HoveringASpellShowsItsTooltipUntilThePointerLeaves()
        {
            Ready("Human", "Wizard");
            TestGame.Do("press K", "click Learn (6)", "hover Shield");
            string tip = Screen;
            Assert.Contains("Level 1 spell  |  Blood Magic", tip);
            Assert.Contains("Costs 2 spell points", tip);
            Assert.Contains("3rd: Blocking a hit staggers the attacker.", tip);

            // Hover(null) moves the pointer off the spell; one frame later the tooltip is gone.
            UiHost.Hover(null);
            Host.Frames(1);
            Assert.DoesNotContain("Costs 2 spell points", Screen);
        }

        [Fact]
        public void HudShowsXpFeaturesSpellPointsRestConcentrationPicksAndTheSpellBar()
        {
            Ready("Human", "Fighter");
            string hud = Screen;
            Assert.Contains("Lv 1  0 / 300 XP", hud);
            // The Fighter's feature shows 1/1 uses; pressing Z spends it, giving 0/1.
            Assert.Contains("1/1", hud);
            TestGame.Do("press Z", "wait 1");
            Assert.Contains("0/1", Screen);

            // Sitting by a fire after waking shows short-rest progress as a percentage.
            TestGame.Do("sleep", "wake", "spawn fire_pit", "sit", "wait 3");
            Assert.Matches(@"Short rest \d+%", Screen);

            // Calling Ready again inside the test starts over with a fresh Cleric.
            Ready("Human", "Cleric");
            Assert.Contains("Spell picks: 2 spells - press K", Screen);
            // The spell bar appears on the HUD only while LeftAlt is held.
            TestGame.Do("tw_pick bless", "tw_pick cure_wounds", "hold LeftAlt");
            hud = Screen;
            Assert.Contains("Spell points 4 / 4", hud);
            Assert.Contains("Spell bar (Left Alt + 1-8)", hud);
            Assert.Contains("Cure Wounds", hud);
            // Alt+1 casts Bless from slot 1: points go 4 to 2 and concentration starts, and
            // releasing Alt hides the bar.
            TestGame.Do("press 1", "release LeftAlt", "wait 2");
            hud = Screen;
            Assert.Contains("Concentrating: Bless", hud);
            Assert.Contains("Spell points 2 / 4", hud);
            Assert.DoesNotContain("Spell bar (Left Alt + 1-8)", hud);
        }

        [Fact]
        public void SelectedSpellPanelShowsTheSlotAndWhyItCannotBeCast()
        {
            Ready("Human", "Cleric");
            // tw_longrest refills points to 4 before Alt+2 selects and casts Cure Wounds for 2.
            TestGame.Do("tw_pick bless", "tw_pick cure_wounds", "tw_longrest", "hold LeftAlt", "press 2", "release LeftAlt");
            string panel = Screen;
            Assert.Contains("▶ Cure Wounds", panel);
            Assert.Contains("Slot 2 · 2 points", panel);

            // Trace: the cast above leaves 2, the next Alt+2 casts again for 0, Alt+1 Bless then
            // fails, and Alt+2 selects Cure Wounds with nothing left, so hovering the panel shows
            // the reason.
            TestGame.Do("wait 2", "hold LeftAlt", "press 2", "release LeftAlt", "wait 2", "hold LeftAlt", "press 1", "release LeftAlt",
                "hold LeftAlt", "press 2", "release LeftAlt", "hover SelectedSpell/Background");
            Assert.Equal(0, SpellPoints.Current(Rec));
            Assert.Contains("Not enough spell points", Screen);
        }

        [Fact]
        public void RadialSelectsThePointedSpellAndCancelsOnEscapeOrRightClick()
        {
            Ready("Dwarf", "Cleric");
            // Holding T opens the radial with one icon per bar slot, empty ones labelled Empty.
            TestGame.Do("tw_pick bless", "tw_pick cure_wounds", "hold T");
            string wheel = Screen;
            foreach (string line in new[] { "1  Bless", "2  Cure Wounds", "3  Empty", "Select a spell", "Point, then release" })
                Assert.Contains(line, wheel);

            // Icon2 is the second slot, so releasing T over it sets SelectedSpellSlot to index 1.
            TestGame.Do("hover Icon2");
            Assert.Contains("Release to select", Screen);
            TestGame.Do("release T", "wait 0.2");
            Assert.Equal(1, Rec.SelectedSpellSlot);
            Assert.Contains("▶ Cure Wounds", Screen);

            // Escape or a right click cancels the wheel, so hovering Icon1 does not change the
            // selection from 1.
            TestGame.Do("hold T", "hover Icon1", "press Escape", "release T", "wait 0.2");
            Assert.Equal(1, Rec.SelectedSpellSlot);
            TestGame.Do("hold T", "hover Icon1", "press Mouse1", "release T", "wait 0.2");
            Assert.Equal(1, Rec.SelectedSpellSlot);
            Assert.DoesNotContain("Select a spell", Screen);
        }

        [Fact]
        public void ModifierAndSlotKeySelectsAndCastsThatSlotForAFewSeconds()
        {
            Ready("Human", "Cleric");
            TestGame.Do("tw_pick bless", "tw_pick cure_wounds", "tw_longrest", "hold LeftAlt", "press 2", "release LeftAlt");
            Assert.Equal(1, Rec.SelectedSpellSlot);
            Assert.Contains("▶ Cure Wounds", Screen);
            // Within 3.5 seconds the cast finishes, points drop 4 to 2, and the selected marker is
            // cleared.
            TestGame.Do("wait 3.5");
            Assert.Equal(2, SpellPoints.Current(Rec));
            Assert.DoesNotContain("▶ Cure Wounds", Screen);
        }

        [Fact]
        public void AttackButtonCastsTheSelectedSpellWithAStaffOrTheCastModifier()
        {
            Ready("Dwarf", "Cleric");
            // With no spell selected, Alt+attack only reports that a spell must be selected.
            Assert.Contains("[message] (corner) Select a spell on your spell bar first.", TestGame.Do("hold LeftAlt", "attack", "release LeftAlt"));

            // With the bar filled, Alt+attack casts the selected spell for 2 points, 4 to 2.
            TestGame.Do("tw_pick bless", "tw_pick guiding_bolt", "tw_longrest", "hold LeftAlt", "attack", "release LeftAlt", "wait 2");
            Assert.Equal(2, SpellPoints.Current(Rec));

            // Hotbar key 1 equips the staff, and with a staff in hand a plain attack casts too, 2
            // to 0.
            TestGame.Do("give TW_StaffWood", "press 1");
            Assert.Equal("TW_StaffWood", TestGame.Player.m_rightItem?.m_dropPrefab?.name);
            TestGame.Do("attack", "wait 2");
            Assert.Equal(0, SpellPoints.Current(Rec));
        }

        [Fact]
        public void ControlsPageRowsApplyBackAndReset()
        {
            Ready("Human", "Fighter");
            try
            {
                OpenSettings();
                string page = Screen;
                foreach (string row in new[] { "Character sheet", "Class feature 1", "Class feature 2", "Racial ability", "Spell radial",
                    "Cast-click modifier", "Spell bar modifier" })
                    Assert.Contains(row, page);
                // Rows are named TW_Control_ plus their index; index 0 is the sheet key, the same
                // entry as UiInput.Bindings[0].
                Assert.Equal("TW_Control_0", UiHost.Find("Character sheet").transform.parent.name);

                // Rebinding waits for a key; the sheet key does nothing while the menu is open.
                UiHost.Click(UiHost.Find("TW_Control_0/Key"));
                // While the row waits for a key, J is captured as the new binding and does not
                // open the sheet.
                TestGame.Do("press J");
                Assert.False(CharacterSheet.IsOpen);
                TestGame.Do("click Apply");
                Assert.Equal(KeyCode.J, UiInput.Bindings[0].Key.Value);
                TestGame.Do("press J");
                Assert.True(CharacterSheet.IsOpen);
                // J now toggles the sheet, so this press closes it again.
                TestGame.Do("press J");

                OpenSettings();
                UiHost.Click(UiHost.Find("TW_Control_0/Key"));
                // Back closes the menu and throws away the pending L, so J stays bound both in
                // Bindings and in the ZInput button path.
                TestGame.Do("press L", "click Back");
                Assert.Null(Settings.instance);
                Assert.Equal(KeyCode.J, UiInput.Bindings[0].Key.Value);
                Assert.Equal("<Keyboard>/j", ZInput.instance.GetButtonDef("TW_CharacterSheet").GetActionPath(false));

                OpenSettings();
                // Reset shows the default K on the row but changes nothing until Apply.
                TestGame.Do("click Reset");
                Assert.Contains("[button] K", Screen);
                TestGame.Do("click Apply");
                Assert.Equal(KeyCode.K, UiInput.Bindings[0].Key.Value);
            }
            finally
            {
                if (Settings.instance != null) Object.DestroyImmediate(Settings.instance.gameObject);
                // The binding is put back to K even if an assertion failed, so later tests can
                // open the sheet with K.
                UiInput.Bindings[0].Key.Value = KeyCode.K;
            }
        }

        [Fact]
        public void ToastAndNotifyShowMessagesAndAreDroppedWithoutAMessageHud()
        {
            Host.Start();
            // Shown keeps every message, so only the entries added after this count are compared;
            // Notify adds a "(corner)" prefix.
            int before = MessageHud.Shown.Count;
            UiApi.Toast("Centre text");
            UiApi.Notify("Corner text");
            Assert.Equal(new[] { "Centre text", "(corner) Corner text" }, MessageHud.Shown.Skip(before));

            MessageHud hud = MessageHud.instance;
            try
            {
                // With no MessageHud, Toast and Notify are dropped without throwing and add
                // nothing to Shown.
                MessageHud.instance = null;
                UiApi.Toast("lost");
                UiApi.Notify("lost");
            }
            finally { MessageHud.instance = hud; }
            Assert.Equal(before + 2, MessageHud.Shown.Count);
        }

        [Fact]
        public void LevelUpNoticesNameFeaturesSpellLevelsUnlocksAndWhatIsOwed()
        {
            Ready("Human", "Cleric");
            // Going from level 1 to 3 gives corner notices for new features, spell levels, spell
            // upgrades and the spells still owed.
            var notices = TestGame.Do("tw_pick bless", "tw_pick cure_wounds", "tw_setlevel 3");
            foreach (string line in new[] { "New: Turn Undead", "New: 2nd-level spells", "Cure Wounds: The ally regenerates additional health.",
                "Press K to learn 2 spells" })
                Assert.Contains("[message] (corner) " + line, notices);

            Ready("Human", "Wizard");
            // A Wizard reaching level 4 is owed 2 ability points, as on the summary page.
            Assert.Contains("[message] (corner) Press K to spend 2 ability points", TestGame.Do("tw_setlevel 4"));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void SheetCommandRefusesWithoutAPlayerAndTheSheetKeyOnlyClosesFromAMenu()
        {
            Ready("Human", "Fighter");
            Player player = Player.m_localPlayer;
            int from = Terminal.Output.Count;
            try
            {
                // With no local player the command prints a refusal and queues nothing, which
                // stays true two frames later.
                Player.m_localPlayer = null;
                global::Console.instance.TryRunCommand("tw_sheet");
            }
            finally { Player.m_localPlayer = player; }
            Assert.Contains("No character is loaded yet.", Terminal.Output.Skip(from));
            Host.Frames(2);
            Assert.False(CharacterSheet.IsOpen);

            // K opens the sheet, and with the settings menu on top, K closes it and a further K
            // does not reopen it.
            TestGame.Do("press K");
            OpenSettings();
            TestGame.Do("press K");
            Assert.False(CharacterSheet.IsOpen);
            TestGame.Do("press K");
            Assert.False(CharacterSheet.IsOpen);
            // Nothing else here removes the menu, so it is destroyed before the next test.
            Object.DestroyImmediate(Settings.instance.gameObject);
        }

        [Fact]
        public void CreatorRaceIsLockedAndTabsWaitForConfirmation()
        {
            Ready("Human", "Fighter");
            // With the race set in the creator, the page shows it as chosen and offers no race
            // list.
            TestGame.Do("tw_reset confirm", "tw_setrace Tiefling", "press K");
            string page = Screen;
            Assert.Contains("1. Race (chosen in the creator)", page);
            // Lines are trimmed and compared whole, because "Elf" could appear inside longer text.
            Assert.DoesNotContain("Elf", page.Split('\n').Select(l => l.Trim()));
            // Tabs such as Summary are hidden until the character is confirmed.
            Assert.DoesNotContain("[button] Summary", page);

            TestGame.Do("click Fighter", "click Create character");
            Assert.True(Rec.Confirmed);
            Assert.Equal(RaceId.Tiefling, Rec.Race);
            Assert.Contains("Tiefling Fighter, level 1", Screen);
        }

        [Fact]
        public void SpellKeysNeedACharacterAFilledSlotAndNoSheetAndFeatureKeysExplainFailures()
        {
            Ready("Human", "Wizard");
            TestGame.Do("tw_pick magic_missile", "give TW_StaffWood");
            // An empty slot casts nothing and the hotbar item is not used either.
            TestGame.Do("hold LeftAlt", "press 1", "release LeftAlt");
            Assert.Null(TestGame.Player.m_rightItem);
            // The empty slot cast nothing, so all 6 points remain and no item was equipped.
            Assert.Equal(6, SpellPoints.Current(Rec));
            // With the sheet open the slot key does nothing.
            Rec.SpellBar[0] = "magic_missile";
            // With the sheet open, Alt+1 is ignored, and the wait after closing shows that no cast
            // was queued.
            TestGame.Do("press K", "hold LeftAlt", "press 1", "release LeftAlt", "press K", "wait 2");
            Assert.Equal(6, SpellPoints.Current(Rec));

            // Without a created character the hotbar key works as usual, modifier or not.
            TestGame.Do("tw_reset confirm", "hold LeftAlt", "press 1", "release LeftAlt");
            Assert.Equal("TW_StaffWood", TestGame.Player.m_rightItem?.m_dropPrefab?.name);
            // Without a character, Z gives no Arcane Recovery message.
            Assert.Empty(TestGame.Do("press Z").Where(l => l.Contains("Arcane Recovery")));
        }
    }
}
