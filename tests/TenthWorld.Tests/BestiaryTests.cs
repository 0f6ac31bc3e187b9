/*
 * Drives the TenthWorld bestiary end to end inside a hosted game: creature registration, spawn
 * tuning, faction rules, special attacks, splitting, undead minions, drain stacks, loot, scrolls
 * and potions. Every fact begins with Fresh, which starts the host, resets the biome to Meadows,
 * clears creatures and loot, relogs and confirms a new character at the origin. The facts then act
 * through console commands (TestGame.Do and Text), direct spawns and hand-built HitData. Time
 * moves forward either through the console's wait or through WaitFor, which steps Host frames
 * until a condition holds. Settings are changed only through TestGame.WithSetting around a lambda,
 * and damage to the player is scaled to zero only inside Sturdy. Dispose runs Clear after each
 * fact, so stray creatures, drops, chests and corpses do not reach the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using TenthWorld.Bestiary;
using TenthWorld.Core;
using TenthWorld.Example;
using TenthWorld.Rules;
using UnityEngine;
using Xunit;

namespace TenthWorld.Tests
{
    /// <summary>Bestiary: creature registration, spawning, behaviours, loot, scrolls and potions.</summary>
    public class BestiaryTests : IDisposable
    {
        /// <summary>No creatures are left behind to fight the next test's player.</summary>
        public void Dispose() => Clear();

        /// <summary>
        /// ToList copies each collection before anything is destroyed, so destroying objects cannot
        /// change a collection while it is being enumerated. Players are kept. Any networked object
        /// with an ItemDrop, Container or Ragdoll is removed, which covers loose loot, spawned
        /// chests and corpses. Null views are skipped.
        /// </summary>
        private static void Clear()
        {
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (!(c is global::Player)) UnityEngine.Object.DestroyImmediate(c.gameObject);
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values.ToList())
                if (view != null && (view.GetComponent<ItemDrop>() != null || view.GetComponent<Container>() != null || view.GetComponent<Ragdoll>() != null))
                    UnityEngine.Object.DestroyImmediate(view.gameObject);
        }

        /// <summary>A newly spawned player (full health, empty inventory, no creatures or loot about) with a new confirmed
        /// character.</summary>
        private static Player Fresh(string race = "Human", string cls = "Fighter")
        {
            // Host.Start comes first so that the scene exists. The biome is set back to Meadows
            // because some facts move it, and Clear runs before the relog so that no creature from
            // an earlier fact meets the new character.
            Host.Start();
            Heightmap.HostBiome = Heightmap.Biome.Meadows;
            Clear();
            TestGame.Do("relog");
            TestGame.NewCharacter(race, cls);
            TestGame.Player.GetSEMan().RemoveAllStatusEffects();
            // This is removed after the relog and the new character, so a drained-stack count left
            // by an earlier fact does not carry into this one.
            TestGame.Player.m_customData.Remove("TW_DrainedStacks");
            TestGame.Player.transform.position = Vector3.zero;
            return TestGame.Player;
        }

        /// <summary>
        /// Creatures are matched by prefab name rather than by type, so a clone counts under its
        /// prefab. Dead and destroyed characters are left out, so counts fall as soon as a creature
        /// dies.
        /// </summary>
        private static List<Character> Alive(string prefab) => Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

        /// <summary>Spawns one creature from the console (2 m in front of the player) and returns it.</summary>
        private static Character Spawn(string prefab)
        {
            // The living creatures of that prefab are recorded first, so the newcomer is found by
            // difference. Single fails the fact if the console spawn added none, or more than one,
            // of that prefab.
            var before = new HashSet<Character>(Alive(prefab));
            string said = TestGame.Text("spawn " + prefab);
            Assert.Contains("Spawning object " + prefab, said);
            return Alive(prefab).Single(c => !before.Contains(c));
        }

        /// <summary>Spawns the creature and moves it far out of sight, so it takes hits without fighting back.</summary>
        private static Character SpawnAside(string prefab)
        {
            // The player stands at the origin, so 300 m is the gap these facts rely on. The
            // necromancer drop check expects its loot near (300, 1, 0).
            Character c = Spawn(prefab);
            c.transform.position = new Vector3(300f, 0f, 0f);
            return c;
        }

        /// <summary>
        /// This reads the creature's networked data, where the facts check values such as TW_gen,
        /// TW_LookDone, TW_master and the look fields.
        /// </summary>
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>A hit as the game builds one: the attacker's effects modify it, then the target takes it.</summary>
        private static void Hit(Character attacker, Character target, float slash = 0f, float fire = 0f, float lightning = 0f, float blunt = 0f, float poison = 0f)
        {
            // m_point is set to the target's centre. With a null attacker the hit type falls to
            // EnemyHit, and both ModifyAttack and SetAttacker are skipped, so the target gets the
            // raw amounts with no one to blame or fight back against.
            var hit = new HitData { m_skill = Skills.SkillType.Swords, m_point = target.GetCenterPoint() };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_lightning = lightning;
            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_poison = poison;
            hit.m_hitType = attacker is global::Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            if (attacker != null)
            {
                // ModifyAttack runs before Damage, so the attacker's status effects, such as Rally
                // or the configured damage multiplier, scale what the target receives.
                attacker.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
                hit.SetAttacker(attacker);
            }
            target.Damage(hit);
        }

        /// <summary>Runs frames until the condition holds or the time is up; true when it held.</summary>
        private static bool WaitFor(Func<bool> condition, float seconds)
        {
            // The condition is checked before each frame and once more after the loop. A condition
            // that already holds costs no frames, and one that becomes true on the last frame
            // still counts. For example, with 0.02 s frames and 0.5 s, the loop makes up to 25
            // checks, then one final check.
            for (float t = 0f; t < seconds; t += Host.FrameSeconds)
            {
                if (condition()) return true;
                Host.Frames(1);
            }
            return condition();
        }

        private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>Typed damage to players is scaled away while act runs, so long fights do not down the player.</summary>
        private static void Sturdy(Action act)
        {
            // The old rate is put back in finally, so a failing assertion inside act does not
            // leave later facts with a player who takes no damage.
            float before = Game.m_localDamgeTakenRate;
            Game.m_localDamgeTakenRate = 0f;
            try { act(); }
            finally { Game.m_localDamgeTakenRate = before; }
        }

        /// <summary>
        /// Only ItemDrops on networked world objects are searched, so loot lying on the ground is
        /// seen, but items held in an inventory or a chest are not.
        /// </summary>
        private static List<ItemDrop> Dropped(string prefab) => ZNetScene.instance.m_instances.Values
            .Where(v => v != null && v.GetComponent<ItemDrop>() != null && Utils.GetPrefabName(v.gameObject) == prefab)
            .Select(v => v.GetComponent<ItemDrop>()).ToList();

        /// <summary>
        /// Stack sizes are summed, so 12 potions in two stacks count as 12. Items with no drop
        /// prefab are skipped.
        /// </summary>
        private static int Count(string prefab) => TestGame.Player.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && Utils.GetPrefabName(i.m_dropPrefab) == prefab).Sum(i => i.m_stack);

        // ---------------------------------------------------------------- one test a job

        [Fact]
        public void EveryCatalogCreatureIsRegisteredAndSpawnsFromTheConsole()
        {
            Fresh();
            // Each status effect is looked up by the stable hash of its name, the key ObjectDB
            // stores it under.
            foreach (string effect in new[] { "Rooted", "Charmed", "Drained", "BloodDrain", "Rally", "Paralyzed", "Engulfed", "Bleed", "Healing" })
                Assert.NotNull(ObjectDB.instance.GetStatusEffect(("SE_TW_" + effect).GetStableHashCode()));
            foreach (CreatureDef def in Catalog.All)
            {
                // Each creature is checked for name, configured max health, the TWCreature
                // component and, when the definition sets one, its group. It is then destroyed at
                // once, so thirty creatures do not pile up and fight during the loop.
                Character c = Spawn(def.Prefab);
                Assert.Equal(def.DisplayName, c.GetHoverName());
                Assert.Equal(def.HealthCfg.Value, c.GetMaxHealth());
                Assert.NotNull(c.GetComponent<TWCreature>());
                if (def.Group != null) Assert.Equal(def.Group, c.m_group);
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // Thirty registered definitions is also the count tw_bestiary prints in its header in
            // the next fact.
            Assert.Equal(30, Catalog.All.Count(d => d.Registered));
        }

        [Fact]
        public void BestiaryListsTheCreaturesAndDescribesOne()
        {
            Fresh();
            string list = TestGame.Text("tw_bestiary");
            Assert.Contains("TenthWorld bestiary (30 creatures) - prefab, CR, max HP, damage multiplier, status", list);
            Assert.Contains("TW_Troll", list);
            Assert.DoesNotContain("NOT REGISTERED", list);
            string detail = TestGame.Text("tw_bestiary Troll");
            Assert.Contains("TW_Troll - Troll (CR 5, built from Troll)", detail);
            Assert.Contains("Regeneration 5 HP/s", detail);
            Assert.Contains("Bestiary/TrollEnabled", detail);
            // An unknown name returns suggestions that begin with the first ids, Bandit and then
            // BanditArcher.
            Assert.Contains("Unknown creature 'nosuch'. Try: Bandit, BanditArcher", TestGame.Text("tw_bestiary nosuch"));
        }

        [Fact]
        public void ScrollCommandGivesAScrollOfTheSpell()
        {
            Fresh();
            Assert.Contains("Added: Scroll of Magic Missile (level 1)", TestGame.Text("tw_scroll magic_missile"));
            ItemDrop.ItemData scroll = TestGame.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$tw_spellscroll_name");
            Assert.Equal("magic_missile", scroll.m_customData["tw_spell"]);
            // With no id, the spell is chosen at random, so only the message shape and the level
            // range 1 to 3 are pinned.
            Assert.Matches(@"Added: Scroll of .+ \(level [1-3]\)", TestGame.Text("tw_scroll"));
        }

        [Fact]
        public void PotionCommandGivesPotions()
        {
            Fresh();
            Assert.Contains("Added: Potion of Healing x3", TestGame.Text("tw_potion 3"));
            Assert.Equal(3, Count("TW_PotionHealing"));
        }

        [Fact]
        public void SpawnRulesFollowTheConfigAndTheSpawnSystemHonoursThem()
        {
            Fresh();
            CreatureDef needle = Catalog.ById("NeedleBlight");
            // rule is the live SpawnData the spawn system holds, so the fact watches the tuning
            // change it in place. Single also requires that the needle blight has exactly one
            // rule.
            SpawnSystem.SpawnData rule = needle.LiveSpawns.Single();
            // The interval is saved because the fact edits the shared live rule. The finally
            // restores it and the biome for later facts.
            float interval = rule.m_spawnInterval;
            try
            {
                TestGame.WithSetting(needle.SpawnMultiplier, 2f, () =>
                {
                    // Each 5.1 s wait gives the tuning time to reach the rule before it is read.
                    // Multiplier 2 gives a chance of 60 and a maximum of 4; back at 1, they are 30
                    // and 2, so the design values are 30 and 2.
                    TestGame.Do("wait 5.1");
                    Assert.Equal(60f, rule.m_spawnChance);
                    Assert.Equal(4, rule.m_maxSpawned);
                });
                TestGame.Do("wait 5.1");
                Assert.Equal(30f, rule.m_spawnChance);
                Assert.Equal(2, rule.m_maxSpawned);

                // The host biome is set to the Black Forest, where the fact expects natural needle
                // blight spawns, so the disabled case below shows something real.
                Heightmap.HostBiome = Heightmap.Biome.BlackForest;
                TestGame.WithSetting(needle.Enabled, false, () =>
                {
                    TestGame.Do("wait 5.1");
                    Assert.False(rule.m_enabled);
                    foreach (Character c in Alive("TW_NeedleBlight")) UnityEngine.Object.DestroyImmediate(c.gameObject);
                    // A 0.5 s interval gives many spawn attempts in 3 s, so an empty result shows
                    // that the disabled rule is really off, not just unlucky.
                    rule.m_spawnInterval = 0.5f;
                    TestGame.Do("wait 3");
                    Assert.Empty(Alive("TW_NeedleBlight"));
                });
                TestGame.WithSetting(needle.SpawnMultiplier, 5f, () =>
                {
                    Assert.True(WaitFor(() => Alive("TW_NeedleBlight").Count > 0, 10f));
                    Assert.True(rule.m_enabled);
                    // 30 x 5 would be 150, but the chance read back is 100, so the scaled chance
                    // stops at 100. Raising the multiplier also turns the rule back on.
                    Assert.Equal(100f, rule.m_spawnChance);
                });
            }
            finally { rule.m_spawnInterval = interval; Heightmap.HostBiome = Heightmap.Biome.Meadows; }
        }

        [Fact]
        public void ANaturallySpawnedLeaderBringsItsPack()
        {
            Fresh();
            // Single also requires exactly one SpawnSystem in the scene. With BanditCaptainChance
            // at 1, every natural bandit leads a pack.
            SpawnSystem spawner = Resources.FindObjectsOfTypeAll<SpawnSystem>().Single();
            SpawnSystem.SpawnData rule = Catalog.ById("Bandit").LiveSpawns.First();
            TestGame.WithSetting(Cfg.BanditCaptainChance, 1f, () =>
            {
                Vector3 at = new Vector3(40f, 0f, 0f);
                // Calling the spawn system directly makes this a natural spawn at 40 m, unlike the
                // console spawn at the end of the fact.
                spawner.Spawn(rule, at, false);
                Character leader = Alive("TW_Bandit").Single();
                List<Character> pack = null;
                // The pack is found by its TW_Bandits group, leaving out the leader. It may arrive
                // a few frames after the leader, hence the 0.5 s WaitFor.
                Assert.True(WaitFor(() => (pack = Character.GetAllCharacters().Where(c => c != leader && c.m_group == "TW_Bandits").ToList()).Count > 0, 0.5f));
                // The pack holds 1 to 3 members, exactly one of them a captain, and each stands
                // 1.5 to 4.5 m from the leader, with the member's height zeroed.
                Assert.InRange(pack.Count, 1, 3);
                Assert.Single(pack, c => Utils.GetPrefabName(c.gameObject) == "TW_BanditCaptain");
                foreach (Character c in pack)
                    Assert.InRange(Vector3.Distance(new Vector3(c.transform.position.x, 0f, c.transform.position.z), leader.transform.position), 1.5f, 4.5f);
            });
            // A console spawn is not natural: no pack.
            Fresh();
            Spawn("TW_Goblin");
            TestGame.Do("wait 0.2");
            Assert.Single(Alive("TW_Goblin"));
        }

        [Fact]
        public void TenthWorldCreaturesFightOnlyThePlayerSide()
        {
            Player p = Fresh();
            Character bandit = Spawn("TW_Bandit"), cultist = Spawn("TW_Cultist"), goblin = Spawn("TW_Goblin"), greydwarf = Spawn("Greydwarf"), hound = Spawn("Skeleton_Friendly");
            // The faction rule is pinned from both sides. TenthWorld creatures are allies of one
            // another and enemies of the player and of the player's side, here a friendly
            // skeleton. Vanilla monsters such as the greydwarf neither attack them nor are
            // attacked by them.
            Assert.False(BaseAI.IsEnemy(cultist, goblin));
            Assert.True(BaseAI.IsEnemy(goblin, p));
            Assert.True(BaseAI.IsEnemy(hound, bandit));
            Assert.False(BaseAI.IsEnemy(goblin, greydwarf));
            Assert.False(BaseAI.IsEnemy(greydwarf, bandit));
            // With FactionRulesEnabled off, the game's own check decides, and under it cultist and
            // goblin are enemies again.
            TestGame.WithSetting(Cfg.FactionRulesEnabled, false, () => Assert.True(BaseAI.IsEnemy(cultist, goblin)));
        }

        [Fact]
        public void HealthAndDamageFollowTheCreatureConfig()
        {
            Fresh();
            CreatureDef troll = Catalog.ById("Troll");
            // The troll is spawned while 321 is in force and checked at once. The same troll is
            // then reused for the damage check.
            TestGame.WithSetting(troll.HealthCfg, 321f, () => Assert.Equal(321f, Spawn("TW_Troll").GetMaxHealth()));
            Character t = Alive("TW_Troll").Single();
            TestGame.WithSetting(troll.DamageCfg, 1.5f, () =>
            {
                var hit = new HitData();
                hit.m_damage.m_slash = 20f;
                t.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref hit);
                // A 20 slash hit with DamageCfg at 1.5 gives 20 x 1.5 = 30, compared to 3 decimal
                // places.
                Assert.Equal(30f, hit.m_damage.m_slash, 3);
            });
        }

        [Fact]
        public void CreatureHitsCarryTheirStatusEffects()
        {
            // Each tuple gives a creature, the status effect its hits should put on the player,
            // and the message shown with that effect.
            var riders = new (string prefab, string effect, string message)[]
            {
                ("TW_VineBlight", "SE_TW_Rooted", "You are held fast!"),
                ("TW_Owlbear", "SE_TW_Rooted", "You are held fast!"),
                ("TW_ShamblingMound", "SE_TW_Rooted", "You are held fast!"),
                ("TW_Stirge", "SE_TW_BloodDrain", "A stirge latches on!"),
                ("TW_GiantLeech", "SE_TW_Bleed", "A giant leech latches on!"),
                ("TW_Wraith", "SE_TW_Drained", "Your life force is drained!"),
            };
            Sturdy(() =>
            {
                foreach (var (prefab, effect, message) in riders)
                {
                    // A new player each round removes the previous creature and effect, so Has
                    // cannot pass on something left from the round before. Sturdy keeps 15 s
                    // fights from downing the player.
                    Player p = Fresh();
                    // The message count is taken first, so only messages shown after this spawn
                    // are searched.
                    int shown = MessageHud.Shown.Count;
                    Spawn(prefab);
                    Assert.True(WaitFor(() => Has(p, effect), 15f), prefab + " never applied " + effect);
                    Assert.Contains(message, MessageHud.Shown.Skip(shown));
                }
            });
        }

        [Fact]
        public void GoblinsDashBackAfterAMeleeHit()
        {
            Player p = Fresh();
            TestGame.WithSetting(Cfg.GoblinDashChance, 1f, () => Sturdy(() =>
            {
                Character goblin = Spawn("TW_Goblin");
                Vector3 at = Vector3.zero;
                bool hit = false;
                // Only the goblin's first hit on the player is recorded, along with where the
                // goblin stood at that moment.
                p.m_onDamaged += (dmg, attacker) => { if (!hit && attacker == goblin) { hit = true; at = goblin.transform.position; } };
                Assert.True(WaitFor(() => hit, 10f));
                Vector3 away = at - p.transform.position;
                away.y = 0f;
                // It chases again at once, so look at the furthest it got from where it struck.
                float furthest = 0f;
                // The lambda always returns false, so WaitFor runs the full 0.3 s and keeps only
                // the furthest point reached along away. More than 0.25 m beyond the striking spot
                // counts as a dash back.
                WaitFor(() => { furthest = Mathf.Max(furthest, Vector3.Dot(goblin.transform.position - at, away.normalized)); return false; }, 0.3f);
                Assert.True(furthest > 0.25f, "dashed back " + furthest + " m");
            }));
        }

        [Fact]
        public void ACaptainRalliesNearbyBandits()
        {
            Player p = Fresh();
            Sturdy(() =>
            {
                // The rally should reach the nearby bandit within 8 s but never the player.
                Spawn("TW_BanditCaptain");
                Character bandit = Spawn("TW_Bandit");
                Assert.True(WaitFor(() => Has(bandit, "SE_TW_Rally"), 8f));
                Assert.False(Has(p, "SE_TW_Rally"));
                var hit = new HitData();
                hit.m_damage.m_slash = 20f;
                bandit.GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref hit);
                // A 20 slash hit through the rallied bandit's ModifyAttack comes out as 24, a 1.2
                // multiplier.
                Assert.Equal(24f, hit.m_damage.m_slash, 3);
            });
        }

        [Fact]
        public void ADryadCharmsThePlayerItFights()
        {
            Player p = Fresh();
            Sturdy(() =>
            {
                float speed = p.GetMoveSpeed();
                int shown = MessageHud.Shown.Count;
                Spawn("TW_Dryad");
                Assert.True(WaitFor(() => Has(p, "SE_TW_Charmed"), 8f));
                Assert.Contains("You feel drawn to the dryad...", MessageHud.Shown.Skip(shown));
                // The speed is read before the charm, so half of it, 0.5 x speed, is the charmed
                // value. The charm must then wear off within 3.5 s.
                Assert.Equal(speed * 0.5f, p.GetMoveSpeed(), 3);
                Assert.True(WaitFor(() => !Has(p, "SE_TW_Charmed"), 3.5f));
            });
        }

        [Fact]
        public void TrollsRegenerateUnlessBurntOrPoisoned()
        {
            Player p = Fresh();
            Character troll = Spawn("TW_Troll");
            troll.transform.position = new Vector3(300f, 0f, 0f);   // out of sight: no fight
            // The hit from the player takes 100 off the troll, so the regeneration has something
            // to restore.
            Hit(p, troll, slash: 100f);
            float hurt = troll.GetHealth();
            Assert.True(hurt < troll.GetMaxHealth());
            TestGame.Do("wait 2.1");
            // At the 5 HP/s the bestiary reports, 2.1 s restores about 10.5, hence the 9 to 12
            // window that allows for frame timing.
            Assert.InRange(troll.GetHealth() - hurt, 9f, 12f);
            Hit(p, troll, fire: 10f);
            hurt = troll.GetHealth();
            TestGame.Do("wait 5");
            // Fire stops regeneration for at least 5 s, and 2.5 s more brings it back, so the
            // pause after fire falls between 5 and 7.5 s.
            Assert.Equal(hurt, troll.GetHealth());
            TestGame.Do("wait 2.5");
            Assert.True(troll.GetHealth() > hurt);
            Hit(p, troll, poison: 10f);
            hurt = troll.GetHealth();
            TestGame.Do("wait 5");
            Assert.True(troll.GetHealth() < hurt);      // the poison's ticks, and no regeneration
            hurt = troll.GetHealth();
            TestGame.Do("wait 14");                     // the poison's 10 s and 6 s after its last tick
            Assert.True(troll.GetHealth() > hurt);
        }

        [Fact]
        public void ZombiesShrugOffAKillingBlowUnlessItBurns()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.ZombieFortitudeChance, 1f, () =>
            {
                Character zombie = Spawn("TW_Zombie");
                zombie.transform.position = new Vector3(300f, 0f, 0f);
                // With the chance at 1, a 1000 slash killing blow leaves the zombie alive at
                // exactly 1 HP. zombie == null uses Unity's object equality, which is true once
                // the object is destroyed.
                Hit(p, zombie, slash: 1000f);
                TestGame.Do("wait 0.2");
                Assert.False(zombie == null || zombie.IsDead());
                Assert.Equal(1f, zombie.GetHealth());
                // A fire blow of the same size is not shrugged off, and the zombie is gone 0.2 s
                // later.
                Hit(p, zombie, fire: 1000f);
                TestGame.Do("wait 0.2");
                Assert.True(zombie == null);
            });
        }

        [Fact]
        public void GhoulParalysisFreezesThePlayerButNotElves()
        {
            TestGame.WithSetting(SwampCfg.GhoulParalyzeChance, 1f, () => Sturdy(() =>
            {
                Player p = Fresh();
                float speed = p.GetMoveSpeed();
                int shown = MessageHud.Shown.Count;
                Spawn("TW_Ghoul");
                Assert.True(WaitFor(() => Has(p, "SE_TW_Paralyzed"), 10f));
                Assert.Contains("You are paralyzed!", MessageHud.Shown.Skip(shown));
                // While paralysed, the player's move speed is 0, and both input checks below
                // report no control, except PlayerController.TakeInput when passed true.
                Assert.Equal(0f, p.GetMoveSpeed());
                Assert.False(PlayerController.TakeInput(false));
                Assert.False(p.TakeInput());
                Assert.True(PlayerController.TakeInput(true));
                // Paralysis must end within another 1.5 s and give back the speed the player had
                // before.
                Assert.True(WaitFor(() => !Has(p, "SE_TW_Paralyzed"), 1.5f));
                Assert.Equal(speed, p.GetMoveSpeed());

                // An elf character replaces the human. Each ghoul hit is spotted by the attacker's
                // prefab name, and |= keeps the flag set once one lands.
                Player elf = Fresh("Elf", "Fighter");
                bool hit = false;
                elf.m_onDamaged += (dmg, attacker) => hit |= attacker != null && Utils.GetPrefabName(attacker.gameObject) == "TW_Ghoul";
                Spawn("TW_Ghoul");
                Assert.True(WaitFor(() => hit, 10f));
                TestGame.Do("wait 0.1");
                // 0.1 s after a ghoul hit has landed, the elf still carries no paralysis.
                Assert.False(Has(elf, "SE_TW_Paralyzed"));
            }));
        }

        [Fact]
        public void WightsDrainLifeAndRaiseZombies()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.WightRaiseInterval, 2f, () => Sturdy(() =>
            {
                Character wight = Spawn("TW_Wight");
                // Health is set to 50 so that the wight's life drain shows up as a rise above 50.
                wight.SetHealth(50f);
                Assert.True(WaitFor(() => wight.GetHealth() > 50f, 10f));
                // With a raise every 2 s, the count reaches 2 and stays at 2 for 5 more seconds,
                // so two zombies is the limit.
                Assert.True(WaitFor(() => Alive("TW_Zombie").Count == 2, 20f));
                TestGame.Do("wait 5");
                List<Character> zombies = Alive("TW_Zombie");
                Assert.Equal(2, zombies.Count);
                foreach (Character z in zombies)
                {
                    // Each zombie is tied to its wight by the TW_master id, drops nothing and
                    // gives no XP.
                    Assert.Equal(wight.GetZDOID(), z.GetComponent<ZNetView>().GetZDO().GetZDOID("TW_master"));
                    Assert.Empty(z.GetComponent<CharacterDrop>().m_drops);
                    Assert.Equal(0, ChallengeRatings.KillXp(z));
                }
            }));
        }

        [Fact]
        public void NecromancersKeepTheirDistanceAndTheirSkeletonsCrumbleWithThem()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.NecroRaiseInterval, 2f, () => Sturdy(() =>
            {
                Character necro = Spawn("TW_Necromancer");
                // The necromancer must open a gap of more than 4 m within 3 s, then keep exactly
                // three skeletons for 4 s.
                Assert.True(WaitFor(() => Vector3.Distance(necro.transform.position, p.transform.position) > 4f, 3f));
                Assert.True(WaitFor(() => Alive("TW_RaisedSkeleton").Count == 3, 25f));
                TestGame.Do("wait 4");
                Assert.Equal(3, Alive("TW_RaisedSkeleton").Count);
                Hit(p, necro, fire: 10000f);
                TestGame.Do("wait 0.2");
                Assert.True(necro == null);
                // Killing the necromancer with fire removes all its skeletons within 4 s.
                Assert.True(WaitFor(() => Alive("TW_RaisedSkeleton").Count == 0, 4f));
            }));
        }

        [Fact]
        public void ASlashSplitsABlackPuddingIntoTwoHalves()
        {
            Player p = Fresh();
            Character pudding = SpawnAside("TW_BlackPudding");
            // A null attacker keeps the player out of the hit. A 40 slash hit replaces the pudding
            // with two halves.
            Hit(null, pudding, slash: 40f);
            TestGame.Do("wait 0.2");
            Assert.True(pudding == null);
            List<Character> halves = Alive("TW_BlackPudding");
            Assert.Equal(2, halves.Count);
            foreach (Character half in halves)
            {
                Assert.Equal(100f, half.GetMaxHealth());
                Assert.Equal(100f, half.GetHealth());
                Assert.Equal(1, Zdo(half).GetInt("TW_gen"));
                // Each half has 100 max health and full health, carries generation 1 in TW_gen,
                // and has a scale of 1.2 x 0.85 = 1.02.
                Assert.Equal(1.2f * 0.85f, half.transform.localScale.x, 3);
            }
        }

        [Fact]
        public void AGelatinousCubeHoldsThePlayerUntilItIsHurtEnough()
        {
            Player p = Fresh();
            int shown = MessageHud.Shown.Count;
            Character cube = Spawn("TW_GelatinousCube");
            // The cube must carry a child named TW_CubeShell.
            Assert.Equal("TW_CubeShell", cube.transform.Find("TW_CubeShell").name);
            Assert.True(WaitFor(() => Has(p, "SE_TW_Engulfed"), 10f));
            Assert.Contains("You are engulfed!", MessageHud.Shown.Skip(shown));
            float hp = p.GetHealth();
            TestGame.Do("wait 1.1");
            // While engulfed, the player loses at least 4 HP in 1.1 s.
            Assert.True(p.GetHealth() <= hp - 4f);
            shown = MessageHud.Shown.Count;
            // Blunt damage equal to a quarter of the cube's max health tears the player free, with
            // a message, within 0.1 s.
            Hit(p, cube, blunt: 0.25f * cube.GetMaxHealth());
            TestGame.Do("wait 0.1");
            Assert.Contains("You tear free of the cube!", MessageHud.Shown.Skip(shown));
            Assert.False(Has(p, "SE_TW_Engulfed"));
        }

        [Fact]
        public void LightningHealsAShamblingMound()
        {
            Player p = Fresh();
            Character mound = SpawnAside("TW_ShamblingMound");
            mound.SetHealth(300f);
            // With no attacker, the lightning reaches the mound unmodified. 50 lightning raises
            // 300 to exactly 350, and 50 slash then lowers it.
            Hit(null, mound, lightning: 50f);
            Assert.Equal(350f, mound.GetHealth());
            Hit(null, mound, slash: 50f);
            Assert.True(mound.GetHealth() < 350f);
        }

        [Fact]
        public void AMagminBurstsIntoFlameWhenItDies()
        {
            Player p = Fresh();
            var hits = new List<(float damage, Character attacker)>();
            p.m_onDamaged += (dmg, attacker) => hits.Add((dmg, attacker));
            Character near = Spawn("TW_Magmin");
            Hit(p, near, slash: 1000f);
            TestGame.Do("wait 0.1");
            Assert.True(near == null);
            // The death burst reaches the player as damage with no attacker, exactly 14 for a
            // magmin beside the player.
            Assert.Contains(hits, h => h.attacker == null && Math.Abs(h.damage - 14f) < 0.01f);

            hits.Clear();
            // A magmin killed 300 m away sends no attackerless damage to the player.
            Character far = SpawnAside("TW_Magmin");
            Hit(p, far, slash: 1000f);
            TestGame.Do("wait 0.1");
            Assert.DoesNotContain(hits, h => h.attacker == null);
        }

        [Fact]
        public void AGreenHagConjuresDecoysThatVanishWhenHit()
        {
            Player p = Fresh();
            // A 60 s interval means only the first pair of decoys appears during the fact.
            TestGame.WithSetting(SwampCfg.HagDecoyInterval, 60f, () => Sturdy(() =>
            {
                Character hag = Spawn("TW_GreenHag");
                Assert.True(WaitFor(() => Alive("TW_HagDecoy").Count == 2, 10f));
                List<Character> decoys = Alive("TW_HagDecoy");
                foreach (Character d in decoys)
                {
                    Assert.Equal("Green Hag (illusion)", d.GetHoverName());
                    // The two reads use different defaults, zero and one, so a decoy lacking the
                    // hag's skin colour cannot match by accident.
                    Assert.Equal(Zdo(hag).GetVec3(ZDOVars.s_skinColor, Vector3.zero), Zdo(d).GetVec3(ZDOVars.s_skinColor, Vector3.one));
                    Assert.Equal(0, ChallengeRatings.KillXp(d));
                }
                Hit(p, decoys[0], slash: 1f);
                TestGame.Do("wait 0.2");
                Assert.True(decoys[0] == null);
                Assert.True(decoys[1] != null);
                // A 1 damage hit destroys the first decoy. The second one vanishes by itself
                // within 10.5 s, while the hag stays alive.
                Assert.True(WaitFor(() => decoys[1] == null, 10.5f));
                Assert.True(hag != null && !hag.IsDead());
            }));
        }

        [Fact]
        public void DrainedStacksLowerMaxHealthUntilALongRest()
        {
            Player p = Fresh();
            // The 0.2 s wait comes before reading the full max health that the drain is later
            // measured against.
            TestGame.Do("wait 0.2");
            float full = p.GetMaxHealth();
            Sturdy(() =>
            {
                Spawn("TW_Specter");
                Assert.True(WaitFor(() => TWDrain.GetStacks(p) == 3, 30f));
                TestGame.Do("wait 3");
            });
            Assert.Equal(3, TWDrain.GetStacks(p));
            // Three stacks leave 70% of max health, and two stacks leave 80% in the next drain
            // fact, so each stack takes 10%.
            Assert.Equal(full * 0.7f, p.GetMaxHealth(), 2);
            Assert.Equal("x3", p.GetSEMan().GetStatusEffect("SE_TW_Drained".GetStableHashCode()).GetIconText());
            // The specter is removed before the long rest so that it cannot drain the player again
            // after the stacks are cleared.
            foreach (Character c in Alive("TW_Specter")) UnityEngine.Object.DestroyImmediate(c.gameObject);
            string said = TestGame.Text("tw_longrest", "wait 0.2");
            Assert.Contains("Your life force returns.", said);
            Assert.Equal(0, TWDrain.GetStacks(p));
            Assert.False(Has(p, "SE_TW_Drained"));
            Assert.Equal(full, p.GetMaxHealth(), 2);
        }

        [Fact]
        public void HumanoidNpcsGetARandomLookThatTheirRagdollKeeps()
        {
            Player p = Fresh();
            Character cultist = SpawnAside("TW_Cultist");
            TestGame.Do("wait 0.1");
            ZDO z = Zdo(cultist);
            // TW_LookDone marks that the random look was applied, and the skin must be one of the
            // three listed tones.
            Assert.Equal(1, z.GetInt("TW_LookDone"));
            Vector3 skin = z.GetVec3(ZDOVars.s_skinColor, Vector3.zero);
            Assert.Contains(skin, new[] { new Vector3(0.9f, 0.85f, 0.85f), new Vector3(0.8f, 0.7f, 0.66f), new Vector3(0.62f, 0.5f, 0.44f) });
            int model = z.GetInt(ZDOVars.s_modelIndex, -1), hair = z.GetInt(ZDOVars.s_hairItem, -1);
            Hit(p, cultist, slash: 1000f);
            TestGame.Do("wait 0.1");
            // activeInHierarchy leaves out the inactive prefab templates that FindObjectsOfTypeAll
            // also returns, so only the corpse in the scene is found.
            Ragdoll body = Resources.FindObjectsOfTypeAll<Ragdoll>().Single(r => r.gameObject.activeInHierarchy && Utils.GetPrefabName(r.gameObject) == "TW_Cultist_ragdoll");
            VisEquipment vis = body.GetComponent<VisEquipment>();
            Assert.Equal(skin, vis.GetSkinColor());
            Assert.Equal(model, vis.m_modelIndex);
            Assert.Equal(hair, Zdo(body).GetInt(ZDOVars.s_hairItem, -1));
            Assert.NotNull(body.GetComponent<TWRagdollMark>());   // tinted like the cultist
        }

        /// <summary>
        /// Single fails if the inventory holds no scroll or more than one.
        /// </summary>
        private static ItemDrop.ItemData Scroll() => TestGame.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$tw_spellscroll_name");

        [Fact]
        public void AWizardLearnsFromAScrollAndOthersAreRefused()
        {
            Fresh("Human", "Wizard");
            TestGame.Do("tw_scroll magic_missile");
            // The scroll is used up only when the spell is learned, so the wizard keeps none and
            // the fighter keeps theirs.
            Assert.Contains("[message] Learned Magic Missile.", TestGame.Do("use TW_SpellScroll"));
            Assert.Contains("magic_missile", CharacterApi.Local.KnownSpells);
            Assert.Equal(0, Count("TW_SpellScroll"));

            Fresh("Human", "Fighter");
            TestGame.Do("tw_scroll magic_missile");
            Assert.Contains("[message] Only wizards can learn from scrolls", TestGame.Do("use TW_SpellScroll"));
            Assert.Equal(1, Count("TW_SpellScroll"));
            Assert.DoesNotContain("magic_missile", CharacterApi.Local.KnownSpells);
        }

        [Fact]
        public void AScrollFromTheGroundShowsItsSpellAndIsLearnedWhenPickedUp()
        {
            Fresh("Human", "Wizard");
            TestGame.Do("tw_setlevel 5", "spawn TW_SpellScroll");              // scrolls hold spells of levels 1-3
            // The spell is random, so the name, level and message expected below are all built
            // from LootTables for whatever id the dropped scroll holds.
            string spell = Dropped("TW_SpellScroll").Single().m_itemData.m_customData["tw_spell"];
            string name = "Scroll of " + LootTables.SpellName(spell);
            Assert.Contains(LootTables.Pool(), kv => kv.Key == spell);
            Assert.StartsWith(name + "\n", TestGame.Text("look TW_SpellScroll"));
            TestGame.Do("interact TW_SpellScroll");
            // The scroll is picked up by the interact first, and the tooltip and use then act on
            // the copy in the inventory.
            string tip = TestGame.Text("tooltip TW_SpellScroll");
            Assert.StartsWith(name + "\n<color=orange>" + name + "</color>  (level " + LootTables.LevelOf(spell) + " wizard spell)\n", tip);
            Assert.Contains("A wizard can copy the spell on this scroll", tip);
            Assert.Contains("[message] Learned " + LootTables.SpellName(spell) + ".", TestGame.Do("use TW_SpellScroll"));
            Assert.Equal(0, Count("TW_SpellScroll"));
        }

        [Fact]
        public void APotionOfHealingIsBrewedAtTheCauldronAndHealsWhenDrunk()
        {
            Player p = Fresh();
            // The player gets 8 raspberries, 8 blueberries and 1 honey. Crafting fails until a
            // cauldron is near.
            TestGame.Do("give Raspberry 8", "give Blueberries 8", "give Honey 1");
            Assert.Contains("[message] $msg_missingstation", TestGame.Do("craft TW_PotionHealing"));   // no cauldron near
            TestGame.Do("spawn piece_cauldron", "craft TW_PotionHealing");
            Assert.Equal(1, Count("TW_PotionHealing"));
            // One brew uses 4, 4 and 1, leaving 4 + 4 + 0. A second brew then fails for lack of
            // honey.
            Assert.Equal(4 + 4 + 0, Count("Raspberry") + Count("Blueberries") + Count("Honey"));
            Assert.Contains("[message] $msg_missingrequirement", TestGame.Do("craft TW_PotionHealing"));   // no honey left
            Assert.StartsWith("Potion of Healing\nA bright red draught. Restores 12–30 health at once.", TestGame.Text("tooltip TW_PotionHealing"));
            p.SetHealth(1f);
            TestGame.Do("use TW_PotionHealing");
            // Healing is at least 12 unless max health caps it lower, and at most 30. For example,
            // with max health 10, a player at 1 can gain only 9.
            Assert.InRange(p.GetHealth() - 1f, Mathf.Min(12f, p.GetMaxHealth() - 1f), 30f);
            Assert.Equal(0, Count("TW_PotionHealing"));
            // Clear removes only creatures, drops, containers and ragdolls, so the cauldron is
            // destroyed here.
            UnityEngine.Object.DestroyImmediate(UnityEngine.Object.FindFirstObjectByType<CraftingStation>().gameObject);
        }

        [Fact]
        public void NecromancersAndHagsDropScrollsAndPotions()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.NecromancerScrollChance, 1f, () => TestGame.WithSetting(SwampCfg.NecromancerPotionChance, 1f, () =>
            {
                Hit(p, SpawnAside("TW_Necromancer"), fire: 10000f);
                TestGame.Do("wait 0.1");
                Assert.Single(Dropped("TW_SpellScroll"));
                Assert.Single(Dropped("TW_PotionHealing"));
                // With both chances at 1, the necromancer 300 m out drops one scroll and one
                // potion, and the scroll lies within 1 m of (300, 1, 0).
                Assert.True(Vector3.Distance(Dropped("TW_SpellScroll")[0].transform.position, new Vector3(300f, 1f, 0f)) < 1f);
            }));
            Fresh();
            TestGame.WithSetting(SwampCfg.HagPotionChance, 1f, () =>
            {
                Hit(p, SpawnAside("TW_GreenHag"), fire: 10000f);
                TestGame.Do("wait 0.1");
                // The hag drops a potion but never a scroll.
                Assert.Empty(Dropped("TW_SpellScroll"));
                Assert.Single(Dropped("TW_PotionHealing"));
            });
        }

        [Fact]
        public void CryptChestsHoldAScrollAndAPotion()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.ScrollChestChance, 1f, () => TestGame.WithSetting(SwampCfg.PotionChestChance, 1f, () =>
            {
                TestGame.Do("spawn TreasureChest_sunkencrypt");
                // This excludes tombstones, and inactive templates are skipped, so the crypt chest
                // is the only match.
                Container chest = Resources.FindObjectsOfTypeAll<Container>().Single(c => c.gameObject.activeInHierarchy && c.GetComponent<TombStone>() == null);
                TestGame.Do("wait 0.5");
                List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
                Assert.Equal(2, items.Count);
                Assert.Single(items, i => i.m_shared.m_name == "$tw_spellscroll_name" && LootTables.IsKnownSpellId(i.m_customData["tw_spell"]));
                // The chest holds exactly two items: one scroll with a known spell id, and one
                // single potion. The interact then moves both into the inventory.
                Assert.Single(items, i => i.m_dropPrefab.name == "TW_PotionHealing" && i.m_stack == 1);
                TestGame.Do("interact TreasureChest_sunkencrypt");
                Assert.Empty(chest.GetInventory().GetAllItems());
                Assert.Equal(1, Count("TW_SpellScroll"));
                Assert.Equal(1, Count("TW_PotionHealing"));
                UnityEngine.Object.DestroyImmediate(chest.gameObject);

                TestGame.Do("spawn Player_tombstone");   // not a crypt chest: nothing extra
                Container grave = Resources.FindObjectsOfTypeAll<Container>().Single(c => c.gameObject.activeInHierarchy);
                Assert.Empty(grave.GetInventory().GetAllItems());
                UnityEngine.Object.DestroyImmediate(grave.gameObject);
            }));
        }

        [Fact]
        public void MinionsDecoysAndSplitPuddingsGiveLessXp()
        {
            Player p = Fresh();
            Character pudding = SpawnAside("TW_BlackPudding");
            // KillXp of the unsplit pudding is the base for a half's reward. For example, 25 x 0.5
            // = 12.5, and RoundToInt rounds that to the even 12.
            int full = ChallengeRatings.KillXp(pudding);
            Hit(null, pudding, slash: 40f);
            TestGame.Do("wait 0.1");
            Character half = Alive("TW_BlackPudding").First();
            // A half killed by the player awards half XP, while a raised skeleton awards no XP
            // line at all.
            Assert.Contains($"[message] (corner) +{Mathf.RoundToInt(full * 0.5f)} XP (Black Pudding)", KillByPlayer(p, half));

            Assert.DoesNotContain(KillByPlayer(p, SpawnAside("TW_RaisedSkeleton")), l => l.Contains("XP"));
        }

        /// <summary>The player kills the creature within XP range; what the messages said.</summary>
        private static List<string> KillByPlayer(Player p, Character c)
        {
            // At 20 m the kill counts for XP. The first NewOutput discards earlier lines, so only
            // what the 0.5 s after the kill printed is returned.
            c.transform.position = new Vector3(20f, 0f, 0f);
            Host.NewOutput();
            Hit(p, c, fire: 100000f);
            Host.Wait(0.5f);
            return Host.NewOutput();
        }

        [Fact]
        public void MimicWearsTheChestBodyAndItsBiteRoots()
        {
            Player p = Fresh();
            Character mimic = Spawn("TW_Mimic");
            Transform body = mimic.transform.Find("TW_MimicChest");
            Assert.NotNull(body);
            // The mimic's body must be a child named TW_MimicChest with a real mesh.
            Assert.NotNull(body.GetComponentInChildren<MeshFilter>().sharedMesh);
            Assert.True(WaitFor(() => Has(p, "SE_TW_Rooted"), 10f));
            Assert.Contains("You are held fast!", MessageHud.Shown);
            Assert.Equal(150f, mimic.GetMaxHealth());
            Hit(p, mimic, fire: 10000f);
            TestGame.Do("wait 0.1");
            // The mimic has 150 max health, and when it is killed it drops between 10 and 35 coins
            // in total.
            Assert.InRange(Dropped("Coins").Sum(d => d.m_itemData.m_stack), 10, 35);   // the chest's gold
        }

        [Fact]
        public void AForestCryptChestThatIsAMimicTurnsWhenOpenedAndDropsItsItems()
        {
            Player p = Fresh();
            TestGame.WithSetting(Cfg.MimicChance, 1f, () => Sturdy(() =>
            {
                // Both spawned chests turn into mimics when opened, giving two messages and two
                // living mimics, and no bone fragments reach the inventory.
                List<string> said = TestGame.Do("spawn TreasureChest_forestcrypt 2", "interact TreasureChest_forestcrypt 2", "interact TreasureChest_forestcrypt 1");
                Assert.Equal(2, said.Count(l => l == "[message] The chest bares its teeth!"));
                Assert.Equal(2, Alive("TW_Mimic").Count);
                Assert.Equal(0, Count("BoneFragments"));
                Hit(p, Alive("TW_Mimic")[0], fire: 10000f);
                TestGame.Do("wait 0.1");
                // Killing one mimic drops the chest's items, one bone fragments pile and one flint
                // arrow pile.
                Assert.Single(Dropped("BoneFragments"));
                Assert.Single(Dropped("ArrowFlint"));
                Clear();
                // With the Mimic definition disabled, a crypt chest opens normally, and its bone
                // fragments go to the inventory.
                TestGame.WithSetting(Catalog.ById("Mimic").Enabled, false, () => TestGame.Do("spawn TreasureChest_forestcrypt", "interact TreasureChest_forestcrypt"));
                Assert.Equal(1, Count("BoneFragments"));   // it opened
            }));
        }

        // ---------------------------------------------------------------- the rules the jobs rest on

        [Fact]
        public void BestiaryNamesMatchWithoutCaseOrPrefixAndTheListShowsTheConfig()
        {
            Fresh();
            // Lookups ignore case and the TW_ prefix. The cube is shown with CR 2 and its base
            // prefab.
            Assert.StartsWith("TW_GelatinousCube - Gelatinous Cube (CR 2, built from Blob)", TestGame.Text("tw_bestiary tw_gelatinouscube"));
            Assert.Contains("  spawns: none of its own (group member / console only)", TestGame.Text("tw_bestiary BANDITCAPTAIN"));
            CreatureDef ooze = Catalog.ById("Ooze");
            TestGame.WithSetting(ooze.Enabled, false, () => TestGame.WithSetting(ooze.SpawnMultiplier, 2f, () => TestGame.WithSetting(ooze.HealthCfg, 77f, () =>
            {
                // The list row shows settings changed just now: a disabled ooze that is still
                // registered, 77 HP and spawn x2. The ' +' in the pattern allows any column
                // padding.
                Assert.Matches(@"TW_Ooze +CR 1/2 +HP +77 dmg x0\.14  registered, disabled, spawn x2", TestGame.Text("tw_bestiary"));
                Assert.Contains("registered: True, natural spawns enabled: False, spawn multiplier 2", TestGame.Text("tw_bestiary Ooze"));
            })));
        }

        [Fact]
        public void LootCommandsNeedCheatsAPlayerAndAKnownSpellAndClampTheAmount()
        {
            Player p = Fresh();
            Assert.StartsWith("Unknown spell id 'nosuchspell'. Try: ", TestGame.Text("tw_scroll nosuchspell"));
            Assert.Contains("Added: Scroll of Fireball (level 3)", TestGame.Text("tw_scroll FIREBALL"));
            // An amount of 0, and a non-numeric amount, both give 1, and 25 gives 10. Together 1 +
            // 1 + 10 makes the 12 counted below.
            Assert.Contains("Added: Potion of Healing x1", TestGame.Text("tw_potion 0"));
            Assert.Contains("Added: Potion of Healing x1", TestGame.Text("tw_potion lots"));
            Assert.Contains("Added: Potion of Healing x10", TestGame.Text("tw_potion 25"));   // tops up the stack already there
            Assert.Equal(12, Count("TW_PotionHealing"));

            // With no local player, the command reports an error. The finally puts the player back
            // even if the assertion fails.
            Player.m_localPlayer = null;
            try { Assert.Contains("Spawn into a world first.", TestGame.Text("tw_scroll fireball")); }
            finally { Player.m_localPlayer = p; }

            Inventory inv = p.GetInventory();
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList()) inv.RemoveItem(item);
            // Bronze swords are added until AddItem returns null, which leaves no free slot, so
            // the potions and the scroll are dropped on the ground.
            while (inv.AddItem("SwordBronze", 1, 1, 0, 0L, "") != null) { }
            Assert.Contains("Inventory full, dropped: Potion of Healing x2", TestGame.Text("tw_potion 2"));
            Assert.Equal(2, Dropped("TW_PotionHealing").Single().m_itemData.m_stack);
            Assert.Contains("Inventory full, dropped: Scroll of Shield (level 1)", TestGame.Text("tw_scroll shield"));
            Assert.Equal("shield", Dropped("TW_SpellScroll").Single().m_itemData.m_customData["tw_spell"]);
        }

        [Fact]
        public void AScrollStaysWhenItIsBlankAlreadyKnownOrTheWizardIsNotConfirmed()
        {
            Fresh("Human", "Wizard");
            TestGame.Do("give TW_SpellScroll");
            // A scroll from give has no spell on it, and using it leaves the scroll in place.
            Assert.Contains("[message] The scroll is blank.", TestGame.Do("use TW_SpellScroll"));
            Assert.Equal(1, Count("TW_SpellScroll"));
            TestGame.Player.GetInventory().RemoveItem(Scroll());

            // The first scroll teaches Burning Hands and is used up, and a second copy is then
            // refused as already known.
            TestGame.Do("tw_scroll burning_hands", "use TW_SpellScroll", "tw_scroll burning_hands");
            Assert.Contains("[message] You already know Burning Hands.", TestGame.Do("use TW_SpellScroll"));
            Assert.Equal(1, Count("TW_SpellScroll"));

            // A wizard who is not confirmed is refused like any other class, and the spell stays
            // unknown.
            CharacterApi.Local.Confirmed = false;
            TestGame.Do("tw_scroll fireball");
            Assert.Contains("[message] Only wizards can learn from scrolls", TestGame.Do("use TW_SpellScroll"));
            Assert.DoesNotContain("fireball", CharacterApi.Local.KnownSpells);
        }

        [Fact]
        public void DrainedStacksStopAtTheCapComeBackAfterARelogAndEndAtDeath()
        {
            Player p = Fresh();
            TestGame.Do("wait 0.2");
            float full = p.GetMaxHealth();
            TestGame.WithSetting(Cfg.DrainMaxStacks, 2, () =>
            {
                // Four drains with the cap at 2 give two stacks. Only two drain messages appear
                // among the last four shown.
                for (int i = 0; i < 4; i++) p.GetSEMan().AddStatusEffect("SE_TW_Drained".GetStableHashCode(), true, 1);
                Assert.Equal(2, TWDrain.GetStacks(p));
                Assert.Equal(2, MessageHud.Shown.TakeLast(4).Count(m => m == "Your life force is drained!"));
            });
            TestGame.Do("relog", "wait 0.2");
            p = TestGame.Player;
            Assert.True(Has(p, "SE_TW_Drained"));
            // The stacks survive the relog, so max health stays at 80%, and the tooltip states it.
            Assert.Equal(full * 0.8f, p.GetMaxHealth(), 2);
            Assert.Contains("Stacks: 2 (max health -20%)", p.GetSEMan().GetStatusEffect("SE_TW_Drained".GetStableHashCode()).GetTooltipString());

            Character greydwarf = Spawn("Greydwarf");
            greydwarf.GetSEMan().AddStatusEffect("SE_TW_Drained".GetStableHashCode(), true, 1);
            Assert.False(Has(greydwarf, "SE_TW_Drained"));   // only players are drained

            // Death sets the stacks to zero. The respawned player, found within 11 s, carries no
            // drain.
            p.OnDeath();
            Assert.Equal(0, TWDrain.GetStacks(p));
            Assert.True(WaitFor(() => TestGame.Player != p, 11f));   // the respawn comes without stacks
            Assert.False(Has(TestGame.Player, "SE_TW_Drained"));
        }

        [Fact]
        public void AParalysisIsNotExtendedAndIsFollowedByImmunity()
        {
            Player p = Fresh();
            int hash = "SE_TW_Paralyzed".GetStableHashCode();
            // The effect is added at time 0 and lasts 1 s. Adding it again at 0.6 s does not
            // restart it, so by 1.1 s it is gone.
            p.GetSEMan().AddStatusEffect(hash, true, 1, 1f);
            TestGame.Do("wait 0.6");
            p.GetSEMan().AddStatusEffect(hash, true, 1, 1f);
            TestGame.Do("wait 0.5");
            Assert.False(Has(p, "SE_TW_Paralyzed"));   // the second hit did not restart the clock
            p.GetSEMan().AddStatusEffect(hash, true, 1, 1f);
            // An add right after it ends is refused, and one made 3 s later is accepted.
            Assert.False(Has(p, "SE_TW_Paralyzed"));   // immune for 3 s after
            TestGame.Do("wait 3");
            p.GetSEMan().AddStatusEffect(hash, true, 1, 1f);
            Assert.True(Has(p, "SE_TW_Paralyzed"));
        }

        [Fact]
        public void APuddingSplitsOnlyFromSlashOrLightningWhileHealthyAndUpToTheGenerationCap()
        {
            Fresh();
            Character pudding = SpawnAside("TW_BlackPudding");
            // A blunt hit never splits the pudding. At 60 health, a 40 slash hit leaves 20, too
            // little to split.
            Hit(null, pudding, blunt: 40f);
            TestGame.Do("wait 0.1");
            Assert.Single(Alive("TW_BlackPudding"));
            pudding.SetHealth(60f);
            Hit(null, pudding, slash: 40f);             // 20 HP left: not more than PuddingSplitMinHealth
            TestGame.Do("wait 0.1");
            Assert.Single(Alive("TW_BlackPudding"));
            UnityEngine.Object.DestroyImmediate(pudding.gameObject);

            TestGame.WithSetting(SwampCfg.PuddingMaxGenerations, 1, () =>
            {
                // With the generation cap at 1, lightning splits a new pudding, but a half that is
                // hit by slash splits no further.
                Hit(null, SpawnAside("TW_BlackPudding"), lightning: 10f);
                TestGame.Do("wait 0.1");
                List<Character> halves = Alive("TW_BlackPudding");
                Assert.Equal(2, halves.Count);
                Hit(null, halves[0], slash: 10f);
                TestGame.Do("wait 0.1");
                Assert.Equal(2, Alive("TW_BlackPudding").Count);
            });
        }

        [Fact]
        public void SpawnTuningScalesFromTheDesignValuesAndKeepsOneSpawnAllowed()
        {
            Fresh();
            CreatureDef troll = Catalog.ById("Troll");
            SpawnSystem.SpawnData rule = troll.LiveSpawns.Single();
            TestGame.WithSetting(troll.SpawnMultiplier, 0f, () =>
            {
                TestGame.Do("wait 5.1");
                Assert.Equal(0f, rule.m_spawnChance);
                // Multiplier 0 sets the chance to 0 but keeps a maximum of 1.
                Assert.Equal(1, rule.m_maxSpawned);
            });
            TestGame.WithSetting(troll.SpawnMultiplier, 3f, () =>
            {
                TestGame.Do("wait 5.1");
                TestGame.Do("wait 5.1");
                Assert.Equal(15f, rule.m_spawnChance);   // 5 x 3 every time, never compounded
                // Multiplier 3 gives 3 for the maximum, from a design value of 1.
                Assert.Equal(3, rule.m_maxSpawned);
            });
        }

        [Fact]
        public void ZombiesFallToFireOrSpiritOrWhenTheChanceFails()
        {
            Player p = Fresh();
            TestGame.WithSetting(SwampCfg.ZombieFortitudeChance, 0f, () =>
            {
                // With the chance at 0, the zombie's fortitude never saves it from a killing blow.
                Character z = SpawnAside("TW_Zombie");
                Hit(p, z, slash: 1000f);
                TestGame.Do("wait 0.1");
                Assert.True(z == null);
            });
            TestGame.WithSetting(SwampCfg.ZombieFortitudeChance, 1f, () =>
            {
                Character z = SpawnAside("TW_Zombie");
                // The hit is built by hand with no attacker. A single point of spirit among 1000
                // slash is enough to defeat the fortitude.
                var hit = new HitData { m_point = z.GetCenterPoint() };
                hit.m_damage.m_slash = 1000f;
                hit.m_damage.m_spirit = 1f;
                z.Damage(hit);
                TestGame.Do("wait 0.1");
                Assert.True(z == null);
            });
        }
    }
}
