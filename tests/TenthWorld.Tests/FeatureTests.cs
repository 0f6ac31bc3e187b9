/*
 * Integration tests that drive the running game through console commands and key presses, then
 * check the class and race features by their effects on health, status effects, skill
 * accumulators, spell points and on-screen messages. Each test starts from Fresh, which clears
 * other creatures and networked objects, makes a new character and waits one runner pulse so the
 * hidden passive effect is on. Spawn then places creatures relative to the player, and Hit builds
 * a hit that the attacker's status effects modify before the target takes it. Taken and Passive
 * turn these into numbers to compare: damage from full health, and a value with and without the
 * passive effect. The constructor and Dispose share the spawn system and a snapshot of known
 * biomes, so that each test leaves the world as it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;
using TenthWorld.Example;
using TenthWorld.Features;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace TenthWorld.Tests
{
    /// <summary>The class and race features: the abilities on their keys, the passive rules, the damage
    /// handlers, companion and familiar, Faith training, darkvision and the feature runner.</summary>
    public class FeatureTests : IDisposable
    {
        /// <summary>
        /// The world's spawn system: switched off in the constructor and back on in Dispose, so no
        /// stray creature lands in a measurement.
        /// </summary>
        private readonly SpawnSystem _spawner;
        /// <summary>
        /// Biomes the player knew before the test started; Dispose prunes the live set back to
        /// these.
        /// </summary>
        private readonly HashSet<string> _knownBiomes;

        /// <summary>The world's own spawns stay off while a feature test runs, so no stray creature joins in; the
        /// biomes it visits are forgotten afterwards, so later characters get no discovery XP for them.</summary>
        public FeatureTests()
        {
            // Runs before the lookups below, which read the scene and the local player.
            Host.Start();
            _spawner = Object.FindFirstObjectByType<SpawnSystem>();
            _spawner.enabled = false;
            // The HashSet constructor copies the elements, so biomes found later in the test do
            // not reach this snapshot.
            _knownBiomes = new HashSet<string>(TestGame.Player.m_knownBiome);
        }

        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after it, so this undoes the
        /// constructor once per test.
        /// </summary>
        public void Dispose()
        {
            _spawner.enabled = true;
            // Moving back first and pruning afterwards means a biome recorded by this move is
            // pruned as well.
            TestGame.Do("biome Meadows");
            // IntersectWith only removes elements: biomes first found during the test are
            // forgotten, and nothing is added back.
            TestGame.Player.m_knownBiome.IntersectWith(_knownBiomes);
        }

        // ---- setup ----

        /// <summary>A new local player in the meadows, nothing else about, and a new character at that level.</summary>
        private static Player Fresh(string race, string cls, int level = 1)
        {
            // The relog comes first so the cleanup below runs against the new local player, which
            // is the one character it spares.
            TestGame.Do("biome Meadows", "relog");
            // ToList takes a snapshot first, because destroying objects while enumerating the live
            // collection could change it partway through the loop. The null checks skip Unity
            // objects that are already destroyed.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && c != TestGame.Player).ToList())
                Object.DestroyImmediate(c.gameObject);
            // Clears what earlier tests left behind that is not a creature, such as plants,
            // bushes, fermenters and fire pits. Creatures are already gone, so the Character
            // filter keeps the first loop's work from being repeated.
            foreach (ZNetView v in ZNetScene.instance.m_instances.Values.Where(v => v != null && v.GetComponent<Character>() == null).ToList())
                Object.DestroyImmediate(v.gameObject);
            TestGame.NewCharacter(race, cls);
            // A level-1 character needs no command; higher levels are set after the character
            // exists.
            if (level > 1) TestGame.Do("tw_setlevel " + level);
            Player player = TestGame.Player;
            // Starting at full health gives Taken and the "You are at full health." refusals a
            // known state.
            player.SetHealth(player.GetMaxHealth());
            TestGame.Do("wait 1.1");    // the runner's pulse: the passive effect is on
            return player;
        }

        /// <summary>One of that prefab in front of the player; a still one has its AI off.</summary>
        private static Character Spawn(string prefab, float distance, float right = 0f, bool still = true)
        {
            Player player = TestGame.Player;
            // A negative distance puts the creature behind the player, which the breath weapon
            // test uses. For example, distance 4 and right -1.5 gives a point 4 m ahead and 1.5 m
            // to the left.
            Vector3 at = player.transform.position + player.transform.forward * distance + player.transform.right * right;
            // LookRotation of the reversed forward vector turns the creature to face the player.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.LookRotation(-player.transform.forward));
            MonsterAI ai = go.GetComponent<MonsterAI>();
            // Prefabs without a MonsterAI, such as a spawned Player, are left as they are; a still
            // creature neither moves nor attacks between measurements.
            if (still && ai != null) ai.enabled = false;
            // Null for prefabs with no Character, such as saplings, bushes and ore rocks; callers
            // ignore the result for those.
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Single throws when no feature or more than one feature for the local character sits on
        /// that key, so a wrong binding fails the test at once.
        /// </summary>
        private static IActiveFeature Active(FeatureKey key) => FeatureRegistry.ActiveFor(CharacterApi.Local).Single(f => f.Key == key);

        /// <summary>
        /// The returned bool is dropped. An empty result on its own cannot tell a silent refusal
        /// from a success, so callers use this only where the feature is already known to refuse.
        /// </summary>
        private static string Refusal(FeatureKey key)
        {
            Active(key).TryActivate(TestGame.Player, out string fail);
            return fail;
        }

        /// <summary>
        /// Status effects are looked up by the stable hash of their name, the same hash the other
        /// calls here use for effect names.
        /// </summary>
        private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>A hit as the game builds one: the attacker's effects modify it, then the target takes it.</summary>
        private static HitData Hit(Character attacker, Character target, Skills.SkillType skill, float slash, float fire = 0f)
        {
            // The hit is placed on the target's own position, and only slash and optionally fire
            // are set, so any other damage type in the result comes from the feature handlers.
            var hit = new HitData { m_skill = skill, m_point = target.transform.position };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            if (attacker != null)
            {
                // The attacker's effects change the hit before the attacker is recorded, the same
                // order the comment above gives for the game. A null attacker makes an unowned hit
                // that nothing modifies.
                attacker.GetSEMan().ModifyAttack(skill, ref hit);
                hit.SetAttacker(attacker);
            }
            // HitData is a class, so the returned object is the one the target received, and
            // callers read its final damage and stagger from it.
            target.Damage(hit);
            return hit;
        }

        private static float Taken(Character target, Func<HitData> hit)
        {
            // Full health first, so a hit is never cut short by low health and two measurements
            // start alike. For example, a maximum of 1000 followed by 980 after the hit gives 20.
            // The hit must not kill the target, or the drop is capped.
            target.SetHealth(target.GetMaxHealth());
            float before = target.GetHealth();
            hit();
            return before - target.GetHealth();
        }

        /// <summary>A value with the hidden passive effect on, and with it taken off (the runner puts it back).</summary>
        private static (float with, float without) Passive(Func<float> value)
        {
            // The value is read with the effect on, then again right after removing it. The
            // runner's pulse restores the effect within the 1.1 s wait, and the assert makes sure
            // later steps see it again. For example, a carry weight of 450 with the effect and 300
            // without gives the 150 the Goliath check expects.
            Player p = TestGame.Player;
            float with = value();
            p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Passive, true);
            float without = value();
            TestGame.Do("wait 1.1");
            Assert.True(Has(p, "SE_TWF_Passive"));
            return (with, without);
        }

        private static ItemDrop.ItemData Equip(string prefab)
        {
            Player p = TestGame.Player;
            // Adds one of the prefab to the inventory and uses it, which equips wearables and
            // weapons.
            ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "");
            p.UseItem(null, item, true);
            return item;
        }

        /// <summary>
        /// Folds level and progress into one rising number, so even a small raise shows. For
        /// example, level 12 with 3.5 accumulated gives 12003.5. This assumes the accumulator stays
        /// under 1000 within a level.
        /// </summary>
        private static double Accumulated(Skills.SkillType skill)
        {
            Skills.Skill s = TestGame.Player.GetSkills().GetSkill(skill);
            return s.m_level * 1000.0 + s.m_accumulator;
        }

        // ---- the abilities on their keys ----

        [Fact]
        public void FeatureTilesShowKeyUsesAndCooldownAndRefusalsSayWhy()
        {
            // Half-Orc Barbarian: Z is Rage and V is Reckless Attack, as the later tests show.
            Player p = Fresh("HalfOrc", "Barbarian");
            Assert.Contains("[message] Rage!", TestGame.Text("press Z"));
            List<string> screen = UiHost.Dump();
            // The dump lists the screen's text lines; the key labels and the uses count each
            // appear as a line of their own.
            Assert.Contains(screen, l => l.Trim() == "Z");
            // One of the two rage uses a level-1 Barbarian has (see the "2/2" check further down)
            // is now spent.
            Assert.Contains(screen, l => l.Trim() == "1/2");
            Assert.Contains(screen, l => l.Trim() == "V");
            Assert.True(Active(FeatureKey.Feature1).IsOn);
            // Just after activation, the cooldown has started but has not run out.
            Assert.InRange(Active(FeatureKey.Feature1).CooldownLeft, 0.01f, 0.8f);
            Assert.Equal("", Refusal(FeatureKey.Feature1));                 // still on its cooldown: silent
            // Held from before the reset, so the same feature object is asked once the character
            // is gone.
            IActiveFeature rage = Active(FeatureKey.Feature1);
            TestGame.Do("tw_reset confirm");
            Assert.False(rage.TryActivate(p, out string fail));
            Assert.Equal("Finish creating your character first.", fail);
            TestGame.NewCharacter("HalfOrc", "Barbarian");
            // Zero health puts the player in the downed state, which must be reported ahead of any
            // other refusal.
            p.SetHealth(0f);
            TestGame.Do("wait 0.2");
            Assert.True(Downed.IsDowned(p));
            Assert.Contains("You are downed.", TestGame.Text("press Z"));
            // Replaces the downed player, so nothing that follows starts from the downed state.
            TestGame.Do("relog");
        }

        [Fact]
        public void RageRaisesMeleeHalvesPhysicalDamageAndRunsOutOfUses()
        {
            Player p = Fresh("Human", "Barbarian");
            Character troll = Spawn("Troll", 3f);
            // Baselines without rage, both dealt and taken, against the same troll.
            float plain = Taken(troll, () => Hit(p, troll, Skills.SkillType.Axes, 20f));
            float hurt = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f));
            Assert.Contains("[message] Rage!", TestGame.Text("press Z"));
            // The rage effect runs for 30 s, which the waits below are sized against.
            Assert.Equal(30f, p.GetSEMan().GetStatusEffect(FeatureStatus.H_Rage).m_ttl);
            // The melee bonus is checked as a ratio with some slack: a plain 20 becomes between 22
            // and 25.
            Assert.InRange(Taken(troll, () => Hit(p, troll, Skills.SkillType.Axes, 20f)) / plain, 1.099f, 1.251f);
            Assert.Equal(hurt * 0.5f, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f)), 2);
            // One second in, the first rage is still running.
            Assert.Contains("You are already raging.", TestGame.Text("wait 1", "press Z"));
            // After 30 s the first rage is over and the second use starts.
            Assert.Contains("[message] Rage!", TestGame.Text("wait 30", "press Z"));
            // Both level-1 uses are spent, so the third press is refused until a rest.
            Assert.Contains("You have no rage left until you rest.", TestGame.Text("wait 31", "press Z"));
        }

        [Fact]
        public void RecklessAttackTogglesHarderHitsBothWays()
        {
            Player p = Fresh("Human", "Barbarian");
            Character troll = Spawn("Troll", 3f);
            float dealt = Taken(troll, () => Hit(p, troll, Skills.SkillType.Axes, 20f));
            float taken = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f));
            Assert.Contains("Reckless Attack: you hit harder and take more damage.", TestGame.Text("press V"));
            // Reckless raises damage both ways by the same factor. For example, 16 dealt becomes
            // 20, and 8 taken becomes 10.
            Assert.Equal(dealt * 1.25f, Taken(troll, () => Hit(p, troll, Skills.SkillType.Axes, 20f)), 2);
            Assert.Equal(taken * 1.25f, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f)), 2);
            // The short wait lets the toggle be pressed again.
            Assert.Contains("Reckless Attack off.", TestGame.Text("wait 0.6", "press V"));
            Assert.False(Has(p, "SE_TWF_Reckless"));
        }

        [Fact]
        public void BardicSongMocksEnemiesOrSpeedsAlliesAndRunsOut()
        {
            Player p = Fresh("Human", "Bard");
            Character enemy = Spawn("Greydwarf", 5f);
            // A spawned Player prefab stands in as an ally; it is offset 1 m to the side so it
            // does not sit in the line to the enemy.
            Player ally = (Player)Spawn("Player", 3f, 1f);
            Assert.Contains("[message] Song of Mockery", TestGame.Text("press Z", "wait 0.2"));
            // Mockery lands on the enemy and leaves the ally alone.
            Assert.True(Has(enemy, "SE_TWF_Mockery"));
            Assert.False(Has(ally, "SE_TWF_Swiftness"));
            Assert.Contains("You are already singing.", TestGame.Text("wait 1", "press Z"));
            float allySpeed = ally.GetMoveSpeed();
            // V switches the song. The 1.1 s wait covers a runner pulse, so Swiftness reaches the
            // ally and its speed rises.
            Assert.Contains("Song: Swiftness", TestGame.Text("press V", "wait 1.1"));
            Assert.True(Has(ally, "SE_TWF_Swiftness"));
            Assert.True(ally.GetMoveSpeed() > allySpeed);
            Assert.Contains("Song: Mockery", TestGame.Text("wait 0.5", "press V"));
            // The number of songs is the MAG modifier, but at least 1. The first song is already
            // spent, so the loop uses the rest with 31 s between presses, letting each song end.
            // For example, a modifier of 3 gives two more songs, and the final press is refused.
            // With a modifier of 1 or less, the loop does not run.
            int uses = Math.Max(1, CharacterApi.Mod(CharacterApi.Local, Stat.MAG));
            string shown = "";
            for (int i = 1; i < uses; i++) shown += TestGame.Text("wait 31", "press Z");
            // The messages are joined, so the refusal passes wherever it appears.
            Assert.Contains("You are out of songs until you rest.", shown + TestGame.Text("wait 31", "press Z"));
        }

        [Fact]
        public void TurnUndeadFrightensOrDestroysTheUndeadNearby()
        {
            // Level-2 Cleric: Z is Turn Undead.
            Player p = Fresh("Human", "Cleric", 2);
            Assert.Contains("No undead within 10 m.", TestGame.Text("press Z"));
            // A Greydwarf does not count as undead, so the feature still finds nothing.
            Spawn("Greydwarf", 3f);
            Assert.Contains("No undead within 10 m.", TestGame.Text("wait 1", "press Z"));
            // Three skeletons in a row across the front; each one resists or is turned on its own.
            Character[] skeletons = { Spawn("Skeleton", 4f), Spawn("Skeleton", 4f, 1.5f), Spawn("Skeleton", 4f, -1.5f) };
            string toast = TestGame.Do("press Z").Single(l => l.StartsWith("[message] Turn Undead"));
            // The resisted part of the message is optional, so "2 turned" and "1 turned, 2
            // resisted" both match. The turned count must equal the skeletons now Frightened.
            var m = System.Text.RegularExpressions.Regex.Match(toast, @"Turn Undead: (\d) turned(, (\d) resisted)?$");
            Assert.True(m.Success, toast);
            Assert.Equal(int.Parse(m.Groups[1].Value), skeletons.Count(s => Has(s, "SE_TW_Frightened")));
            Assert.Contains("Turn Undead is used up until you take a short rest.", TestGame.Text("wait 1", "press Z"));

            // Destroy Undead (level 5) deals radiant damage to weak undead instead.
            TestGame.Do("tw_setlevel 5", "tw_shortrest");
            // Clears the fright from the first round, so the second round starts from calm
            // skeletons.
            foreach (Character s in skeletons) s.GetSEMan().RemoveAllStatusEffects(true);
            toast = TestGame.Do("press Z").Single(l => l.StartsWith("[message] Turn Undead"));
            // Either some skeletons are destroyed, meaning they took radiant damage, or all three
            // resist. Only the first case has a count to check against the skeletons that were
            // hurt.
            m = System.Text.RegularExpressions.Regex.Match(toast, @"Turn Undead: 0 turned, (\d) destroyed$|Turn Undead: 0 turned, 3 resisted$");
            Assert.True(m.Success, toast);
            if (m.Groups[1].Success) Assert.Equal(int.Parse(m.Groups[1].Value), skeletons.Count(s => s.GetHealth() < s.GetMaxHealth()));
        }

        [Fact]
        public void WildGrowthGrowsPlantsAndRefillsPickedBushesForTwoPoints()
        {
            Player p = Fresh("Human", "Druid");
            Assert.Contains("Nothing nearby to grow.", TestGame.Text("press Z"));
            // A sapling to grow, and a bush that the interact below picks.
            Spawn("sapling_turnip", 2f);
            Spawn("RaspberryBush", 3f);
            TestGame.Do("interact RaspberryBush");
            Pickable bush = Object.FindFirstObjectByType<Pickable>();
            Assert.True(bush.GetPicked());
            int points = SpellPoints.Current(p);
            // One sapling grown and one picked bush refilled, for a cost of two spell points.
            Assert.Contains("[message] Wild Growth: 1 plants grown, 1 bushes ripe", TestGame.Text("press Z"));
            Assert.Equal(points - 2, SpellPoints.Current(p));
            Assert.False(bush.GetPicked());
            // The sapling's Plant is gone, replaced by the grown turnip pickable.
            Assert.Null(Object.FindFirstObjectByType<Plant>());
            Assert.Contains(ZNetScene.instance.m_instances.Values, v => v != null && Utils.GetPrefabName(v.gameObject) == "Pickable_Turnip");
            // With everything grown, the next press after the 1.1 s wait finds nothing.
            Assert.Contains("Nothing nearby to grow.", TestGame.Text("wait 1.1", "press Z"));
            Spawn("sapling_turnip", 2f);
            // Emptying the pool makes the cost check the reason for the refusal.
            SpellPoints.TrySpend(p, SpellPoints.Current(p));
            Assert.Contains("Wild Growth needs 2 spell points.", TestGame.Text("press Z"));
        }

        [Fact]
        public void SecondWindHealsAndActionSurgeMakesAttacksFreeAndHarder()
        {
            // Level-2 Fighter: Z is Second Wind and V is Action Surge.
            Player p = Fresh("Human", "Fighter", 2);
            Assert.Contains("You are at full health.", TestGame.Text("press Z"));
            p.SetHealth(5f);
            Assert.Contains("[message] Second Wind", TestGame.Text("press Z"));
            Assert.True(p.GetHealth() > 5f);
            // Hurt again, so the refusal below comes from the spent use and not from full health.
            p.SetHealth(5f);
            Assert.Contains("Second Wind is used up until you take a short rest.", TestGame.Text("wait 1", "press Z"));

            Character troll = Spawn("Troll", 3f);
            // A bare Attack with a stamina cost of 10, used only to read the cost the player pays.
            var attack = new Attack { m_attackStamina = 10f };
            float plain = 0f, surged = 0f;
            // The crit chance is set to 0 so a random critical cannot distort the comparison.
            TestGame.WithSetting(FeatureCfg.ImprovedCritChance, 0f, () => plain = Taken(troll, () => Hit(p, troll, Skills.SkillType.Swords, 20f)));
            Assert.True(p.GetAttackStamina(attack) > 0f);
            Assert.Contains("[message] Action Surge!", TestGame.Text("press V"));
            Assert.Equal(0f, p.GetAttackStamina(attack));
            TestGame.WithSetting(FeatureCfg.ImprovedCritChance, 0f, () => surged = Taken(troll, () => Hit(p, troll, Skills.SkillType.Swords, 20f)));
            // Action Surge multiplies melee damage by 1.3. For example, 20 becomes 26.
            Assert.Equal(plain * 1.3f, surged, 2);
            // While the surge runs, another press is refused without a message.
            Assert.Equal("", Refusal(FeatureKey.Feature2));                  // while it runs
            // Past the surge's length, the use is gone and attacks cost stamina again.
            Assert.Contains("Action Surge is used up until you take a short rest.", TestGame.Text("wait 7", "press V"));
            Assert.True(p.GetAttackStamina(attack) > 0f);
        }

        [Fact]
        public void LayOnHandsHealsAnAllyOrCuresPoisonFromItsPool()
        {
            // Level-2 Paladin: Z is Lay on Hands and V is Divine Smite.
            Player p = Fresh("Human", "Paladin", 2);
            Assert.Contains("You are at full health.", TestGame.Text("press Z"));
            // The leech keeps its AI, so it attacks and poisons the player during the wait; it is
            // then removed so it does no more.
            Character leech = Spawn("Leech", 2f, still: false);
            TestGame.Do("wait 1.1");
            Object.DestroyImmediate(leech.gameObject);
            // The poison shows as a networked flag on the player.
            Assert.True(p.m_nview.GetZDO().GetBool("TWF_poisoned"));
            p.SetHealth(p.GetMaxHealth());
            // Even at full health, a poisoned player is cured: the cure costs 1 from the pool,
            // leaving 39.
            Assert.Contains("Lay on Hands: +1 (39 left)", TestGame.Text("press Z"));
            Assert.False(Has(p, "Poison"));
            Assert.False(p.m_nview.GetZDO().GetBool("TWF_poisoned"));
            TestGame.Do("wait 1.1");
            // Health stays at maximum through a full pulse, so the poison has stopped ticking.
            Assert.Equal(p.GetMaxHealth(), p.GetHealth());     // the cure ended the poison's damage

            Player ally = (Player)Spawn("Player", 2f);
            ally.SetHealth(5f);
            string shown = TestGame.Text("wait 1", "press Z");
            var m = System.Text.RegularExpressions.Regex.Match(shown, @"Lay on Hands: \+(\d+) \((\d+) left\)");
            Assert.True(m.Success, shown);
            // The ally gains exactly the healed amount, and the pool drops by the same amount. For
            // example, +12 means the ally is at 17 with 27 left.
            Assert.Equal(5f + int.Parse(m.Groups[1].Value), ally.GetHealth(), 0);
            Assert.Equal(39 - int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            // Marking all 40 points spent empties the pool without healing it down.
            CharacterApi.SetCounter("lay_on_hands_spent", 40);
            Assert.Contains("Your Lay on Hands pool is empty until a long rest.", TestGame.Text("wait 1", "press Z"));
        }

        [Fact]
        public void DivineSmiteSpendsPointsForRadiantMeleeHitsThatStaggerMore()
        {
            Player p = Fresh("Human", "Paladin", 2);
            Character skeleton = Spawn("Skeleton", 2f);
            HitData plain = Hit(p, skeleton, Skills.SkillType.Swords, 10f);
            int points = SpellPoints.Current(p);
            // Smite costs two spell points and runs for a duration given in seconds.
            Assert.Matches(@"Divine Smite: radiant melee hits for \d+ s\.", TestGame.Text("press V"));
            Assert.Equal(points - 2, SpellPoints.Current(p));
            HitData smitten = Hit(p, skeleton, Skills.SkillType.Swords, 10f);
            // The radiant part is compared as spirit plus the generic damage field, against the
            // same hit taken without smite.
            Assert.True(smitten.m_damage.m_spirit + smitten.m_damage.m_damage > plain.m_damage.m_spirit + plain.m_damage.m_damage);
            // Smite doubles the stagger the target takes.
            Assert.Equal(plain.m_staggerMultiplier * 2f, smitten.m_staggerMultiplier);
            Assert.Contains("Divine Smite is already active.", TestGame.Text("wait 1", "press V"));
            // The 16 s wait outlasts the longest smite, which is 15 s by the limits checked
            // further down.
            TestGame.Do("wait 16");
            SpellPoints.TrySpend(p, SpellPoints.Current(p));
            Assert.Contains("Divine Smite needs 2 spell points.", TestGame.Text("press V"));
        }

        [Fact]
        public void AnimalCompanionTamesTheCreatureAimedAtAndItsDeathBarsANewBond()
        {
            // Level-5 Ranger: Z is Animal Companion, aimed through the crosshair.
            Player p = Fresh("Human", "Ranger", 5);
            Assert.Contains("No tameable creature under your crosshair within 10 m.", TestGame.Text("press Z"));
            // Left with its AI on, since the bond sets its follow target through the MonsterAI.
            Character boar = Spawn("Boar", 2.5f, still: false);
            Assert.Contains("[message] $enemy_boar is your companion", TestGame.Text("press Z"));
            Assert.True(boar.IsTamed());
            // At level 5, the companion has 1.5 times the boar's base health of 10.
            Assert.Equal(10f * 1.5f, boar.GetMaxHealth(), 2);
            Assert.Equal(p.GetPlayerName(), boar.m_nview.GetZDO().GetString("TWF_cmp"));
            Assert.Equal(p.gameObject, boar.GetComponent<MonsterAI>().GetFollowTarget());

            // A long rest feeds it.
            boar.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, 1L);
            TestGame.Do("tw_longrest");
            Assert.True(boar.m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding) > 1L);

            // Bonding another lets the first go, back to its own health; bonding it again does not compound.
            boar.GetComponent<MonsterAI>().enabled = false;             // so it does not go for the other boar
            // The second boar stands just beside the aim point, and the first is moved 4 m aside
            // so that only the new one is under the crosshair.
            Character other = Spawn("Boar", 2.5f, 0.3f);
            boar.transform.position += Vector3.right * 4f;
            Assert.Contains("is your companion", TestGame.Text("wait 1.1", "press Z"));
            Assert.True(other.IsTamed());
            Assert.False(boar.IsTamed());
            // The released boar is back to its base health.
            Assert.Equal(10f, boar.GetMaxHealth(), 2);
            Object.DestroyImmediate(other.gameObject);
            boar.transform.position -= Vector3.right * 4f;
            // At level 10 the factor is 2, applied to the base 10, giving 20 and not 15 times 2.
            Assert.Contains("is your companion", TestGame.Text("tw_setlevel 10", "wait 1.1", "press Z"));
            Assert.Equal(10f * 2f, boar.GetMaxHealth(), 2);

            boar.SetHealth(0f);
            // The companion's death is reported at once and blocks a new bond.
            Assert.Contains("[message] Your companion has fallen. You cannot bond another until you take a long rest.", TestGame.Text("wait 0.2"));
            Spawn("Boar", 2.5f);
            Assert.Contains("Your companion fell. You cannot bond another until you take a long rest.", TestGame.Text("wait 1", "press Z"));
            // A long rest clears the block.
            Assert.Contains("is your companion", TestGame.Text("tw_longrest", "press Z"));
            // Another peer that saw the companion die tells its owner by name.
            Assert.DoesNotContain("fallen", TestGame.Capture(() => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TWF_CompLost", "Someone else")));
            Assert.Contains("[message] Your companion has fallen.", TestGame.Capture(() => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TWF_CompLost", p.GetPlayerName())));
            // The companion status now reads lost.
            Assert.Equal("lost", Companion.StatusText());
        }

        [Fact]
        public void MetamagicCyclesModesAndPaysForQuickenedAndTwinnedSpells()
        {
            // Level-3 Sorcerer with 3 sorcery points; Z cycles the metamagic mode.
            Player p = Fresh("Human", "Sorcerer", 3);
            Assert.Contains("Metamagic: Quickened (2 SP)", TestGame.Text("press Z"));
            Assert.Contains("Metamagic: Twinned (spell level SP)", TestGame.Text("wait 0.5", "press Z"));
            // Three presses bring the cycle back to Off, with no points spent.
            Assert.Contains("Metamagic: Off", TestGame.Text("wait 0.5", "press Z"));
            Assert.Equal("3/3 SP", Active(FeatureKey.Feature1).UsesText);

            TestGame.Do("tw_learn fire_bolt");
            Equip("TW_StaffWood");
            Character first = Spawn("Troll", 6f);
            Character second = Spawn("Troll", 6f, 3f);
            // One press sets Quickened, since the mode was Off.
            TestGame.Do("wait 0.5", "press Z");
            string shown = TestGame.Text("tw_cast fire_bolt");
            Assert.Contains("Casting Fire Bolt.", shown);
            // Quickened takes 2 of the 3 points, leaving 1.
            Assert.Contains("Quickened Spell (2 SP, 1 left)", shown);      // no wind-up: paid in the same frame
            // One more press moves on to Twinned.
            TestGame.Do("wait 2", "press Z");
            shown = TestGame.Text("tw_cast fire_bolt", "wait 2");
            // Twinned costs the spell's level, shown here as 1 SP, which uses the last point, and
            // both trolls are hurt.
            Assert.Contains("Twinned Spell (1 SP, 0 left)", shown);
            Assert.True(first.GetHealth() < first.GetMaxHealth() && second.GetHealth() < second.GetMaxHealth());
            // With no points left, the twinned cast is refused.
            Assert.Contains("Twinned Spell: not enough sorcery points.", TestGame.Text("tw_cast fire_bolt", "wait 2"));
            Object.DestroyImmediate(second.gameObject);
            shown = TestGame.Text("tw_longrest", "tw_cast fire_bolt", "wait 2");
            // A long rest refills the points. With only one troll there is no second target, so
            // the full 3 remain.
            Assert.Contains("Twinned Spell: no second target, no sorcery points spent.", shown);
            Assert.Equal(3, Metamagic.PointsLeft());
        }

        [Fact] // Blessed Healer
        public void ClericHealingSpellsHealHalfAgainAsMuch()
        {
            Fresh("Human", "Cleric");
            SpellDef cure = SpellBridge.Spell("cure_wounds");
            // The 1.5 multiplier applies only to a Cleric's healing spells; a Bard casting the
            // same spell gets 1.
            Assert.Equal(1.5f, TenthWorld.Spells.SpellEngine.HealMultiplier(cure));
            Fresh("Human", "Bard");
            Assert.Equal(1f, TenthWorld.Spells.SpellEngine.HealMultiplier(cure));
        }

        [Fact]
        public void PactFamiliarCallsAFollowingHoundWithFireBites()
        {
            // Level-3 Warlock: Z calls the Pact Familiar.
            Player p = Fresh("Human", "Warlock", 3);
            Assert.Contains("[message] A pact hound answers your call", TestGame.Text("press Z"));
            // Exactly one hound must exist, so calling it does not spawn extras.
            Character hound = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "TW_PactHound");
            Assert.Equal(p.GetPlayerName(), hound.m_nview.GetZDO().GetString("TWF_fam"));
            Assert.True(hound.GetMaxHealth() >= 10f && hound.GetHealth() == hound.GetMaxHealth());
            Assert.Equal(p.gameObject, hound.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.True(Active(FeatureKey.Feature1).IsOn);
            // The hound's fire damage is stored on its networked object.
            float fire = hound.m_nview.GetZDO().GetFloat("TWF_fam_fire");
            Assert.True(fire > 0f);
            Character troll = Spawn("Troll", 4f);
            // The hit itself carries no fire, so all the fire in the result comes from the hound's
            // stored value.
            Assert.Equal(fire, Hit(hound, troll, Skills.SkillType.Knives, 10f).m_damage.m_fire, 3);
            Assert.Contains("Pact Familiar is used up until you take a short rest.", TestGame.Text("wait 1", "press Z"));
        }

        [Fact]
        public void ArcaneRecoveryTileOnlyExplains()
        {
            Fresh("Human", "Wizard");
            // The Wizard's tile only explains the feature, since the recovery happens on its own.
            Assert.Contains("Arcane Recovery is automatic: finish a short rest to regain spell points (once a day).", TestGame.Text("press Z"));
        }

        [Fact]
        public void BreathWeaponBurnsEnemiesInTheConeOncePerShortRest()
        {
            // Dragonborn: G is the racial Breath Weapon.
            Player p = Fresh("Dragonborn", "Fighter");
            // Spawned 3 m behind the player, outside the cone.
            Character behind = Spawn("Greydwarf", -3f);
            Assert.Contains("No enemy in the breath cone.", TestGame.Text("press G"));
            Character front = Spawn("Greydwarf", 3f);
            Assert.Contains("[message] Breath Weapon (1 target)", TestGame.Text("press G"));
            Assert.True(front.GetHealth() < front.GetMaxHealth());
            // The creature behind stays untouched after the breath.
            Assert.Equal(behind.GetMaxHealth(), behind.GetHealth());
            Assert.Contains("Breath Weapon is used up until you take a short rest.", TestGame.Text("wait 1", "press G"));
        }

        [Fact]
        public void StonesEnduranceSoftensOneBigHitPerShortRest()
        {
            // Goliath: the racial tile only reports how many Stone's Endurance uses are ready.
            Player p = Fresh("Goliath", "Fighter");
            Assert.Contains("Stone's Endurance works by itself when a big hit lands (1/1 ready).", TestGame.Text("press G"));
            Character troll = Spawn("Troll", 3f);
            // Half of the player's maximum health counts as a big hit here.
            float big = p.GetMaxHealth() * 0.5f;
            float first = 0f;
            // The first big hit is softened and shows a floating amount; the second, with the use
            // spent, does more damage.
            string shown = TestGame.Capture(() => first = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, big)));
            Assert.Matches(@"\(floating\) Stone's Endurance -\d+", shown);
            Assert.True(Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, big)) > first);
            Assert.Contains("(0/1 ready)", Refusal(FeatureKey.Racial));
        }
        // ---- passive rules ----

        [Fact]
        public void PassiveTraitsShapeResistancesArmourCarrySkillsSpeedStaminaAndNoise()
        {
            Fresh("Human", "Fighter");
            // A Human as the baseline: the first poison tick from a Blob shows 9.
            Assert.Contains("[message] (floating) 9", TestGame.Do("spawn Blob", "wait 1.1"));     // a Blob's 90 poison over 10 s
            Player p = Fresh("Dwarf", "Fighter");
            Assert.Equal(HitData.DamageModifier.Resistant, p.GetDamageModifiers().m_poison);
            var pick = new HitData();
            pick.m_damage.m_pierce = 10f;
            p.GetSEMan().ModifyAttack(Skills.SkillType.Pickaxes, ref pick);
            // The Dwarf's pickaxe hits deal 1.25 times their pierce: 10 becomes 12.5.
            Assert.Equal(12.5f, pick.m_damage.m_pierce, 3);
            // A skill raise is measured as the change in the folded level and accumulator, with
            // and without the passive effect.
            var raise = Passive(() => { double a = Accumulated(Skills.SkillType.Pickaxes); p.RaiseSkill(Skills.SkillType.Pickaxes, 0.1f); return (float)(Accumulated(Skills.SkillType.Pickaxes) - a); });
            Assert.Equal(raise.without * 1.25f, raise.with, 3);
            // The same Blob's first tick on the Dwarf shows 4.5.
            Assert.Contains("[message] (floating) 4.5", TestGame.Do("spawn Blob", "wait 1.1"));   // the Dwarf takes half

            p = Fresh("Goliath", "Fighter");
            var carry = Passive(p.GetMaxCarryWeight);
            Assert.Equal(150f, carry.with - carry.without, 3);
            Assert.Equal(HitData.DamageModifier.Resistant, p.GetDamageModifiers().m_frost);

            p = Fresh("Human", "Monk", 2);
            var armour = Passive(p.GetBodyArmor);
            int dexMag = CharacterApi.Mod(CharacterApi.Local, Stat.DEX) + CharacterApi.Mod(CharacterApi.Local, Stat.MAG);
            // Unarmored armour adds 2 for each point of the DEX and MAG modifiers combined. For
            // example, modifiers of 2 and 1 give +6.
            Assert.Equal(2f * dexMag, armour.with - armour.without, 3);
            var speed = Passive(p.GetMoveSpeed);
            Assert.Equal(speed.without * 1.1f, speed.with, 3);
            var human = Passive(() => { double a = Accumulated(Skills.SkillType.Jump); p.RaiseSkill(Skills.SkillType.Jump, 0.1f); return (float)(Accumulated(Skills.SkillType.Jump) - a); });
            // The Human Monk is also measured on Jump, because the race bonus applies to any
            // skill.
            Assert.Equal(human.without * 1.1f, human.with, 4);         // Versatile: +10 % on every skill

            p = Fresh("Human", "Rogue", 2);
            var noise = Passive(p.GetNoiseRange);
            Assert.Equal(noise.without * 0.75f, noise.with, 3);
            var dodge = Passive(() => { float use = 10f; p.GetSEMan().ModifyDodgeStaminaUsage(10f, ref use); return use; });
            // The Rogue's dodge and sneak stamina costs are halved while the passive effect is on:
            // 10 becomes 5, and without it stays 10.
            Assert.Equal((5f, 10f), dodge);
            var sneak = Passive(() => { float use = 10f; p.GetSEMan().ModifySneakStaminaUsage(10f, ref use); return use; });
            Assert.Equal((5f, 10f), sneak);

            p = Fresh("Human", "Ranger");
            TestGame.Do("wait 0.5");
            var favoured = Passive(p.GetMoveSpeed);
            // In the meadows, the Ranger is in favoured terrain: 10 % faster and 25 % more stamina
            // regeneration.
            Assert.Equal(favoured.without * 1.1f, favoured.with, 3);
            var regen = Passive(() => { float m = 1f; p.GetSEMan().ModifyStaminaRegen(ref m); return m; });
            Assert.Equal((1.25f, 1f), regen);
            TestGame.Do("biome Swamp", "wait 0.5");
            // In a swamp, the speed bonus is gone.
            Assert.Equal(favoured.without, p.GetMoveSpeed(), 3);
            TestGame.Do("biome Meadows");
        }

        [Fact]
        public void DamageHandlersApplyTheClassAndRaceCombatRules()
        {
            // Martial Arts: unarmed hits add blunt damage.
            Player p = Fresh("Human", "Monk");
            Character troll = Spawn("Troll", 2f);
            // An unarmed hit with no damage of its own gains blunt damage; a sword hit gains none.
            Assert.True(Hit(p, troll, Skills.SkillType.Unarmed, 0f).m_damage.m_blunt > 0f);
            Assert.Equal(0f, Hit(p, troll, Skills.SkillType.Swords, 5f).m_damage.m_blunt);

            // Sneak Attack: once per cooldown, on a target that has not noticed the rogue.
            p = Fresh("Human", "Rogue", 5);
            troll = Spawn("Troll", 2f);
            float sneak = 0f, plain = 0f, halved = 0f;
            // The first knife hit on an unaware troll triggers Sneak Attack; the second, still on
            // cooldown, does not.
            Assert.Contains("(floating) Sneak Attack!", TestGame.Capture(() => sneak = Taken(troll, () => Hit(p, troll, Skills.SkillType.Knives, 10f))));
            Assert.DoesNotContain("Sneak Attack!", TestGame.Capture(() => plain = Taken(troll, () => Hit(p, troll, Skills.SkillType.Knives, 10f))));
            Assert.True(sneak > plain);
            // Uncanny Dodge halves one hit every 8 s.
            Assert.Contains("(floating) Uncanny Dodge!", TestGame.Capture(() => halved = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 8f))));
            // The next clubbing, inside the 8 s window, is taken in full, twice the halved one.
            Assert.Equal(halved * 2f, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 8f)), 2);

            // Criticals: the Fighter's chance, doubled damage.
            p = Fresh("Human", "Fighter");
            troll = Spawn("Troll", 2f);
            // A baseline with crits off, then with crits certain, must show exactly double damage.
            TestGame.WithSetting(FeatureCfg.ImprovedCritChance, 0f, () => plain = Taken(troll, () => Hit(p, troll, Skills.SkillType.Swords, 10f)));
            TestGame.WithSetting(FeatureCfg.ImprovedCritChance, 1f, () =>
                Assert.Contains("(floating) Critical!", TestGame.Capture(() => Assert.Equal(plain * 2f, Taken(troll, () => Hit(p, troll, Skills.SkillType.Swords, 10f)), 2))));

            // Defense style: less damage taken in armour.
            Equip("ArmorBronzeChest");
            TestGame.Do("wait 0.3");
            // With Defense, the blow is first cut by 10 %, then armour is subtracted. For example,
            // armour 8 against 20 gives 18 - 8 = 10. After switching to GreatWeapon, the same blow
            // gives 12.
            float armour = p.GetBodyArmor();                             // under half the blow: it comes off whole
            Assert.Equal(20f * 0.9f - armour, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 20f)), 2);
            TestGame.Do("tw_choose fighting_style GreatWeapon", "wait 0.3");
            Assert.Equal(20f - armour, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 20f)), 2);

            // Barbarian: Unarmored Defense, and Danger Sense against distant attackers.
            p = Fresh("Human", "Barbarian", 2);
            troll = Spawn("Troll", 2f);
            Character far = Spawn("Troll", 8f);
            float near = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f));
            // The troll at 8 m counts as distant, so its hit does 80 % of the near troll's.
            Assert.Equal(near * 0.8f, Taken(p, () => Hit(far, p, Skills.SkillType.Clubs, 10f)), 2);
            // Switching off Unarmored Defense shows it cut damage to 85 %: dividing the near
            // damage by 0.85 gives the unprotected amount.
            TestGame.WithSetting(AbilityRules.BarbarianUnarmored, false, () => Assert.Equal(near / 0.85f, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f)), 2));

            // Gnome Cunning: elemental damage from creatures.
            p = Fresh("Human", "Fighter");
            troll = Spawn("Troll", 2f);
            // A Human Fighter gives the fire baseline; a Gnome takes 75 % of it from the same
            // creature.
            float fire = Taken(p, () => Hit(troll, p, Skills.SkillType.None, 0f, fire: 10f));
            p = Fresh("Gnome", "Fighter");
            troll = Spawn("Troll", 2f);
            Assert.Equal(fire * 0.75f, Taken(p, () => Hit(troll, p, Skills.SkillType.None, 0f, fire: 10f)), 2);

            // Lucky: a hit that misses altogether.
            p = Fresh("Halfling", "Fighter");
            troll = Spawn("Troll", 2f);
            // With Lucky certain, the hit does nothing at all.
            TestGame.WithSetting(FeatureCfg.LuckyChance, 1f, () =>
                Assert.Contains("(floating) Lucky!", TestGame.Capture(() => Assert.Equal(0f, Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 10f))))));

            // Relentless Endurance: the first deadly hit leaves 1 HP.
            p = Fresh("HalfOrc", "Fighter");
            troll = Spawn("Troll", 2f);
            // The first deadly blow leaves 1 HP; the second puts the Half-Orc down.
            Assert.Contains("[message] Relentless Endurance!", TestGame.Capture(() => Hit(troll, p, Skills.SkillType.Clubs, 500f)));
            Assert.Equal(1f, p.GetHealth(), 3);
            Hit(troll, p, Skills.SkillType.Clubs, 500f);
            TestGame.Do("wait 0.2");
            Assert.True(Downed.IsDowned(p));
        }

        [Fact]
        public void FeyAncestryAndBraveBlockTheirConditions()
        {
            int asleep = "SE_TW_Asleep".GetStableHashCode(), frightened = "SE_TW_Frightened".GetStableHashCode();
            Player p = Fresh("Elf", "Wizard");
            // AddStatusEffect returns null when the race blocks the effect: the Elf refuses Asleep
            // but takes Frightened.
            Assert.Contains("(floating) Fey Ancestry!", TestGame.Capture(() => Assert.Null(p.GetSEMan().AddStatusEffect(asleep, true, 0, 10f))));
            Assert.NotNull(p.GetSEMan().AddStatusEffect(frightened, true, 0, 10f));
            p = Fresh("Halfling", "Wizard");
            // The Halfling is the other way round: it refuses Frightened and takes Asleep.
            Assert.Contains("(floating) Brave!", TestGame.Capture(() => Assert.Null(p.GetSEMan().AddStatusEffect(frightened, true, 0, 10f))));
            Assert.NotNull(p.GetSEMan().AddStatusEffect(asleep, true, 0, 10f));
        }

        [Fact]
        public void RacePatchesForArmourSlowdownMaxHpRestAndWeather()
        {
            Player p = Fresh("Dwarf", "Fighter");
            Equip("ArmorBronzeChest");
            // The Dwarf wears the bronze chest without losing speed, yet still freezes in the
            // DeepNorth.
            Assert.Equal(0f, p.GetEquipmentMovementModifier());
            TestGame.Do("biome DeepNorth", "wait 0.2");
            Assert.True(Has(p, "Freezing"));

            p = Fresh("Human", "Fighter");
            Equip("ArmorBronzeChest");
            // A Human in the same chest is slowed by 5 %.
            Assert.Equal(-0.05f, p.GetEquipmentMovementModifier(), 3);

            p = Fresh("Goliath", "Fighter");
            TestGame.Do("biome DeepNorth", "wait 0.2");
            // The Goliath feels the cold there but does not freeze.
            Assert.True(Has(p, "Cold"));
            Assert.False(Has(p, "Freezing"));
            TestGame.Do("biome Meadows");

            p = Fresh("Human", "Sorcerer", 5);
            p.GetTotalFoodValue(out float hp, out _, out _);
            // Draconic resilience adds HP to the food total; with its per-level value set to 0 the
            // total drops by 5 at level 5, so the value in play is 1 per level.
            TestGame.WithSetting(FeatureCfg.DraconicHpPerLevel, 0f, () => { p.GetTotalFoodValue(out float plain, out _, out _); Assert.Equal(5f, hp - plain, 3); });

            // Trance: the elf's short rest by the fire takes half the time.
            p = Fresh("Elf", "Wizard");
            // Sleeping and waking first.
            TestGame.Do("sleep", "wake");
            // A fire pit 2 m to the side gives the rest its fire.
            Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
            // The Elf's short rest finishes within 32 s of sitting; StopEmote then stands the
            // player back up.
            string shown = TestGame.Text("sit", "wait 32");
            p.StopEmote();
            Assert.Contains("[message] Short rest complete", shown);
        }

        [Fact]
        public void AuraOfProtectionShieldsThePaladinAndAlliesNearby()
        {
            Player p = Fresh("Human", "Paladin", 6);
            Player ally = (Player)Spawn("Player", 3f);
            Player away = (Player)Spawn("Player", 20f);
            Character troll = Spawn("Troll", 2f);
            // The aura's percent is 3 times the MAG modifier. For example, a modifier of 3 gives 9
            // %.
            int percent = Mathf.RoundToInt(3f * CharacterApi.Mod(CharacterApi.Local, Stat.MAG));
            Assert.True(percent > 0);
            TestGame.Do("wait 1.1");
            // The ally at 3 m gets the aura with the Paladin's percent; the one at 20 m gets none.
            Assert.Equal(percent, FeatureStatus.Get<SE_TWF_Aura>(ally, FeatureStatus.H_Aura).Param);
            Assert.False(Has(away, "SE_TWF_Aura"));
            float shielded = Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 20f));
            p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Aura, true);
            // Removing the aura shows how much it cut. For example, 9 % means 18.2 shielded
            // becomes 20 unshielded.
            Assert.Equal(shielded / (1f - percent / 100f), Taken(p, () => Hit(troll, p, Skills.SkillType.Clubs, 20f)), 2);
            // A level-5 Paladin has no aura, so once the last 2.5 s pulse runs out nothing renews
            // it.
            Fresh("Human", "Paladin", 5);
            TestGame.Do("wait 2.6");                                      // what is left of the last pulse runs out
            Assert.False(Has(TestGame.Player, "SE_TWF_Aura"));
        }

        [Fact]
        public void DivineSenseReportsUndeadAndFiendsNearby()
        {
            Fresh("Human", "Paladin");
            Spawn("Greydwarf", 5f);
            // A Greydwarf alone is not reported.
            Assert.DoesNotContain("Divine Sense", TestGame.Text("wait 1.1"));
            Spawn("Skeleton", 12f);
            Spawn("Surtling", 7.5f);
            // The skeleton and the surtling make two, reported in the corner.
            Assert.Contains("[message] (corner) Divine Sense: 2 undead or fiends within 8 m", TestGame.Text("wait 1.1"));
            // No repeat report over the next five seconds.
            Assert.DoesNotContain("Divine Sense", TestGame.Text("wait 5"));
        }

        [Fact]
        public void SongOfRestHealsAlliesAndLengthensTheirRest()
        {
            Player p = Fresh("Human", "Bard", 2);
            Player ally = (Player)Spawn("Player", 5f);
            // The ally already has Rested, so the song must lengthen it rather than start it.
            ally.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            float rested = ally.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl;
            // Sets the Bard's BloodMagic skill to 100 before the rest.
            p.GetSkills().GetSkill(Skills.SkillType.BloodMagic).m_level = 100f;
            p.SetHealth(5f);
            ally.SetHealth(5f);
            // The count of 2 includes the Bard alongside the ally, and both gain health.
            Assert.Contains("[message] (corner) Song of Rest: 2 allies healed", TestGame.Text("tw_shortrest"));
            Assert.True(ally.GetHealth() > 5f && p.GetHealth() > 5f);
            // Rested is extended by exactly 120 s.
            Assert.Equal(rested + 120f, ally.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl, 2);
            // A level-1 Bard has no Song of Rest.
            Fresh("Human", "Bard");
            TestGame.Player.SetHealth(5f);
            Assert.DoesNotContain("Song of Rest", TestGame.Text("tw_shortrest"));
        }

        [Fact]
        public void DwarvesSeeOreGlowNearby()
        {
            Fresh("Dwarf", "Fighter");
            Spawn("rock4_copper", 10f);
            Spawn("rock4_copper", 40f);
            TestGame.Do("wait 1.1");
            // Counts only active glow objects, since FindObjectsOfTypeAll also returns inactive
            // and pooled ones.
            GameObject[] glows = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "TWF_OreGlow" && g.activeInHierarchy).ToArray();
            // Only the ore at 10 m glows; the one at 40 m is out of reach.
            Assert.Single(glows);
            // The glow sits at the ore's position, 10 m ahead along z.
            Assert.Equal(10f, glows[0].transform.position.z - TestGame.Player.transform.position.z, 1);
            Assert.NotNull(glows[0].GetComponent<Light>());
            Fresh("Human", "Fighter");
            Spawn("rock4_copper", 10f);
            TestGame.Do("wait 1.1");
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "TWF_OreGlow" && g.activeInHierarchy);
            // Buried ore shows only when it is silver and Bonemass is down.
            Assert.True(OreGlow.CanReveal(false, false, false));
            Assert.False(OreGlow.CanReveal(true, false, true));
            Assert.False(OreGlow.CanReveal(true, true, false));
            Assert.True(OreGlow.CanReveal(true, true, true));
        }

        // ---- Faith training ----

        [Fact]
        public void FaithGrowsFromHealingAlliesPowersRadiantKillsAndHealingMeads()
        {
            // Lay on Hands on an injured ally is the first source of Faith.
            Player p = Fresh("Human", "Paladin", 2);
            Skills.SkillType faith = TenthWorld.Core.Faith.Skill;
            Player ally = (Player)Spawn("Player", 2f);
            ally.SetHealth(5f);
            double before = Accumulated(faith);
            TestGame.Do("press Z");
            Assert.True(ally.GetHealth() > 5f);
            Assert.True(Accumulated(faith) > before);
            before = Accumulated(faith);
            p.Heal(5f, true);                                   // healing yourself teaches nothing
            Assert.Equal(before, Accumulated(faith));

            // A guardian power: Faith, a longer power and a shorter cooldown.
            p.GetSkills().GetSkill(faith).m_level = 50f;
            before = Accumulated(faith);
            TestGame.Do("power");
            Assert.True(Accumulated(faith) > before);
            // At Faith 50, a guardian power lasts 1.25 times as long and its cooldown is 0.875
            // times the base. The range allows for time passing since the power started.
            Assert.Equal(300f * 1.25f, p.GetSEMan().GetStatusEffect("GP_Eikthyr".GetStableHashCode()).m_ttl, 2);
            Assert.InRange(p.m_guardianPowerCooldown, 1200f * 0.875f - 1f, 1200f * 0.875f);

            // A radiant kill of an undead (Divine Smite on a skeleton).
            Character skeleton = Spawn("Skeleton", 2f);
            TestGame.Do("press V");
            before = Accumulated(faith);
            // Keeps hitting the smitten skeleton, with short waits, until it dies, stopping after
            // 20 hits so a failure cannot loop forever.
            for (int i = 0; i < 20 && !skeleton.IsDead(); i++) { Hit(p, skeleton, Skills.SkillType.Swords, 10f); TestGame.Do("wait 0.1"); }
            Assert.True(skeleton.IsDead());
            Assert.True(Accumulated(faith) > before);

            // Tapping a barrel of healing mead.
            TestGame.Do("give MeadBaseHealthMinor", "spawn fermenter", "interact fermenter");
            Fermenter barrel = Object.FindFirstObjectByType<Fermenter>();
            Assert.Equal(Fermenter.Status.Fermenting, barrel.GetStatus());
            TestGame.Do("wait 2401");
            before = Accumulated(faith);
            TestGame.Do("interact fermenter");
            // Tapping the finished barrel empties it and trains Faith.
            Assert.Equal(Fermenter.Status.Empty, barrel.GetStatus());
            Assert.True(Accumulated(faith) > before);

            // Crafting healing meads (mead bases do not count).
            InventoryGui gui = InventoryGui.instance;
            foreach (string item in new[] { "MeadBaseHealthMinor", "MeadHealthMinor" })
            {
                // A recipe is built for each item and crafted directly through the inventory GUI,
                // without a crafting station.
                gui.m_craftRecipe = ScriptableObject.CreateInstance<Recipe>();
                gui.m_craftRecipe.m_item = ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>();
                gui.m_craftUpgradeItem = null;
                before = Accumulated(faith);
                gui.DoCrafting(p);
                // Crafting a base teaches nothing; the finished healing mead does.
                if (item.Contains("Base")) Assert.Equal(before, Accumulated(faith));
                else Assert.True(Accumulated(faith) > before);
            }
        }

        [Fact] // credit from another peer
        public void FaithCreditFromAnotherPeerIsTrainedOnlyWhenSound()
        {
            Fresh("Human", "Cleric");
            Skills.SkillType faith = TenthWorld.Core.Faith.Skill;
            double before = Accumulated(faith);
            foreach (float bad in new[] { float.NaN, float.PositiveInfinity, -5f })
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TWF_FaithCredit", bad);
            Assert.Equal(before, Accumulated(faith));
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TWF_FaithCredit", 0.5f);
            Assert.True(Accumulated(faith) > before);
            TestGame.Do("tw_reset confirm");
            before = Accumulated(faith);
            // After the reset there is no character, so even a sound credit is not trained.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TWF_FaithCredit", 0.5f);
            Assert.Equal(before, Accumulated(faith));                     // no character yet
        }

        [Fact]
        public void FeatureRulesHoldAtTheirLimits()
        {
            // Level and bonus are clamped: a level above the top gives no more than the top's 1.5,
            // and a negative bonus leaves 1.
            Assert.Equal(1.5f, FaithTraining.Duration(150f, 0.5f));
            Assert.Equal(1f, FaithTraining.Duration(50f, -1f));
            // The cooldown factor cannot fall below 0, and a negative level leaves it at 1.
            Assert.Equal(0f, FaithTraining.Cooldown(100f, 2f));
            Assert.Equal(1f, FaithTraining.Cooldown(-5f, 0.25f));
            // The second argument decides for the same kind of name: the healing mead counts when
            // it is true, and a stamina mead never counts.
            Assert.True(FaithTraining.IsHealingBrew("TW_PotionHealing", true));
            Assert.False(FaithTraining.IsHealingBrew("MeadHealthMinor", false));
            Assert.False(FaithTraining.IsHealingBrew("MeadStaminaMinor", true));
            // An amount that is NaN, or one that adds nothing over the starting value, counts as 0
            // healed.
            Assert.Equal(0f, FaithTraining.Healed(10f, 4f));
            Assert.Equal(0f, FaithTraining.Healed(float.NaN, 4f));
            // The smite duration runs from 8 to 15 as the level goes from 0 to 100: 50 gives 11.5,
            // and levels outside the range are clamped to the ends.
            Assert.Equal(11.5f, AbilityRules.SmiteDuration(50f, 8f, 15f));
            Assert.Equal(15f, AbilityRules.SmiteDuration(150f, 8f, 15f));
            Assert.Equal(8f, AbilityRules.SmiteDuration(-10f, 8f, 15f));
            // The first flag decides between the two chances: on, a 0.6 setting with a 0.5 base
            // gives a certain crit; off, the 0.05 base is returned.
            Assert.Equal(1f, AbilityRules.CriticalChance(true, true, 0.6f, 0.5f));
            Assert.Equal(0.05f, AbilityRules.CriticalChance(false, true, 0.6f, 0.05f));
            // Robes count as no body armour only when the second slot holds none.
            Assert.True(AbilityRules.NoBodyArmor(ArmorCategory.Robes, ArmorCategory.None));
            Assert.False(AbilityRules.NoBodyArmor(ArmorCategory.Robes, ArmorCategory.Light));

            // Rage uses grow at levels 3 and 6.
            Fresh("Human", "Barbarian");
            // A Barbarian has 2 rages at level 1, 3 from level 3 and 4 from level 6; the short
            // waits let the runner update the count.
            Assert.Equal("2/2", Active(FeatureKey.Feature1).UsesText);
            TestGame.Do("tw_setlevel 3", "wait 0.3");
            Assert.Equal("3/3", Active(FeatureKey.Feature1).UsesText);
            TestGame.Do("tw_setlevel 6", "wait 0.3");
            Assert.Equal("4/4", Active(FeatureKey.Feature1).UsesText);

            // The strongest aura holds for two seconds against a weaker one.
            Player p = TestGame.Player;
            // Two auras inside one pulse: the stronger 30 % stays against the weaker 20 %.
            FeatureStatus.Apply(p, FeatureStatus.H_Aura, 2.5f, 30);
            FeatureStatus.Apply(p, FeatureStatus.H_Aura, 2.5f, 20);
            Assert.Equal(30, FeatureStatus.Get<SE_TWF_Aura>(p, FeatureStatus.H_Aura).Param);
            TestGame.Do("wait 2.1");
            // After 2.1 s the weaker aura replaces it.
            FeatureStatus.Apply(p, FeatureStatus.H_Aura, 2.5f, 20);
            Assert.Equal(20, FeatureStatus.Get<SE_TWF_Aura>(p, FeatureStatus.H_Aura).Param);
            FeatureStatus.Apply(p, FeatureStatus.H_Aura, 2.5f, 95);
            // 95 % is capped at a reduction of 0.9.
            Assert.Equal(0.9f, FeatureStatus.Get<SE_TWF_Aura>(p, FeatureStatus.H_Aura).Reduction);
        }

        // ---- darkvision and the runner ----

        [Fact]
        public void DarkvisionBrightensTheDarkForItsRacesOnly()
        {
            Player p = Fresh("Dwarf", "Fighter");
            TestGame.Do("wait 1");
            // On the surface during the day, a Dwarf gets no darkvision.
            Assert.Equal(0f, Darkvision.Strength);
            p.transform.position = new Vector3(0f, 4000f, 0f);          // a dungeon: dark as night
            try
            {
                TestGame.Do("wait 1");
                // In the dark, the strength is full, the player's light burns at 0.8 and the
                // ambient light turns blue.
                Assert.Equal(1f, Darkvision.Strength);
                Light light = Resources.FindObjectsOfTypeAll<Light>().Single(l => l.name == "TWF_Darkvision");
                Assert.True(light.enabled);
                Assert.Equal(0.8f, light.intensity, 3);
                Assert.True(RenderSettings.ambientLight.b >= 0.5f);
                // With the setting off, the strength and the light both go out.
                TestGame.WithSetting(FeatureCfg.DarkEnabled, false, () =>
                {
                    TestGame.Do("wait 1");
                    Assert.Equal(0f, Darkvision.Strength);
                    Assert.False(light.enabled);
                });
                // A Human in the same place gets nothing.
                Fresh("Human", "Fighter");
                TestGame.Player.transform.position = new Vector3(0f, 4000f, 0f);
                TestGame.Do("wait 1");
                Assert.Equal(0f, Darkvision.Strength);
            }
            finally { TestGame.Player.transform.position = Vector3.zero; }
        }

        [Fact] // the runner's ticks
        public void RunnerKeepsThePassiveOnAndOneCompanionBonded()
        {
            Player p = Fresh("Human", "Ranger");
            Assert.True(Has(p, "SE_TWF_Passive"));
            // The passive effect is hidden from the status bar.
            Assert.True(p.GetSEMan().GetStatusEffect(FeatureStatus.H_Passive).m_hidden);
            Character a = Spawn("Boar", 3f), b = Spawn("Boar", 3f, 2f);
            // Both boars are tamed by hand and named for the same owner, more than the runner
            // keeps.
            foreach (Character boar in new[] { a, b }) { boar.SetTamed(true); boar.m_nview.GetZDO().Set("TWF_cmp", p.GetPlayerName()); }
            TestGame.Do("wait 2.1");
            // Within two runner ticks, only one boar is still named and tamed.
            Assert.Equal(1, new[] { a, b }.Count(c => c.m_nview.GetZDO().GetString("TWF_cmp") == p.GetPlayerName()));
            Assert.Equal(1, new[] { a, b }.Count(c => c.IsTamed()));
            // After a reset the runner removes the passive effect.
            TestGame.Do("tw_reset confirm", "wait 2.1");
            Assert.False(Has(p, "SE_TWF_Passive"));
            // A Human Wizard has no companion feature, so the runner releases the remaining boar.
            TestGame.Do("tw_setrace Human", "tw_setclass Wizard", "wait 2.1");
            Assert.Equal(0, new[] { a, b }.Count(c => c.IsTamed()));   // a class without the feature lets it go
        }
    }
}
