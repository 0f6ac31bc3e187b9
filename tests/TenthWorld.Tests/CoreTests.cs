/*
 * Runs xUnit tests against a started game host, driving the mod through console commands
 * (TestGame.Text and TestGame.Do), direct CharacterApi calls and hand-built hits. Each test then
 * checks the character record, the player's ZDO, log lines or on-screen messages. Most tests begin
 * with Fresh, which clears creatures and fires, relogs and makes a new character; the constructor
 * turns the world spawner off and Dispose turns it back on. Tests that change shared state (global
 * boss keys, config values, static damage hooks, event subscriptions) undo it in finally blocks so
 * later tests start from the defaults. Log checks remember ManualLogSource.Lines.Count before an
 * action and read only the lines added after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TenthWorld.Core;
using TenthWorld.Effects;
using TenthWorld.Example;
using UnityEngine;
using Xunit;

namespace TenthWorld.Tests
{
    /// <summary>Core: the character, its commands, save and load, XP and levels, stats, armour, rests, downed, damage
    /// pipeline, Faith, self-test.</summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Read through CharacterApi.Local on every access rather than cached, so after a relog or
        /// respawn it returns the newly loaded record instead of a stale one.
        /// </summary>
        private static CharacterRecord Rec => CharacterApi.Local;
        private readonly SpawnSystem _spawner;

        /// <summary>The world's own spawns stay off while a core test runs, so no stray creature breaks a rest.</summary>
        public CoreTests()
        {
            // xUnit builds a new instance for each test, so this runs once per test; Host.Start
            // comes before the lookup because the next lines need a SpawnSystem in the scene.
            Host.Start();
            _spawner = UnityEngine.Object.FindFirstObjectByType<SpawnSystem>();
            _spawner.enabled = false;
        }

        /// <summary>
        /// Undoes the constructor for the next test, which gets its own instance and disables the
        /// spawner again.
        /// </summary>
        public void Dispose() => _spawner.enabled = true;

        /// <summary>A newly spawned player (full health, empty inventory, no creatures about) with a new confirmed
        /// character.</summary>
        private static string Fresh(string race, string cls)
        {
            // Calls Host.Start here too, so a test that never built a CoreTests instance still has
            // a host to work in.
            Host.Start();
            // ToList copies the list first, because destroying characters while enumerating the
            // live list would change it mid-loop; only the player survives.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (!(c is global::Player)) UnityEngine.Object.DestroyImmediate(c.gameObject);
            // Destroys every networked object that carries a Fireplace, so no leftover fire from
            // an earlier test can start or keep a short rest going.
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values.ToList())
                if (view != null && view.GetComponent<Fireplace>() != null) UnityEngine.Object.DestroyImmediate(view.gameObject);
            // The relog reloads the character record from the save, so the new character is made
            // from a freshly loaded state.
            TestGame.Do("relog");
            return TestGame.NewCharacter(race, cls);
        }

        /// <summary>The world and the player forget that this boss fell.</summary>
        private static void ForgetBoss(string key)
        {
            // Both places are cleared because the level cap reads the player's unique keys in the
            // default boss-key mode and the world's global keys in World mode (see
            // XpTableAndLevelCapFollowTheBosses).
            ZoneSystem.instance.m_globalKeys.Remove(key);
            TestGame.Player.m_uniques.Remove(key);
        }

        /// <summary>
        /// Callers store ManualLogSource.Lines.Count before acting and pass it here, so only lines
        /// logged after that point are searched.
        /// </summary>
        private static string LogSince(int from) => string.Join("\n", ManualLogSource.Lines.Skip(from));

        private static Character Spawn(string prefab, Vector3 at)
        {
            // The prefab is instantiated directly at the given point, not through the world
            // spawner, which the constructor has switched off.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            return go.GetComponent<Character>();
        }

        /// <summary>A hit as the game builds one: the attacker's effects modify it, then the target takes it.</summary>
        private static void Hit(Character attacker, Character target, Skills.SkillType skill, float slash)
        {
            // Only slash damage is set, so each test's expected health loss can be worked out from
            // a single number.
            var hit = new HitData { m_skill = skill, m_point = target.transform.position };
            hit.m_damage.m_slash = slash;
            if (attacker != null)
            {
                // The attacker's status effects modify the hit before it lands, which is where
                // stat, proficiency and outgoing pipeline changes apply; with a null attacker this
                // and SetAttacker are skipped, giving a hit no one is credited with.
                attacker.GetSEMan().ModifyAttack(skill, ref hit);
                hit.SetAttacker(attacker);
            }
            target.Damage(hit);
        }

        private static ItemDrop.ItemData Equip(string prefab)
        {
            // The item is added to the inventory first because EquipItem equips an item the player
            // already holds.
            ItemDrop.ItemData item = TestGame.Player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
            TestGame.Player.EquipItem(item);
            return item;
        }

        // ---------------------------------------------------------------- one test a job

        [Fact]
        public void ConfirmCreationMakesALevelOneCharacterAndPaysForKnownBiomes()
        {
            Fresh("Human", "Fighter");
            TestGame.Text("tw_reset confirm");
            // Both biome lists are cleared and then set to exactly Meadows and Swamp, so the XP
            // paid for known biomes on creation is a fixed amount.
            Rec.DiscoveredBiomes.Clear();
            TestGame.Player.m_knownBiome.Clear();
            TestGame.Player.m_knownBiome.UnionWith(new[] { "Meadows", "Swamp" });
            int logFrom = ManualLogSource.Lines.Count;
            bool ok = false;
            string error = null;
            // Capture collects everything shown while the lambda runs; ok and error are set inside
            // it and read afterwards.
            string shown = TestGame.Capture(() => ok = CharacterApi.ConfirmCreation(RaceId.Dwarf, ClassId.Cleric, new[] { 15, 8, 12, 13 },
                new Dictionary<string, string>(), out error));
            Assert.True(ok, error);
            Assert.True(Rec.Confirmed);
            Assert.Equal((RaceId.Dwarf, ClassId.Cleric, 1), (Rec.Race, Rec.Class, Rec.Level));
            // The expected XP is the per-index setting times 2 for the two known biomes together;
            // compare times 4 for Plains alone below.
            Assert.Contains("+" + 2 * CoreConfig.BiomeXpPerIndex.Value + " XP (biomes already discovered)", shown);
            Assert.True(Rec.SkillsSeeded);
            Assert.Contains("[Core] character created: Dwarf Cleric", LogSince(logFrom));
            Assert.Contains("TenthWorld: Dwarf Cleric  level 1", TestGame.Text("tw_info"));
        }

        [Fact]
        public void AbilityPointsComeAtLevelFourAndRaiseAScore()
        {
            Fresh("Human", "Fighter");
            TestGame.Text("tw_setlevel 4");
            // Reaching level 4 gives two ability points; the third spend fails because none are
            // left, so STR rises by exactly 2.
            Assert.Equal(2, Rec.PendingAsi);
            int str = CharacterApi.Score(Rec, Stat.STR);
            Assert.True(CharacterApi.SpendAsiPoint(Stat.STR));
            Assert.True(CharacterApi.SpendAsiPoint(Stat.STR));
            Assert.False(CharacterApi.SpendAsiPoint(Stat.STR));
            Assert.Equal(str + 2, CharacterApi.Score(Rec, Stat.STR));
            Assert.Contains("pending ASI 0", TestGame.Text("tw_info"));
        }

        [Fact]
        public void ChooseSetsABuildChoice()
        {
            Fresh("Human", "Fighter");
            // The command echoes "key = value"; with several values (next assertion) they are
            // joined by commas.
            Assert.Equal("fighting_style = Archery", TestGame.Text("tw_choose fighting_style Archery"));
            Assert.Equal("Archery", CharacterApi.GetChoice(Rec, "fighting_style"));
            Assert.Equal("invocations = agonizing_blast,devils_sight", TestGame.Text("tw_choose invocations agonizing_blast devils_sight"));
        }

        [Fact]
        public void SetRaceAndClassConfirmWithDefaultScoresAndDefaultChoices()
        {
            Fresh("Human", "Fighter");
            TestGame.Text("tw_reset confirm");
            Assert.Equal("Race set to Elf.", TestGame.Text("tw_setrace elf"));
            Assert.False(Rec.Confirmed);
            // The race alone leaves the character unconfirmed; setting the class as well confirms
            // it with default scores and default choices.
            Assert.EndsWith("Class set to Wizard.", TestGame.Text("tw_setclass Wizard"));
            Assert.True(Rec.Confirmed);
            Assert.Equal(new[] { 10, 12, 13, 14 }, Rec.BaseStats);   // STR DEX CON MAG: 14 on the Wizard's MAG
            Assert.Equal("spell points: 6/6, spells up to 1st level", TestGame.Text("tw_slots"));
            // A feature use and a known spell are set up here so the class change below can be
            // shown to clear both.
            Assert.True(CharacterApi.TrySpendFeature("arcane_recovery", 1));
            TestGame.Text("tw_learn fire_bolt");
            Assert.EndsWith("Class set to Fighter.", TestGame.Text("tw_setclass fighter"));
            Assert.Empty(Rec.FeatureUses);
            Assert.Empty(Rec.KnownSpells);
            // The new class gets its default choice without being asked, which is why
            // fighting_style holds Defense.
            Assert.Equal("Defense", Rec.Choices["fighting_style"]);
        }

        [Fact]
        public void ResetStartsABlankCharacterAndKeepsDiscoveredBiomes()
        {
            Fresh("Human", "Fighter");
            // Plains is added by hand to show that discovered biomes survive the reset.
            Rec.DiscoveredBiomes.Add("Plains");
            Assert.Equal("Character reset. The character sheet creates a new one.", TestGame.Text("tw_reset"));
            Assert.False(Rec.Confirmed);
            Assert.Equal(RaceId.None, Rec.Race);
            Assert.Contains("Plains", Rec.DiscoveredBiomes);
            Assert.StartsWith("TenthWorld: (not created) no race no class", TestGame.Text("tw_info"));
        }

        [Fact]
        public void EverySaveMirrorsRaceClassAndLevelOnThePlayersZdo()
        {
            Fresh("Dwarf", "Paladin");
            TestGame.Text("tw_setlevel 3");
            // The save also writes race, class, level and a confirmed flag as ints on the player's
            // ZDO, where other clients can read them.
            ZDO zdo = TestGame.Player.m_nview.GetZDO();
            Assert.Equal((int)RaceId.Dwarf, zdo.GetInt("TW_race"));
            Assert.Equal((int)ClassId.Paladin, zdo.GetInt("TW_class"));
            Assert.Equal(3, zdo.GetInt("TW_level"));
            Assert.Equal(1, zdo.GetInt("TW_ok"));
            // Another player reads them off that ZDO.
            global::Player other = Spawn("Player", new Vector3(3f, 0f, 0f)) as global::Player;
            other.m_nview.GetZDO().Set("TW_race", (int)RaceId.Gnome);
            other.m_nview.GetZDO().Set("TW_class", (int)ClassId.Bard);
            other.m_nview.GetZDO().Set("TW_level", 5);
            // Before TW_ok is set, the race reads as None while class and level come through; race
            // is only trusted once the confirmed flag is there.
            Assert.Equal((RaceId.None, ClassId.Bard, 5), (CharacterApi.RulesRaceOf(other), CharacterApi.ClassOf(other), CharacterApi.LevelOf(other)));
            other.m_nview.GetZDO().Set("TW_ok", 1);
            Assert.Equal(RaceId.Gnome, CharacterApi.RulesRaceOf(other));
            UnityEngine.Object.DestroyImmediate(other.gameObject);
        }

        [Fact]
        public void InfoSummarisesTheCharacterInTheConsole()
        {
            Fresh("Dwarf", "Wizard");
            string info = TestGame.Text("tw_info");
            Assert.StartsWith("TenthWorld: Dwarf Wizard  level 1  xp 0  pending ASI 0", info);
            Assert.Contains("level cap 2 (bosses defeated 0", info);
            Assert.Contains("STR 11 (+0) [base 10 race 1 asi 0]", info);
            Assert.Contains("spell points: 6/6, spells up to 1st level", info);
            Assert.Contains("features: arcane_mastery", info);
        }

        [Fact]
        public void CreditsNameTheSrdLicence()
        {
            Host.Start();
            string credits = TestGame.Text("tw_credits");
            Assert.StartsWith("TenthWorld - credits & legal", credits);
            Assert.Contains("System Reference Document 5.1", credits);
            Assert.Contains("Creative Commons Attribution 4.0", credits);
        }

        [Fact]
        public void TheRecordIsSavedInTheCharacterAndLoadedOnSpawn()
        {
            Fresh("Gnome", "Druid");
            TestGame.Text("tw_addxp 120");
            // Adding XP saves at once: the record is stored as JSON in the player's custom data
            // under TW_Record.
            Assert.Contains("\"Xp\":120", TestGame.Player.m_customData["TW_Record"]);
            int logFrom = ManualLogSource.Lines.Count;
            TestGame.Do("relog");
            // The relog reloads the record from that custom data, shown by the load log line and
            // by Xp still being 120.
            Assert.Contains("[Core] character loaded: confirmed=True race=Gnome class=Druid level=1 xp=120", LogSince(logFrom));
            Assert.Equal(120, Rec.Xp);
        }

        [Fact]
        public void LeavingTheWorldUnloadsTheRecord()
        {
            Fresh("Gnome", "Druid");
            // Destroying the player unloads the record, so Local becomes null; spawning a new
            // local player loads it again.
            UnityEngine.Object.DestroyImmediate(TestGame.Player.gameObject);
            Assert.Null(CharacterApi.Local);
            GameHost.SpawnLocalPlayer();
            Assert.NotNull(CharacterApi.Local);
        }

        [Fact]
        public void KillingACreaturePaysXpByChallengeRating()
        {
            Fresh("Human", "Fighter");
            TestGame.Do("give SwordIron", "press 1");
            // With a sword equipped, killing a Neck pays 25 XP, the amount its challenge rating
            // gives.
            string shown = TestGame.Text("spawn Neck", "attack", "wait 1");
            Assert.Contains("[message] (corner) +25 XP (", shown);
            Assert.Equal(25, Rec.Xp);
        }

        [Fact]
        public void DiscoveringABiomePaysXpByItsIndex()
        {
            Fresh("Human", "Fighter");
            // Plains is removed from both the game's and the record's known lists, so discovering
            // it counts as new.
            TestGame.Player.m_knownBiome.Remove("Plains");
            Rec.DiscoveredBiomes.Remove("Plains");
            string shown = TestGame.Text("biome Plains");
            Assert.Contains("+" + 4 * CoreConfig.BiomeXpPerIndex.Value + " XP (discovered Plains)", shown);
            // Discovering a biome that is already known pays nothing, whether it was known from
            // the start (Meadows) or was just found (Plains).
            Assert.DoesNotContain("XP", TestGame.Text("biome Meadows", "biome Plains"));
        }

        [Fact]
        public void LevelsFollowTheBossesDefeated()
        {
            Fresh("Human", "Fighter");
            string shown = TestGame.Text("tw_addxp 5000");
            Assert.Contains("[message] Level 2!", shown);
            Assert.Contains("(banked at level cap 2)", shown);
            // At level cap 2 the XP stops at 899 and the rest of the 5000 is banked; after the cap
            // rises, the next 1000 lands on top of it, giving 899 + 1000 = 1899.
            Assert.Equal((2, 899), (Rec.Level, Rec.Xp));
            var levelUps = new List<(int, int)>();
            Action<int, int> onLevelUp = (a, b) => levelUps.Add((a, b));
            // The handler is subscribed only after the first level-up, so it sees only the 2 to 3
            // step; it is always removed in finally so it cannot fire in other tests.
            CharacterApi.OnLevelUp += onLevelUp;
            try
            {
                // A boss killed with no attacker still sets its key, and the cap rises from 2 to 4
                // even though no XP is paid.
                Hit(null, Spawn("Eikthyr", new Vector3(0f, 0f, 30f)), Skills.SkillType.None, 5000f);   // the first boss falls (to no one's credit)
                TestGame.Do("wait 0.1");
                Assert.Contains("Level 3!", TestGame.Text("tw_addxp 1000"));
                Assert.Equal((3, 1899), (Rec.Level, Rec.Xp));
                Assert.Equal((2, 3), levelUps.Single());
                Assert.Contains("level cap 4 (bosses defeated 1", TestGame.Text("tw_info"));
            }
            finally
            {
                CharacterApi.OnLevelUp -= onLevelUp;
                // The boss key is removed from the world and the player so later tests start again
                // at cap 2.
                ForgetBoss("defeated_eikthyr");
            }
        }

        [Fact]
        public void AddXpAddsUpToTheCap()
        {
            Fresh("Human", "Fighter");
            // Do returns the output as a list; element 0 is the first line the command printed.
            Assert.Equal("Level 1, xp 50, cap 2.", TestGame.Do("tw_addxp 50")[0]);
            Assert.Equal("usage: tw_addxp <amount>", TestGame.Text("tw_addxp lots"));
            TestGame.Text("tw_reset");
            Assert.Equal("Create your character first (or use tw_setrace / tw_setclass).", TestGame.Text("tw_addxp 50"));
        }

        [Fact]
        public void SetLevelIgnoresTheCapAndGrantsPicks()
        {
            Fresh("Human", "Wizard");
            string said = TestGame.Do("tw_setlevel 4")[0];
            // tw_setlevel ignores cap 2 and sets XP to the level's threshold (2700 for level 4);
            // the pending ASI and spell picks for the levels gained are granted at once.
            Assert.Equal("Level set to 4 (xp 2700, pending ASI 2, new spell picks 1 cantrip + 6 spell, banked 4c+9s). Level cap is 2.", said);
            Assert.Equal("usage: tw_setlevel <1-20>", TestGame.Text("tw_setlevel 21"));
        }

        [Fact]
        public void CrLooksUpChallengeRatingAndXp()
        {
            Host.Start();
            // A one-star creature is worth half as much again: 1800 × 1.5 = 2700.
            Assert.Equal("Troll: CR 5 = 1800 XP base; 1 star = 2700 XP.", TestGame.Text("tw_cr Troll"));
            // A prefab missing from the CR table gets a health-based estimate, and the line
            // reports whether that fallback is switched on.
            Assert.Matches(@"^Player: not in the CR table\. Health-based estimate: CR [\d.]+ = \d+ XP \(fallback (on|off)\)\.$", TestGame.Text("tw_cr Player"));
            Assert.Equal("Nobody: unknown prefab / no CR.", TestGame.Text("tw_cr Nobody"));
            Assert.StartsWith("usage: tw_cr", TestGame.Text("tw_cr"));
        }

        [Fact]
        public void AbilityScoresShapeHealthCarryDamageAndPrices()
        {
            // The max health checked below is 25 plus, for one level, (hit die 10 / 2 + 1 + CON
            // modifier 1) = 7 points times HpPerLevelScale.
            Fresh("Human", "Paladin");   // STR 15 (+2), CON 13 (+1), hit die 10
            global::Player p = TestGame.Player;
            // A short wait lets the stat changes reach health and carry weight before they are
            // read.
            TestGame.Do("wait 0.1");
            Assert.Equal(25f + 1 * (10 / 2 + 1 + 1) * CoreConfig.HpPerLevelScale.Value, p.GetMaxHealth(), 2);
            // Carry weight gets StrCarryPerMod for each point of STR modifier: 300 + 2 × that
            // setting.
            Assert.Equal(300f + 2 * CoreConfig.StrCarryPerMod.Value, p.GetMaxCarryWeight(), 2);
            Character troll = Spawn("Troll", new Vector3(0f, 0f, 40f));
            Hit(p, troll, Skills.SkillType.Swords, 10f);
            // The troll starts at 600 health; a 10 slash hit from a proficient STR +2 attacker
            // deals 10 × (1 + 2 × StrMeleeDamagePerMod).
            Assert.Equal(600f - 10f * (1 + 2 * CoreConfig.StrMeleeDamagePerMod.Value), troll.GetHealth(), 2);

            Fresh("Human", "Wizard");    // swords are off the Wizard's list
            troll = Spawn("Troll", new Vector3(0f, 0f, 40f));
            Hit(TestGame.Player, troll, Skills.SkillType.Swords, 10f);
            // Without proficiency the STR bonus is replaced by NonProfWeaponDamage as the
            // multiplier on the 10 damage.
            Assert.Equal(600f - 10f * CoreConfig.NonProfWeaponDamage.Value, troll.GetHealth(), 2);
            UnityEngine.Object.DestroyImmediate(troll.gameObject);

            TestGame.Text("tw_setlevel 4");
            CharacterApi.SpendAsiPoint(Stat.MAG);
            CharacterApi.SpendAsiPoint(Stat.MAG);   // MAG 17 (+3)
            // A bare Trader component with one item priced 100 is enough to test the price change.
            var trader = new GameObject("Haldor").AddComponent<Trader>();
            trader.m_items.Add(new Trader.TradeItem { m_price = 100 });
            // With MAG +3 the shown price is round(100 × (1 − 3 × TraderDiscountPerMag)), and
            // m_price on the stored item stays 100, so only the available-items list is
            // discounted.
            Assert.Equal(Mathf.RoundToInt(100 * (1 - 3 * CoreConfig.TraderDiscountPerMag.Value)), trader.GetAvailableItems()[0].m_price);
            Assert.Equal(100, trader.m_items[0].m_price);
            UnityEngine.Object.DestroyImmediate(trader.gameObject);
        }

        [Fact]
        public void ArmourProficiencyFollowsTheClass()
        {
            Fresh("Human", "Druid");
            Equip("ArmorLeatherChest");
            Assert.Equal(ArmorCategory.Light, CharacterApi.WornArmorCategory(TestGame.Player));
            Assert.True(CharacterApi.IsArmorProficient(TestGame.Player));
            // The spell multiplier is 1 while the worn armour is within the class's proficiency.
            Assert.Equal(1f, ArmorFit.SpellMultiplier(TestGame.Player), 3);
            Equip("HelmetBronze");
            Assert.Equal(ArmorCategory.Light, CharacterApi.WornArmorCategory(TestGame.Player));   // a helmet does not count
            Equip("ArmorBronzeLegs");
            // Bronze legs make the worn category Heavy, so the whole outfit counts as heavy.
            Assert.Equal(ArmorCategory.Heavy, CharacterApi.WornArmorCategory(TestGame.Player));
            Assert.False(CharacterApi.IsArmorProficient(TestGame.Player));
            // Out of proficiency the spell multiplier drops below 1, to the ratio given here.
            Assert.Equal(0.7f / 1.1f, ArmorFit.SpellMultiplier(TestGame.Player), 3);
        }

        [Fact]
        public void ArmorListsWhatIsWornAndTheProficiency()
        {
            Fresh("Human", "Druid");
            Equip("ArmorBronzeChest");
            Equip("ArmorMageLegs");
            string said = TestGame.Text("tw_armor");
            Assert.Contains("chest: ArmorBronzeChest = Heavy (metal)", said);
            Assert.Contains("legs:  ArmorMageLegs = Robes", said);
            Assert.Contains("worn category: Heavy", said);
            // The proficiency line lists the class's categories along with the Druid's no-metal
            // rule; bronze chest armour is metal, so the result is False.
            Assert.Contains("class Druid: armor proficiency Light, Medium, Shields + no metal -> proficient: False", said);
            // With "all" the command lists armour in general, not just what is worn, which is why
            // an unworn wooden shield appears.
            Assert.Contains("Shield  ShieldWood", TestGame.Text("tw_armor all"));
        }

        [Fact]
        public void WakingFromSleepTakesALongRest()
        {
            Fresh("Human", "Wizard");
            global::Player p = TestGame.Player;
            // A spell slot is spent and health lowered first, so the rest can be shown to restore
            // both.
            Assert.True(CharacterApi.TrySpendSlot(1, out _));
            p.SetHealth(5f);
            bool rested = false;
            Action onRest = () => rested = true;
            // The event subscription is removed in finally so a failing assertion cannot leave the
            // handler attached.
            CharacterApi.OnLongRest += onRest;
            try
            {
                string shown = TestGame.Text("sleep", "wait 1", "wake");
                Assert.Contains("Long rest: HP, spell points and abilities restored", shown);
                Assert.True(rested);
            }
            finally { CharacterApi.OnLongRest -= onRest; }
            Assert.Equal(p.GetMaxHealth(), p.GetHealth());
            Assert.Equal("spell points: 6/6, spells up to 1st level", TestGame.Text("tw_slots"));
            // The console long rest gives the same restore and reports the pool afterwards.
            Assert.Equal("Long rest taken. spell points: 6/6, spells up to 1st level", TestGame.Text("tw_longrest"));
        }

        [Fact]
        public void SittingByAFireWhileRestedTakesAShortRest()
        {
            Fresh("Human", "Warlock");
            // The fire is spawned after waking because the short rest needs both the rested state
            // and a fire nearby.
            TestGame.Text("sleep", "wake", "spawn fire_pit");   // a night in a bed leaves the player rested
            Assert.True(CharacterApi.TrySpendSlot(1, out _));
            string pointsBefore = TestGame.Text("tw_slots");
            string shown = TestGame.Text("sit", "wait 62");
            Assert.Contains("Resting by the fire... (60s)", shown);
            // Progress messages are shown every 15 s of the 60 s rest, so they appear at about 25,
            // 50 and 75 percent.
            Assert.Matches(@"Short rest 2\d%\n.*Short rest 5\d%\n.*Short rest 7\d%", shown);   // every 15 s
            Assert.Contains("[message] Short rest complete", shown);
            Assert.NotEqual(pointsBefore, TestGame.Text("tw_slots"));
            // A Warlock's pact pool is the one refilled by a short rest, which is why the point
            // total changed.
            Assert.EndsWith("(pact: refills on a short rest)", TestGame.Text("tw_slots"));
            Assert.StartsWith("Short rest taken.", TestGame.Text("tw_shortrest"));
            // The short rest began from sitting; the emote is stopped so the player is not left
            // sitting for the next test.
            TestGame.Player.StopEmote();
        }

        [Fact]
        public void SlotsShowsTheSpellPointPool()
        {
            Fresh("Human", "Fighter");
            // A class with no spellcasting shows "none"; after switching to Warlock it shows a
            // 2-point pact pool.
            Assert.Equal("spell points: none", TestGame.Text("tw_slots"));
            TestGame.Text("tw_setclass Warlock");
            Assert.Equal("spell points: 2/2, spells up to 1st level (pact: refills on a short rest)", TestGame.Text("tw_slots"));
        }

        [Fact]
        public void AtZeroHealthThePlayerGoesDownAndBleedsOut()
        {
            Fresh("Human", "Fighter");
            global::Player p = TestGame.Player;
            Character goblin = Spawn("Goblin", new Vector3(0f, 0f, 40f));
            // A 500 hit is far more than the player's health, and instead of dying the player goes
            // down for a 30 s bleed-out.
            string shown = TestGame.Capture(() => Hit(goblin, p, Skills.SkillType.Clubs, 500f));
            shown += TestGame.Text("wait 0.2");
            Assert.Contains("Downed: 30 s. An ally can hold interact to revive you.", shown);
            Assert.True(Downed.IsDowned(p));
            Assert.False(p.IsDead());
            // A downed player takes no input, and further hits leave health at 0 rather than
            // killing.
            Assert.False(p.TakeInput());
            Hit(goblin, p, Skills.SkillType.Clubs, 5f);
            Assert.Equal(0f, p.GetHealth());
            // The goblin is removed so nothing else hits the player during the bleed-out.
            UnityEngine.Object.DestroyImmediate(goblin.gameObject);
            // Waiting 30.5 s lets the 30 s bleed-out run out; the player then dies and is no
            // longer marked downed.
            TestGame.Text("wait 30.5");
            Assert.True(p.IsDead());
            Assert.False(Downed.IsDowned(p));
            TestGame.Text("wait 10");                   // the game respawns the player
            // After respawning, TestGame.Player is a different object from the dead one.
            Assert.NotSame(p, TestGame.Player);
            Assert.False(TestGame.Player.IsDead());
        }

        [Fact]
        public void AnAllyRevivesADownedPlayer()
        {
            Fresh("Human", "Cleric");
            global::Player p = TestGame.Player;
            global::Player ally = Spawn("Player", new Vector3(1.5f, 0f, 0f)) as global::Player;
            p.SetHealth(0f);
            TestGame.Text("wait 0.2");
            Assert.True(Downed.IsDowned(p));
            // The ally's client sends a hold pulse every 0.1 s while interact is held.
            string shown = "";
            // At most 80 pulses (8 s at the 0.1 s pace in the comment above) are sent, and the
            // loop stops as soon as the player is up.
            for (int i = 0; i < 80 && Downed.IsDowned(p); i++)
                shown += TestGame.Capture(() => p.m_nview.InvokeRPC("TWF_ReviveHold", ally.GetZDOID()));
            Assert.Contains("[message] Revived!", shown);
            Assert.False(Downed.IsDowned(p));
            // A held revive brings the player back at a quarter of max health, never below 1.
            Assert.Equal(Mathf.Max(1f, p.GetMaxHealth() * 0.25f), p.GetHealth(), 2);

            // A revive spell from the ally.
            p.SetHealth(0f);
            TestGame.Text("wait 0.2");
            Assert.True(Downed.IsDowned(p));
            // The revive-spell RPC lifts the downed state in one call, with no hold needed.
            p.m_nview.InvokeRPC("TWF_Revive", ally.GetZDOID());
            Assert.False(Downed.IsDowned(p));

            // Two allies holding interact at once both count toward the one hold.
            global::Player ally2 = Spawn("Player", new Vector3(-1.5f, 0f, 0f)) as global::Player;
            p.SetHealth(0f);
            TestGame.Text("wait 0.2");
            for (int i = 0; i < 80 && Downed.IsDowned(p); i++)
            {
                // The pulses alternate between the two allies, and the revive must still finish
                // within the same 80 pulses.
                global::Player helper = i % 2 == 0 ? ally : ally2;
                TestGame.Capture(() => p.m_nview.InvokeRPC("TWF_ReviveHold", helper.GetZDOID()));
            }
            Assert.False(Downed.IsDowned(p));
            UnityEngine.Object.DestroyImmediate(ally2.gameObject);

            // A downed ally (its client marks it on its ZDO) shows how to revive it.
            ally.m_nview.GetZDO().Set("TWF_downed", true);
            // 12.5 s left is shown as 13 s in the hover text, along with the hold-to-revive
            // prompt.
            ally.m_nview.GetZDO().Set("TWF_downed_left", 12.5f);
            Assert.EndsWith("— Downed (13 s)\n[<color=yellow>$KEY_Use</color>] Hold to revive", ally.GetHoverText());
            UnityEngine.Object.DestroyImmediate(ally.gameObject);
        }

        /// <summary>
        /// These statics outlive a single test: the pipeline keeps its handlers registered, so they
        /// are added only once, guarded by _pipelineHooked.
        /// </summary>
        private static readonly List<string> PipelineSeen = new List<string>();
        private static Character _pipelineTarget;
        private static bool _pipelineHooked;

        [Fact]
        public void DamageHooksRunInOrderAndCanChangeTheDamage()
        {
            Fresh("Human", "Wizard");
            if (!_pipelineHooked)
            {
                _pipelineHooked = true;
                // Every handler checks the current _pipelineTarget, so hits from other tests pass
                // through the registered hooks without being recorded.
                DamagePipeline.AddOutgoing(5, "test.out", (a, t, h) => { if (t == _pipelineTarget) PipelineSeen.Add("out " + a.GetPlayerName()); });
                DamagePipeline.AddIncoming(5, "test.in", (t, h) => { if (t == _pipelineTarget) PipelineSeen.Add("in"); });
                // This final handler throws on purpose; the pipeline logs it and goes on to the
                // next final handler instead of stopping the hit.
                DamagePipeline.AddFinal(5, "test.throws", (Character t, HitData h, ref float total) => { if (t == _pipelineTarget) throw new InvalidOperationException("test"); });
                DamagePipeline.AddFinal(6, "test.half", (Character t, HitData h, ref float total) => { if (t == _pipelineTarget) { PipelineSeen.Add("final " + total); total /= 2f; } });
                DamagePipeline.OnCharacterDied += (c, h) => { if (c == _pipelineTarget) PipelineSeen.Add("died"); };
            }
            // The seen list and the target are reset on each run, while the hooks stay registered
            // from the first run.
            PipelineSeen.Clear();
            _pipelineTarget = Spawn("Troll", new Vector3(0f, 0f, 40f));
            int logFrom = ManualLogSource.Lines.Count;
            Hit(TestGame.Player, _pipelineTarget, Skills.SkillType.None, 100f);
            Assert.Equal(new[] { "out " + TestGame.Player.GetPlayerName(), "in", "final 100" }, PipelineSeen);
            // The order-6 final handler halves the 100 damage, so the 600-health troll ends at 600
            // − 50 = 550.
            Assert.Equal(550f, _pipelineTarget.GetHealth(), 2);
            Assert.Contains("[Damage] final handler 'test.throws' threw (#1)", LogSince(logFrom));
            // A 2000 hit kills the troll, and after a short wait the died callback is the last
            // entry recorded.
            Hit(TestGame.Player, _pipelineTarget, Skills.SkillType.None, 2000f);
            TestGame.Do("wait 0.1");
            Assert.Equal("died", PipelineSeen.Last());
        }

        [Fact]
        public void StartingSkillsAreRaisedOnceAndNeverLowered()
        {
            Fresh("Human", "Fighter");
            Skills skills = TestGame.Player.GetSkills();
            // Swords starts above what the class seeds and Bows at 0, so the test can show that
            // one is left alone and the other raised.
            skills.GetSkill(Skills.SkillType.Swords).m_level = 50f;
            skills.GetSkill(Skills.SkillType.Bows).m_level = 0f;
            int logFrom = ManualLogSource.Lines.Count;
            // Switching to Ranger seeds starting skills for the new class: skills below the
            // class's start are raised, and higher ones are never lowered.
            TestGame.Text("tw_setclass Ranger");
            Assert.Contains("[Core] starting skills for Human Ranger: raised", LogSince(logFrom));
            Assert.Equal(50f, skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.True(skills.GetSkillLevel(Skills.SkillType.Bows) > 0f);
            Assert.True(Rec.SkillsSeeded);
        }

        [Fact]
        public void SelfTestPassesWhereTheJobsWork()
        {
            Fresh("Gnome", "Wizard");
            // The self-test output is split into lines; the last line is the pass/warn/fail
            // summary.
            List<string> lines = TestGame.Text("tw_selftest").Split('\n').ToList();
            Assert.Matches(@"^TenthWorld self-test: \d+ pass, \d+ warn, \d+ fail  \(full report in BepInEx/LogOutput.log, search \[SelfTest\]\)$", lines.Last());
            // Only the staff models of the art bundle, which is not in the repository, may fail.
            Assert.All(lines.Where(l => l.StartsWith("[FAIL]")), l => Assert.StartsWith("[FAIL] staff model ", l));
            foreach (string must in new[] { "[PASS] in a world (ZNet running)", "[PASS] patched: Player.UseHotbarItem", "[PASS] prefab TW_Mimic",
                "[PASS] 12 classes", "[PASS] 44 spells", "[PASS] starting skills applied", "[PASS] one active feature per key" })
                Assert.Contains(must, lines);
        }

        [Fact]
        public void FeatureUsesAndCountersAreKeptUntilTheirRest()
        {
            Fresh("Human", "Fighter");
            // second_wind has one use, so the second spend fails.
            Assert.True(CharacterApi.TrySpendFeature("second_wind", 1));
            Assert.False(CharacterApi.TrySpendFeature("second_wind", 1));
            CharacterApi.SetCounter("test_counter", 3);
            Assert.Equal(3, CharacterApi.GetCounter("test_counter"));
            bool shortRest = false;
            Action onShortRest = () => shortRest = true;
            CharacterApi.OnShortRest += onShortRest;
            // The handler is removed in finally; the short rest gives back second_wind's use but
            // leaves the counter alone.
            try { TestGame.Text("tw_shortrest"); }
            finally { CharacterApi.OnShortRest -= onShortRest; }
            Assert.True(shortRest);
            Assert.Equal(1, CharacterApi.FeatureUsesLeft("second_wind", 1));
            Assert.Equal(3, CharacterApi.GetCounter("test_counter"));
            TestGame.Text("tw_longrest");
            // A long rest clears the custom counter to 0.
            Assert.Equal(0, CharacterApi.GetCounter("test_counter"));
        }

        // ---------------------------------------------------------------- rules, branches, error paths

        [Fact]
        public void CommandsRefuseWrongInput()
        {
            Fresh("Human", "Fighter");
            // An unknown race gives a usage line that lists every valid race.
            Assert.StartsWith("usage: tw_setrace <Human|Elf|HalfElf|Dwarf|Halfling|Gnome|HalfOrc|Tiefling|Dragonborn|Goliath>", TestGame.Text("tw_setrace Orc"));
            Assert.StartsWith("usage: tw_setclass <Barbarian|Bard|", TestGame.Text("tw_setclass None"));
            // Levels outside 1 to 20 are refused, 0 as well as 21.
            Assert.Equal("usage: tw_setlevel <1-20>", TestGame.Text("tw_setlevel 0"));
            Assert.Equal("'Bogus' is not a valid fighting_style.", TestGame.Text("tw_choose fighting_style Bogus"));
            // With no value given, the usage line lists each key together with its allowed values.
            Assert.StartsWith("usage: tw_choose <key> <value>  keys: fighting_style=[Defense|GreatWeapon|Archery|Dueling]", TestGame.Text("tw_choose fighting_style"));
        }

        [Fact]
        public void CreationRefusesBadRacesClassesScoresAndChoices()
        {
            Fresh("Human", "Fighter");
            // After the reset the character is unconfirmed, so ConfirmCreation is allowed to run
            // its checks.
            TestGame.Text("tw_reset");
            var none = new Dictionary<string, string>();
            // Every call made through this helper must fail; the error text it gives back is what
            // the test compares.
            string Why(RaceId race, ClassId cls, int[] stats, Dictionary<string, string> choices)
            {
                Assert.False(CharacterApi.ConfirmCreation(race, cls, stats, choices, out string error));
                return error;
            }
            Assert.Equal("Pick a race.", Why(RaceId.None, ClassId.Fighter, new[] { 15, 13, 12, 8 }, none));
            Assert.Equal("Pick a class.", Why(RaceId.Human, ClassId.None, new[] { 15, 13, 12, 8 }, none));
            // 15 and 15 with 10 and 8 cost 20 points against a budget of 18, so the scores are
            // refused.
            Assert.Equal("Point buy over budget (20/18).", Why(RaceId.Human, ClassId.Cleric, new[] { 15, 15, 10, 8 }, none));
            // Each base score must lie in 8 to 15; a 16 is refused even though the total is within
            // budget.
            Assert.Equal("Base scores must be between 8 and 15.", Why(RaceId.Human, ClassId.Cleric, new[] { 16, 8, 8, 8 }, none));
            Assert.Equal("Base stats must be 4 numbers (STR, DEX, CON, MAG).", Why(RaceId.Human, ClassId.Cleric, new[] { 10, 10, 10 }, none));
            // A Fighter needs a fighting style, and an empty choice map fails on that.
            Assert.Equal("Missing choice: fighting style.", Why(RaceId.Human, ClassId.Fighter, new[] { 15, 13, 12, 8 }, none));
            Assert.Equal("'Sword' is not a valid fighting_style.", Why(RaceId.Human, ClassId.Fighter, new[] { 15, 13, 12, 8 },
                new Dictionary<string, string> { ["fighting_style"] = "Sword" }));
            Assert.False(Rec.Confirmed);
            TestGame.Text("tw_setrace Elf");
            // Once tw_setrace has set Elf, creating with a different race is refused; the matching
            // race with a valid style succeeds.
            Assert.Equal("Your race was chosen in the character creator.", Why(RaceId.Human, ClassId.Cleric, new[] { 15, 13, 12, 8 }, none));
            Assert.True(CharacterApi.ConfirmCreation(RaceId.Elf, ClassId.Fighter, new[] { 15, 13, 12, 8 },
                new Dictionary<string, string> { ["fighting_style"] = "Dueling" }, out string ok), ok);
        }

        [Fact]
        public void XpTableAndLevelCapFollowTheBosses()
        {
            Fresh("Human", "Fighter");
            ZoneSystem zs = ZoneSystem.instance;
            // The boss-key mode is saved so finally can restore it whatever the test ends with.
            string mode = CoreConfig.BossKeyMode.Value;
            try
            {
                Assert.Equal(2, CharacterApi.LevelCap());
                // In the default mode the player's own unique boss keys count, so one kill raises
                // the cap from 2 to 4.
                TestGame.Player.AddUniqueKey("defeated_eikthyr");       // a boss this character killed
                Assert.Equal(4, CharacterApi.LevelCap());
                // In World mode only the world's global keys count, and the player's key is
                // ignored, so the cap falls back to 2.
                CoreConfig.BossKeyMode.Value = "World";
                Assert.Equal(2, CharacterApi.LevelCap());
                foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon" }) zs.SetGlobalKey(key);
                Assert.Equal(6, CharacterApi.LevelCap());                 // 9 by the table, MaxLevel 6
            }
            finally
            {
                // The mode, the player key and the four global keys are all put back so no other
                // test sees a raised cap.
                CoreConfig.BossKeyMode.Value = mode;
                TestGame.Player.m_uniques.Remove("defeated_eikthyr");
                foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon" }) zs.m_globalKeys.Remove(key);
            }
        }

        [Fact]
        public void KillsWithoutAPlayerHitOrOnTheirSidePayNothing()
        {
            Fresh("Human", "Fighter");
            Character neck = Spawn("Neck", new Vector3(0f, 0f, 30f));
            // A hit with no attacker credits nobody, so the Neck's death pays nothing.
            Hit(null, neck, Skills.SkillType.None, 100f);                 // a trap: nobody's hit
            Character friend = Spawn("Skeleton_Friendly", new Vector3(0f, 0f, 30f));
            // A friendly skeleton is on the player's side, so killing it pays nothing either.
            Hit(TestGame.Player, friend, Skills.SkillType.Swords, 1000f);
            Character far = Spawn("Greyling", new Vector3(0f, 0f, 80f)); // beyond the 50 m share range
            Hit(TestGame.Player, far, Skills.SkillType.Swords, 1000f);
            // Half a second gives every death time to be handled before the check that no XP
            // message appeared.
            string shown = TestGame.Text("wait 0.5");
            Assert.True(neck.IsDead() && friend.IsDead() && far.IsDead());
            Assert.DoesNotContain("XP", shown);
            Assert.Equal(0, Rec.Xp);
        }

        [Fact]
        public void BossXpWaitsBrieflyForTheBossKeyToRaiseTheCap()
        {
            Fresh("Human", "Fighter");
            try
            {
                // The boss key is set as gd_king dies, and XP is held back briefly so the cap can
                // rise first.
                Hit(TestGame.Player, Spawn("gd_king", new Vector3(0f, 0f, 30f)), Skills.SkillType.Swords, 5000f);   // its key is set as it dies
                string shown = TestGame.Text("wait 1.1");
                Assert.Contains("+2300 XP (", shown);
                Assert.DoesNotContain("banked", shown);
                // Because the cap rose before the 2300 XP was applied, none of it was banked and
                // the character reached level 3.
                Assert.Equal((3, 2300), (Rec.Level, Rec.Xp));
            }
            finally { ForgetBoss("defeated_gdking"); }

            Character second = Spawn("Troll", new Vector3(0f, 0f, 30f));
            // Marking a plain troll as a boss gives a boss death whose key never comes.
            second.m_boss = true;
            Hit(TestGame.Player, second, Skills.SkillType.Swords, 5000f);
            // No XP shows within the first 6 s; it arrives between 6 and 9 s, banked at the
            // unchanged cap 2.
            Assert.DoesNotContain("XP", TestGame.Text("wait 6"));
            Assert.Contains("(banked at level cap 2)", TestGame.Text("wait 3"));   // no key came: after 8 s at the old cap
        }

        [Fact]
        public void StaminaAndSkillGainFollowDexterityArmourAndClass()
        {
            Fresh("Elf", "Wizard");   // DEX 14 (+2)
            global::Player p = TestGame.Player;
            // Each point of DEX modifier lowers stamina cost by DexStaminaPerMod, so +2 gives −2
            // times that setting.
            float dex = -2 * CoreConfig.DexStaminaPerMod.Value;
            Assert.Equal(dex, p.GetEquipmentDodgeStaminaModifier(), 3);
            Equip("ArmorLeatherChest");   // light armour, which the Wizard is not trained in
            // Armour the class is not trained in adds StaminaPenalty on top of the DEX reduction
            // to attack stamina.
            Assert.Equal(dex + ArmorFit.StaminaPenalty.Value, p.GetEquipmentAttackStaminaModifier(), 3);
            float Gain(Skills.SkillType type)
            {
                // Each call resets the skill to level 50 with an empty accumulator, so the
                // accumulator after one raise shows only that raise's multiplier.
                Skills.Skill skill = p.GetSkills().GetSkill(type);
                skill.m_level = 50f;
                skill.m_accumulator = 0f;
                p.RaiseSkill(type, 1f);
                return skill.m_accumulator;
            }
            // A core class skill gains 1.5 × the raise, an off-list weapon gains
            // NonProfWeaponSkillGain ×, and Run, neither one, gains the plain 1.
            Assert.Equal(1.5f, Gain(Skills.SkillType.ElementalMagic), 3);                          // a Wizard's core skill
            Assert.Equal(CoreConfig.NonProfWeaponSkillGain.Value, Gain(Skills.SkillType.Swords), 3); // off the Wizard's weapon list
            Assert.Equal(1f, Gain(Skills.SkillType.Run), 3);
        }

        [Fact]
        public void AnUnreadableRecordIsKeptAndNothingIsSavedUntilResetConfirm()
        {
            Fresh("Human", "Fighter");
            // The stored record is replaced with unparsable text and any old .bak removed, so the
            // backup seen later can only come from this load.
            TestGame.Player.m_customData["TW_Record"] = "{not json";
            TestGame.Player.m_customData.Remove("TW_Record.bak");
            string shown = TestGame.Text("relog", "wait 1.1");
            Assert.Contains("[message] TenthWorld: Your saved TenthWorld character could not be read (", shown);
            // The message must also appear at the start of a console line; the "\n" prefixes make
            // a match at the very start of shown count too.
            Assert.Contains("\nTenthWorld: Your saved TenthWorld character could not be read (", "\n" + shown);   // and in the console
            Assert.Contains("Nothing will be saved until you run 'tw_reset confirm'", shown);
            Dictionary<string, string> data = TestGame.Player.m_customData;
            // The unreadable text is copied to TW_Record.bak when the load fails.
            Assert.Equal("{not json", data["TW_Record.bak"]);
            Assert.StartsWith("Your saved TenthWorld character could not be read", TestGame.Text("tw_info"));
            // While the record is unreadable, commands that would change the character are refused
            // with the same message.
            Assert.StartsWith("Your saved TenthWorld character could not be read", TestGame.Text("tw_setrace Elf"));
            bool created = true;
            shown = TestGame.Capture(() => created = CharacterApi.ConfirmCreation(RaceId.Elf, ClassId.Cleric, new[] { 15, 13, 12, 8 }, new Dictionary<string, string>(), out _));
            Assert.False(created);
            Assert.Contains("[message] TenthWorld: your character is NOT being saved (see the log). Console: tw_reset confirm", shown);
            // Creation fails and TW_Record still holds the bad text, so nothing was saved over it.
            Assert.Equal("{not json", data["TW_Record"]);
            // A plain reset only explains what to do; only "confirm" discards the record.
            Assert.EndsWith("Type 'tw_reset confirm' to discard it and start a new character.", TestGame.Text("tw_reset"));
            Assert.StartsWith("Unreadable character discarded (a copy is kept in the character file as 'TW_Record.bak').", TestGame.Text("tw_reset confirm"));
            // After the confirmed reset a new record is saved in place of the bad one, and
            // commands work again.
            Assert.NotEqual("{not json", data["TW_Record"]);
            Assert.Equal("Race set to Elf.", TestGame.Text("tw_setrace Elf"));

            // A second bad record pushes the first one down to .bak2; the same one again adds nothing.
            data["TW_Record"] = "[1,2";
            // Both relogs load the same bad text; m_customData is read again from TestGame.Player
            // after each one instead of reusing the earlier dictionary.
            TestGame.Do("relog");
            data = TestGame.Player.m_customData;
            TestGame.Do("relog");
            data = TestGame.Player.m_customData;
            // The new bad record takes .bak and pushes the old one to .bak2; loading the same text
            // a second time makes no .bak3.
            Assert.Equal(("[1,2", "{not json"), (data["TW_Record.bak"], data["TW_Record.bak2"]));
            Assert.False(data.ContainsKey("TW_Record.bak3"));
            // The confirmed reset leaves a readable record for the tests that follow.
            TestGame.Text("tw_reset confirm");
        }

        [Fact]
        public void ARecordFromANewerVersionIsReadOnly()
        {
            Fresh("Human", "Fighter");
            // Version 2 is above the version this build reads; the unknown Future field is there
            // too.
            string newer = "{\"Version\":2,\"Confirmed\":true,\"Race\":4,\"Class\":5,\"Level\":3,\"Xp\":900,\"SkillsSeeded\":true,\"Future\":1}";
            TestGame.Player.m_customData["TW_Record"] = newer;
            string shown = TestGame.Text("relog", "wait 1.1");
            Assert.Contains("written by a newer version of the mod (record version 2, this build reads 1)", shown);
            // A newer record is still loaded: Race 4 and Class 5 come back as Dwarf and Fighter at
            // level 3.
            Assert.Equal((RaceId.Dwarf, ClassId.Fighter, 3), (Rec.Race, Rec.Class, Rec.Level));
            TestGame.Text("tw_addxp 10");
            // Adding XP does not write the record back, so the stored text is exactly what was put
            // in.
            Assert.Equal(newer, TestGame.Player.m_customData["TW_Record"]);
            TestGame.Text("tw_reset confirm");
        }

        [Fact]
        public void AnOldRecordIsMigratedAndItsSkillsSeededOnLoad()
        {
            Fresh("Human", "Fighter");
            // Skills are emptied so the seeding on load has something to raise.
            TestGame.Player.GetSkills().m_skillData.Clear();
            // This record has no Version and no SkillsSeeded field; loading it migrates the record
            // and seeds skills for the stored class and race.
            TestGame.Player.m_customData["TW_Record"] = "{\"Confirmed\":true,\"Race\":4,\"Class\":5,\"Level\":2,\"Xp\":300}";
            string shown = TestGame.Text("relog", "wait 0.1");
            Assert.Matches(@"Your Fighter training and Dwarf heritage raised \d+ skills\.", shown);
            Assert.True(Rec.SkillsSeeded);
            // After seeding, the record is saved again with SkillsSeeded set, so it will not be
            // done a second time.
            Assert.Contains("\"SkillsSeeded\":true", TestGame.Player.m_customData["TW_Record"]);
        }

        [Fact]
        public void AShortRestIsOncePerDayAndBreaksWhenTheFireGoesOut()
        {
            Fresh("Human", "Wizard");
            TestGame.Text("sleep", "wake");
            // The fire is placed 2 m from the player, close enough for sitting to start a short
            // rest.
            GameObject fire = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), new Vector3(2f, 0f, 0f), Quaternion.identity);
            Assert.True(CharacterApi.TrySpendSlot(1, out _));
            string shown = TestGame.Text("sit", "wait 20");
            Assert.Contains("Resting by the fire", shown);
            // Destroying the fire partway through the 60 s breaks the rest within the next couple
            // of seconds.
            UnityEngine.Object.Destroy(fire);
            Assert.Contains("Short rest interrupted", TestGame.Text("wait 2"));

            // A new fire restarts the rest from the start, this time running the full 60 s.
            fire = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), new Vector3(2f, 0f, 0f), Quaternion.identity);
            shown = TestGame.Text("wait 62");
            // When a Wizard's short rest completes it also grants Arcane Recovery.
            Assert.Contains("[message] (corner) Arcane Recovery: +1 spell points", shown);
            Assert.Contains("Short rest complete", shown);
            // After one completed short rest, tw_info reports that no short rest is available for
            // the rest of the day.
            Assert.Contains("available: False", TestGame.Text("tw_info"));
            Assert.DoesNotContain("Resting by the fire", TestGame.Text("wait 5"));   // not again today
            UnityEngine.Object.Destroy(fire);
            TestGame.Player.StopEmote();
        }

        [Fact]
        public void ADownedPlayerCannotRestUseItemsOrTheGuardianPower()
        {
            Fresh("Human", "Wizard");
            global::Player p = TestGame.Player;
            // One slot is spent before going down, so the pool stands at 4/6.
            Assert.True(CharacterApi.TrySpendSlot(1, out _));
            p.SetHealth(0f);
            TestGame.Text("wait 0.2");
            Assert.True(Downed.IsDowned(p));
            // While downed, a long rest does nothing, which is why the pool stays at 4/6.
            TestGame.Text("tw_longrest");
            Assert.Equal("spell points: 4/6, spells up to 1st level", TestGame.Text("tw_slots"));
            Assert.False(p.StartGuardianPower());
            ItemDrop.ItemData berries = p.GetInventory().AddItem("Blueberries", 1, 1, 0, 0L, "");
            // Using an item while downed is refused, so the berries are still in the inventory.
            p.UseItem(null, berries, false);
            Assert.Equal(1, p.GetInventory().CountItems(berries.m_shared.m_name));
            // The setting is put back in finally so other tests keep the downed state switched on.
            Downed.Enabled.Value = false;
            try { TestGame.Text("wait 0.2"); }
            finally { Downed.Enabled.Value = true; }
            Assert.True(p.IsDead());   // switching downed off ends the bleed-out at once
            // Waiting lets the game respawn the player before the next test starts.
            TestGame.Text("wait 10");
        }
    }
}
