/*
 * Drives the spell system end to end through a live game session: each xUnit fact builds a
 * character with Fresh or Caster and places creatures ahead of the player with Spawn. It then
 * issues console commands through TestGame and asserts on the printed text, status effects,
 * health, positions and items. xUnit makes a new instance for every fact and calls Dispose after
 * it, so _skillsBefore only ever holds that fact's original skill levels. Dispose clears spawned
 * creatures and extra players and writes those levels back. Facts that change shared config values
 * put them back in finally blocks, so later facts start from the same settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TenthWorld.Spells;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TenthWorld.Tests
{
    /// <summary>The spells: casting every archetype through tw_cast, learning, picks, foci and the spell rules.</summary>
    public class SpellTests : IDisposable
    {
        /// <summary>
        /// The skills Caster raises to 100 and Dispose lowers again; the third entry comes from the
        /// core Faith type rather than the enum.
        /// </summary>
        private static readonly Skills.SkillType[] MagicSkills = { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic, TenthWorld.Core.Faith.Skill };
        /// <summary>
        /// Per-instance record of each skill's level before Caster raised it; the ContainsKey check
        /// in Caster keeps the first value, so a second Caster call in one fact never records 100
        /// as the original.
        /// </summary>
        private readonly Dictionary<Skills.SkillType, float> _skillsBefore = new Dictionary<Skills.SkillType, float>();

        /// <summary>Leaves the world as other tests expect it: no creatures or other players of ours, the skills as they were.</summary>
        public void Dispose()
        {
            // Runs before the skills are restored; it removes everything the fact spawned so no
            // creature or ally survives into the next fact.
            ClearWorld();
            // Writes the remembered levels onto whatever Player TestGame.Player is at the end; the
            // loop does nothing when the fact never called Caster.
            foreach (var kv in _skillsBefore) TestGame.Player.GetSkills().GetSkill(kv.Key).m_level = kv.Value;
        }

        private static void ClearWorld()
        {
            // ToList takes a snapshot first, so destroying characters never disturbs the sequence
            // being iterated; the null check skips characters Unity has already destroyed.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).ToList())
                Object.DestroyImmediate(c.gameObject);
            // Removes extra Player objects such as the ally in the healing and Revivify facts, and
            // keeps only the test's own local player.
            foreach (Player other in Player.GetAllPlayers().Where(p => p != TestGame.Player).ToList())
                Object.DestroyImmediate(other.gameObject);
        }

        // ---- setup: a fresh local player and character, creatures placed in front of it ----

        /// <summary>Where the spell tests stand: open ground away from what other tests build near the spawn point.</summary>
        private static readonly Vector3 Field = new Vector3(700f, 0f, 700f);

        /// <summary>A new local player (the spell session resets) out in the field, no creatures about, a new character.</summary>
        private static Player Fresh(string race, string cls, int level = 1)
        {
            // Relog comes first because it replaces TestGame.Player; clearing and creating the
            // character afterwards acts on the new player and its reset spell session.
            Player player = Relog();
            ClearWorld();
            Game.m_localDamgeTakenRate = 1f;                                   // normal difficulty
            // The character is created on the player Relog just made, at level 1 with the given
            // race and class.
            TestGame.NewCharacter(race, cls);
            // Level 1 is the starting level, so the level command only runs when a higher one is
            // asked for.
            if (level > 1) TestGame.Do("tw_setlevel " + level);
            // Refills health after the level change so every fact starts at the full maximum that
            // level gives.
            player.SetHealth(player.GetMaxHealth());
            return player;
        }

        /// <summary>The local player logs in again (a new Player: the spell session resets) and walks out to the field.</summary>
        private static Player Relog()
        {
            // The relog command replaces the local player, so TestGame.Player is read only after
            // it.
            TestGame.Do("relog");
            Player player = TestGame.Player;
            // Both the transform and the physics body are moved so the two agree on the field
            // position; identity rotation makes forward point along +Z, which Spawn relies on.
            player.transform.position = Field;
            player.transform.rotation = Quaternion.identity;
            player.m_body.position = Field;
            // A short wait lets a frame pass so the new position takes effect before spells or
            // spawns use it.
            TestGame.Do("wait 0.05");
            return player;
        }

        /// <summary>A high-level caster of this class with its spells learned, a top staff in hand and trained skills
        /// (so the save DC is at its highest and a save succeeds one time in twenty).</summary>
        private Player Caster(string cls, params string[] spells)
        {
            // Level 20 gives the highest spell level, so every spell the facts learn can be cast.
            Player player = Fresh("Human", cls, 20);
            // tw_learn adds spells regardless of class list or picks, which is why a Wizard caster
            // can also hold cleric and druid spells.
            foreach (string spell in spells) TestGame.Do("tw_learn " + spell);
            // Equips a staff so casts pass the focus check that RefusedCastsSayWhy shows failing
            // without one.
            Hold("TW_StaffAshwood");
            foreach (Skills.SkillType skill in MagicSkills)
            {
                // Only the first raise of a skill records its level, keeping the true original for
                // Dispose.
                if (!_skillsBefore.ContainsKey(skill)) _skillsBefore[skill] = player.GetSkills().GetSkillLevel(skill);
                player.GetSkills().GetSkill(skill).m_level = 100f;
            }
            return player;
        }

        /// <summary>Puts an item of that prefab in the inventory and uses it (equipment is equipped).</summary>
        private static ItemDrop.ItemData Hold(string prefab, int quality = 1)
        {
            Player player = TestGame.Player;
            // Adds one item of the prefab at the given quality; each call adds a new item, so
            // holding twice leaves two in the inventory.
            ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, 1, quality, 0, 0L, "");
            // Using the item equips it when it is equipment, which makes it the hand item the
            // focus check sees.
            player.UseItem(null, item, true);
            return item;
        }

        /// <summary>A creature of that prefab at a distance in front of the player (and to its right);
        /// a still one has its AI off and stands like a target.</summary>
        private static Character Spawn(string prefab, float distance, float right = 0f, bool still = true)
        {
            Player player = TestGame.Player;
            // Worked example: with Relog's identity rotation at the field, distance 12 and right 3
            // give (703, 0, 712), i.e. 12 m along +Z and 3 m along +X.
            Vector3 at = player.transform.position + player.transform.forward * distance + player.transform.right * right;
            // The creature faces back toward the player, so the player stays in front of it.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.LookRotation(-player.transform.forward));
            // A still creature needs a MonsterAI on its prefab; with AI off it neither moves nor
            // attacks, so distances and hits stay as placed.
            if (still) go.GetComponent<MonsterAI>().enabled = false;
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so only lights active in
        /// the scene are kept.
        /// </summary>
        private static Light[] Lights() => Resources.FindObjectsOfTypeAll<Light>().Where(l => l.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// A null character counts as not having the effect; names are hashed with
        /// GetStableHashCode, as everywhere else in these facts.
        /// </summary>
        private static bool Has(Character c, string effect) => c != null && c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>
        /// A destroyed or dead creature counts as hurt, so a spell that kills outright still passes
        /// the check.
        /// </summary>
        private static bool Hurt(Character c) => c == null || c.IsDead() || c.GetHealth() < c.GetMaxHealth();

        /// <summary>Casts with full stamina and waits; returns what the console and messages showed.</summary>
        private static string Cast(string spell, float wait = 1f)
        {
            // Refilling stamina first means a cast is never refused for stamina, so any refusal
            // comes from the spell rules.
            TestGame.Player.AddStamina(TestGame.Player.GetMaxStamina());
            // The invariant culture keeps the wait as 1.2 rather than 1,2 under a comma-decimal
            // locale, so the console parses it.
            return TestGame.Text("tw_cast " + spell, "wait " + wait.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Casts until the effect shows (a save may negate a cast), waiting out each cast and its cooldown.</summary>
        private static string CastUntil(string spell, Func<bool> landed, float wait = 2f)
        {
            // Accumulates the text of every cast so the caller can check that at least one of them
            // began.
            string text = "";
            // The check runs before each cast, so once the effect lands no further cast is made;
            // after eight casts the loop stops and the caller's assertion reports the failure.
            for (int i = 0; i < 8 && !landed(); i++) text += Cast(spell, wait);
            return text;
        }

        /// <summary>Spell points left, as tw_slots shows them.</summary>
        private static int Points() => int.Parse(TestGame.Text("tw_slots").Split("spell points: ")[1].Split('/')[0]);

        // ---- the cast pipeline ----

        [Fact]
        public void CastResolvesOnALaterFrameAndCostsStamina()
        {
            // The 8 m troll stands well inside Fire Bolt's reach, so it must be hit once the cast
            // resolves.
            Player player = Caster("Wizard", "fire_bolt");
            Character troll = Spawn("Troll", 8f);
            float stamina = player.GetStamina();
            // Text runs the command without waiting, so what follows observes the moment right
            // after the cast starts.
            Assert.Contains("Casting Fire Bolt.", TestGame.Text("tw_cast fire_bolt"));
            Assert.InRange(stamina - player.GetStamina(), 5.5f, 6f);         // 6 + 2 x level 0
            Assert.Equal(troll.GetMaxHealth(), troll.GetHealth());           // still in its cast time
            // One second covers both the cast time and the bolt's flight over 8 m.
            TestGame.Do("wait 1");
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
            Assert.True(Has(troll, "SE_TW_Ignited"));                        // the level-2 unlock: burning
        }

        /// <summary>
        /// Each refusal is reached in order, and the waits between steps are chosen so exactly one
        /// rule blocks each cast.
        /// </summary>
        [Fact]
        public void RefusedCastsSayWhy()
        {
            // A level-1 wizard with no staff and no known spells, so the first refusals are
            // unknown spell and missing focus.
            Fresh("Human", "Wizard");
            Assert.Contains("usage: tw_cast <spell>", TestGame.Text("tw_cast bogus"));
            Assert.Contains("You do not know Magic Missile.", TestGame.Text("tw_cast magic_missile"));
            // Two first-level spells and three cantrips; Fire Bolt, Light and Shocking Grasp are
            // cantrips, as their costless casting in other facts shows.
            TestGame.Do("tw_pick magic_missile", "tw_pick shield", "tw_pick shocking_grasp", "tw_pick light", "tw_pick fire_bolt");
            Assert.Contains("You need a focus in hand to cast Magic Missile.", TestGame.Text("tw_cast magic_missile"));
            Hold("TW_StaffWood");
            // Fresh cleared all creatures, so a touch spell finds nothing within reach.
            Assert.Contains("No creature within reach.", TestGame.Text("tw_cast shocking_grasp"));
            Assert.Contains("Casting Shield.", TestGame.Text("tw_cast shield"));              // no cast time
            Assert.Contains("Not ready yet.", TestGame.Text("tw_cast magic_missile"));       // the global cooldown
            // The 0.7 s wait outlasts the global cooldown Shield started, so Fire Bolt is accepted
            // and starts its cast time.
            Assert.Contains("Casting Fire Bolt.", TestGame.Text("wait 0.7", "tw_cast fire_bolt"));
            Assert.Contains("You are already casting.", TestGame.Text("tw_cast light"));     // its cast time
            // Another 0.7 s ends Fire Bolt's cast, but casting one cantrip leaves every cantrip
            // recovering for a while.
            Assert.Contains("Cantrips are recovering.", TestGame.Text("wait 0.7", "tw_cast shocking_grasp"));
            // Cast waits 0.7 s after starting, so the next Light attempt falls inside Light's own
            // cooldown.
            Assert.Contains("Casting Light.", Cast("light", 0.7f));
            Assert.Matches(@"Light is not ready \(\d\.\d s\)\.", TestGame.Text("tw_cast light"));   // its own cooldown
            // At 2 points each, the level-1 pool goes 4, 2, 0, which the message on the third
            // attempt confirms.
            for (int i = 0; i < 2; i++) Assert.Contains("Casting Magic Missile.", Cast("magic_missile", 1.1f));
            Assert.Contains("Not enough spell points: Magic Missile costs 2, you have 0.", TestGame.Text("tw_cast magic_missile"));
            // Resetting removes the character, which every later cast check reports before any
            // other rule.
            TestGame.Do("tw_reset confirm");
            Assert.Contains("You have no character yet.", TestGame.Text("tw_cast fire_bolt"));
        }

        /// <summary>
        /// Hold Person pays its points when the cast starts and refunds them only if the spell
        /// finds no target when it lands.
        /// </summary>
        [Fact]
        public void CastThatFindsNothingWhenItLandsIsRefunded()
        {
            Caster("Wizard", "hold_person");
            Character brute = Spawn("GoblinBrute", 6f);
            // Spell points before the cast, parsed from tw_slots.
            int before = Points();
            Assert.Contains("Casting Hold Person.", TestGame.Text("tw_cast hold_person"));
            // Paid at once on starting the cast, before the spell lands.
            Assert.Equal(before - 3, Points());
            Object.DestroyImmediate(brute.gameObject);                        // gone before the spell lands
            // The refusal message appears when the cast resolves, during the wait.
            Assert.Contains("Hold Person needs a humanoid target.", TestGame.Text("wait 1"));
            // The full cost comes back, so the pool matches its value before the cast.
            Assert.Equal(before, Points());
            Spawn("GoblinBrute", 6f);
            Assert.Contains("Casting Hold Person.", TestGame.Text("tw_cast hold_person"));   // no cooldown left either
        }

        // ---- learning and picks ----

        [Fact]
        public void LearnCheatAddsAnySpell()
        {
            // A Fighter has no spell list, which shows that the learn command ignores class.
            Fresh("Human", "Fighter");
            Assert.Contains("Learned Fireball.", TestGame.Text("tw_learn fireball"));
            // The lookup ignores case, so the capitalised name finds the spell already known.
            Assert.Contains("You already know Fireball.", TestGame.Text("tw_learn Fireball"));
            // An unknown spell name falls back to the usage text rather than an error.
            Assert.Contains("usage: tw_learn <spell>", TestGame.Text("tw_learn nothing_such"));
            TestGame.Do("tw_reset confirm");
            Assert.Contains("You have no character yet.", TestGame.Text("tw_learn fireball"));
        }

        [Fact]
        public void PicksSpendOnTheClassListIntoTheSpellBar()
        {
            // A level-1 wizard starts with three cantrip picks and three spell picks and can cast
            // up to 1st level.
            Fresh("Human", "Wizard");
            string list = TestGame.Text("tw_pick");
            Assert.Contains("picks left: 3 cantrip(s), 3 spell(s)", list);
            Assert.Contains("magic_missile", list);
            // The pick list only names spells the character could pick now, so the 3rd-level
            // Fireball is absent.
            Assert.DoesNotContain("fireball", list);
            Assert.Contains("Fireball needs 3rd-level spells (you can cast up to 1st).", TestGame.Text("tw_pick fireball"));
            // The class list check applies to picks only; the learn command skips it.
            Assert.Contains("Cure Wounds is not on your class spell list.", TestGame.Text("tw_pick cure_wounds"));
            Assert.Contains("Learned Magic Missile.", TestGame.Text("tw_pick magic_missile"));
            Assert.Contains("You already know Magic Missile.", TestGame.Text("tw_pick magic_missile"));
            Assert.Contains("Learned Shield.", TestGame.Text("tw_pick shield"));
            Assert.Contains("Learned Sleep.", TestGame.Text("tw_pick sleep"));
            // Three spell picks are spent, so a fourth 1st-level spell is refused.
            Assert.Contains("You have no spell picks left.", TestGame.Text("tw_pick thunderwave"));
            // Picked spells fill the spell bar in the order picked; only the first three slots are
            // compared.
            Assert.Equal(new[] { "magic_missile", "shield", "sleep" }, TenthWorld.Core.CharacterApi.Local.SpellBar.Take(3));
        }

        // ---- balance printout, staff reference and fit ----

        [Fact]
        public void PowerPrintoutGrowsWithSkillAndLevel()
        {
            // With no character the printout falls back to defaults, which the next assertions
            // check.
            TestGame.Do("tw_reset confirm");
            string text = TestGame.Text("tw_power fireball 9");
            Assert.Contains("Fireball: level 3 spell, Elemental Magic | character level 9", text);
            Assert.Contains("no character: MAG 10, no class bonuses", text);
            // Collects the fire damage printed for each skill step; there must be three, rising
            // with skill.
            int[] values = System.Text.RegularExpressions.Regex.Matches(text, @"skill +\d+: (\d+) fire").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(3, values.Length);
            Assert.True(values[0] < values[1] && values[1] < values[2]);
            int[] dcs = System.Text.RegularExpressions.Regex.Matches(text, @"save DC (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // For instance, skill 50 would give 8 + 50 / 25 = 10 under that rule.
            Assert.Equal(new[] { 8, 10, 12 }, dcs);                            // 8 + one per 25 skill levels
            // The skill-0 value at character level 1 must be below the skill-0 value at level 9,
            // so damage grows with level too.
            int atLevel1 = int.Parse(System.Text.RegularExpressions.Regex.Match(TestGame.Text("tw_power fireball 1"), @"skill +0: (\d+)").Groups[1].Value);
            Assert.True(atLevel1 < values[0]);
            // Fireball is a 3rd-level spell, which a level-1 character can't cast yet, and the
            // printout says so.
            Assert.Contains("not available at this level yet", TestGame.Text("tw_power fireball 1"));
            Assert.Contains("beams at this level: 3", TestGame.Text("tw_power eldritch_blast 11"));
            Assert.Contains("usage: tw_power <spell> [level]", TestGame.Text("tw_power nothing_such"));
        }

        [Fact]
        public void StaffReferenceIsExported()
        {
            Fresh("Human", "Wizard");
            string text = TestGame.Text("tw_focus exportref");
            Assert.Contains("Staff bounds and attachment reference written to ", text);
            // The path is whatever follows the phrase in the command's reply, trimmed of
            // surrounding whitespace.
            string path = text.Split("written to ")[1].Trim();
            string file = File.ReadAllText(path);
            // The reference file names the prefab the staff bounds were taken from and how many
            // meshes it holds.
            Assert.Contains("source_prefab = StaffShield", file);
            Assert.Contains("mesh_count = 1", file);
            Assert.Contains("usage: tw_focus exportref | fit", TestGame.Text("tw_focus"));
        }

        [Fact]
        public void StaffFitTunesTheHeldStaff()
        {
            Fresh("Human", "Wizard");
            // The fit command only works on the staff currently held, so it is refused before
            // Hold.
            Assert.Contains("Hold the Wood Staff to tune its fit.", TestGame.Text("tw_focus fit Wood 0.1 0 0 0 90 0"));
            Hold("TW_StaffWood");
            // Arguments after the name are three offset values, three more values and an optional
            // scale; here the scale is 1.2.
            Assert.Contains("Wood Staff fit updated and saved.", TestGame.Text("tw_focus fit Wood 0.1 0 0 0 90 0 1.2"));
            SpellFocus.TierConfig wood = SpellFocus.Tiers.Single(t => t.Prefab == "TW_StaffWood");
            // The first three numbers become the tier's fit offset, read back from its config
            // entry.
            Assert.Equal(new Vector3(0.1f, 0f, 0f), wood.FitOffset.Value);
            Assert.Equal(1.2f, wood.FitScale.Value);
            Assert.Contains("Unknown staff name: Bogus", TestGame.Text("tw_focus fit Bogus 0 0 0 0 0 0"));
            // Two numbers are too few for any form of the command, so it answers with usage.
            Assert.Contains("usage: tw_focus fit", TestGame.Text("tw_focus fit Wood 1 2"));
            // The fit is saved with the tier config, so zero offsets and scale 1 are written back
            // for later facts.
            TestGame.Do("tw_focus fit Wood 0 0 0 0 0 0 1");
        }

        // ---- spell points and concentration ----

        [Fact]
        public void SpellPointsPayByLevelFromTheSlotPool()
        {
            // A level-5 wizard can cast up to 3rd-level spells, enough to try every cost step.
            Fresh("Human", "Wizard", 5);
            Hold("TW_StaffBarkwood");
            TestGame.Do("tw_learn fire_bolt", "tw_learn magic_missile", "tw_learn misty_step", "tw_learn fireball");
            Assert.Contains("spell points: 37/37, spells up to 3rd level", TestGame.Text("tw_slots"));   // 5x2 + 4x3 + 3x5 (a wizard's extra slot a level)
            // One spell of each level from cantrip to 3rd: cantrips cost nothing, and costs rise
            // 2, 3, 5 for levels 1 to 3.
            foreach (var (spell, cost) in new[] { ("fire_bolt", 0), ("magic_missile", 2), ("misty_step", 3), ("fireball", 5) })
            {
                int before = Points();
                Assert.Contains("Casting", TestGame.Text("tw_cast " + spell));
                Assert.Equal(before - cost, Points());
                // Waiting two seconds between casts clears cast time and cooldown, so each cast in
                // the loop is accepted.
                TestGame.Do("wait 2");
            }
            // A long rest refills the pool to its maximum.
            TestGame.Do("tw_longrest");
            Assert.Equal(37, Points());

            Fresh("Tiefling", "Fighter");                                      // no spell points: Infernal Legacy pays once
            Assert.Contains("spell points: none", TestGame.Text("tw_slots"));
            // The first Hellish Rebuke is paid by the racial trait rather than by points.
            Assert.Contains("Casting Hellish Rebuke.", Cast("hellish_rebuke"));
            // The free cast is used up, and with no spell points the second cast is refused.
            Assert.Contains("Hellish Rebuke needs 1st-level spells.", TestGame.Text("tw_cast hellish_rebuke"));
        }

        [Fact]
        public void ConcentrationHoldsOneSpellAndBreaks()
        {
            // Bless and Spirit Guardians both hold concentration, so only one can run at a time.
            Player player = Caster("Cleric", "bless", "spirit_guardians");
            Cast("bless");
            Assert.True(Has(player, "SE_TW_Bless"));
            Cast("spirit_guardians");                                          // a second concentration ends the first
            Assert.False(Has(player, "SE_TW_Bless"));
            // Spirit Guardians places two guardian creatures, counted by prefab name.
            Assert.Equal(2, Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == "TW_SpiritGuardian"));

            SpellCfg.ConcMax.Value = 0f;                                       // any hurt now breaks it
            SpellCfg.ConcMin.Value = 0f;
            try
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                // Only messages shown after this point are searched, so earlier ones cannot
                // satisfy the check.
                int shown = MessageHud.Shown.Count;
                // A 5 blunt hit is enough, since both concentration bounds are now zero.
                player.Damage(hit);
                TestGame.Do("wait 0.5");
                Assert.Contains(MessageHud.Shown.Skip(shown), m => m.Contains("Concentration broken: Spirit Guardians"));
                // Breaking concentration removes the guardians; only living ones are counted.
                Assert.Equal(0, Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "TW_SpiritGuardian"));
            }
            finally { SpellCfg.ConcMax.Value = 0.95f; SpellCfg.ConcMin.Value = 0.1f; }
        }

        // ---- the damage and control archetypes ----

        [Fact]
        public void BoltsAndProjectilesFlyAndHit()
        {
            // Guiding Bolt, Scorching Ray and Eldritch Blast, each tried at 12 m against still
            // targets.
            Caster("Wizard", "guiding_bolt", "scorching_ray", "eldritch_blast");
            foreach (string spell in new[] { "scorching_ray", "eldritch_blast" })
            {
                // A fresh troll for each spell, so a hit from the previous spell can't pass the
                // check.
                Character troll = Spawn("Troll", 12f);
                Assert.Contains("Casting", TestGame.Text("tw_cast " + spell, "wait 2"));
                // The spell name is the failure message, showing which spell missed.
                Assert.True(Hurt(troll), spell);
                Object.DestroyImmediate(troll.gameObject);
            }
            // A separate target, since Guiding Bolt is also checked for the mark it leaves.
            Character marked = Spawn("Abomination", 12f);
            TestGame.Do("tw_cast guiding_bolt", "wait 2");
            Assert.True(Hurt(marked));
            Assert.True(Has(marked, "SE_TW_Guided"));                          // the next hit is empowered
        }

        [Fact]
        public void HomingDartsFollowAMovingTarget()
        {
            Caster("Wizard", "magic_missile");
            // At 36 m the darts are still flying when the troll moves, so only darts that turn
            // toward it can hit.
            Character troll = Spawn("Troll", 36f);
            TestGame.Do("tw_cast magic_missile", "wait 0.8");                 // all three darts are in the air
            // Moving the troll 4 m sideways mid-flight takes it off the line the darts were
            // launched on.
            troll.transform.position += TestGame.Player.transform.right * 4f;
            TestGame.Do("wait 1.5");
            Assert.True(Hurt(troll));
        }

        [Fact]
        public void FireballBurstsOnTerrain()
        {
            Caster("Wizard", "fireball");
            // A box on the terrain layer that the fireball treats as ground to burst on.
            var wall = new GameObject("rock", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
            // Worked example: the rock stands 14 m ahead, and the troll 12 m ahead and 3 m right,
            // 2 m short of it and to the side.
            wall.transform.position = TestGame.Player.transform.position + TestGame.Player.transform.forward * 14f;
            // Twenty metres wide, so the fireball's straight flight path meets it.
            wall.GetComponent<BoxCollider>().size = new Vector3(20f, 6f, 1f);
            Character beside = Spawn("Troll", 12f, 3f);                       // out of the flight path, by the rock
            try
            {
                Assert.Contains("Casting Fireball.", TestGame.Text("tw_cast fireball", "wait 2"));
                Assert.True(Hurt(beside));
            }
            finally { Object.DestroyImmediate(wall); }
        }

        [Fact]
        public void InstantAreaLineAndTouchSpellsHitAndApplyRiders()
        {
            // Ten instant, area, line and touch spells, each with the distance at which it is
            // cast.
            Player player = Caster("Wizard", "ray_of_frost", "shocking_grasp", "acid_splash", "sacred_flame", "vicious_mockery",
                "burning_hands", "thunderwave", "lightning_bolt", "call_lightning", "vampiric_touch");
            // The distances match each spell's reach: touch spells at 2 m, short cones and waves
            // at 2 to 3 m, ranged spells at 8 to 10 m; a null rider means no status is expected.
            var cases = new (string spell, float distance, string rider)[]
            {
                ("ray_of_frost", 8f, "SE_TW_Slowed"), ("shocking_grasp", 2f, null), ("acid_splash", 8f, "SE_TW_Corroded"),
                ("sacred_flame", 8f, null), ("vicious_mockery", 8f, "SE_TW_Mocked"), ("burning_hands", 3f, "SE_TW_Ignited"),
                ("thunderwave", 2f, null), ("lightning_bolt", 10f, null), ("call_lightning", 8f, null), ("vampiric_touch", 2f, null),
            };
            foreach (var (spell, distance, rider) in cases)
            {
                // A relog per case resets cooldowns and concentration, so each spell is cast from
                // a clean session.
                Relog();
                // The staff is held again for the new player Relog made.
                Hold("TW_StaffAshwood");
                Character brute = Spawn("Abomination", distance);
                // Relog replaced the player, so the variable must be refreshed before health is
                // set.
                player = TestGame.Player;
                // Ten health leaves room for Vampiric Touch's healing to show.
                player.SetHealth(10f);
                // Casting repeats until the target is hurt, since a save may negate some casts.
                Assert.Contains("Casting", CastUntil(spell, () => Hurt(brute)));
                Assert.True(Hurt(brute), spell);
                if (rider != null) Assert.True(Has(brute, rider), spell + " " + rider);
                if (spell == "vampiric_touch") Assert.True(player.GetHealth() > 10f);   // half the damage comes back
                // The target is removed so the next case's creature is the only one hit.
                Object.DestroyImmediate(brute.gameObject);
            }
        }

        [Fact]
        public void ControlSpellsStopOrTurnCreatures()
        {
            Caster("Wizard", "sleep", "hold_person", "fear", "counterspell");
            // This goblin moves on its own, so standing still afterwards shows the sleep, not a
            // disabled AI.
            Character sleeper = Spawn("Goblin", 8f, 0f, still: false);
            TestGame.Do("tw_cast sleep", "wait 1");
            Assert.True(Has(sleeper, "SE_TW_Asleep"));
            Assert.True(sleeper.GetComponent<MonsterAI>().IsSleeping());
            // Its position is taken while asleep and compared one second later.
            Vector3 at = sleeper.transform.position;
            TestGame.Do("wait 1");
            Assert.Equal(at, sleeper.transform.position);                      // its AI stands still
            var wake = new HitData();
            wake.m_damage.m_blunt = 5f;
            // Any damage ends the sleep.
            sleeper.Damage(wake);
            TestGame.Do("wait 0.1");
            Assert.False(Has(sleeper, "SE_TW_Asleep"));                        // a hurt sleeper wakes
            Assert.False(sleeper.GetComponent<MonsterAI>().IsSleeping());
            Object.DestroyImmediate(sleeper.gameObject);

            Character brute = Spawn("GoblinBrute", 8f, 0f, still: false);
            // Repeated because a successful save negates Hold Person.
            CastUntil("hold_person", () => Has(brute, "SE_TW_Held"));
            Assert.True(Has(brute, "SE_TW_Held"));
            at = brute.transform.position;
            TestGame.Do("wait 1");
            // The held brute's AI is on, yet it doesn't move.
            Assert.Equal(at, brute.transform.position);
            Object.DestroyImmediate(brute.gameObject);

            Character scared = Spawn("Goblin", 5f, 0f, still: false);
            // One second between casts; the frightened goblin's distance is only measured once the
            // effect lands.
            CastUntil("fear", () => Has(scared, "SE_TW_Frightened"), 1f);
            Assert.True(Has(scared, "SE_TW_Frightened"));
            float before = Vector3.Distance(scared.transform.position, TestGame.Player.transform.position);
            TestGame.Do("wait 1");
            // Moving away from the player in one second shows that fear makes it flee.
            Assert.True(Vector3.Distance(scared.transform.position, TestGame.Player.transform.position) > before);   // it flees
            Object.DestroyImmediate(scared.gameObject);

            // A still shaman, so silence and its attack refusal are checked without it moving.
            Character shaman = Spawn("Greydwarf_Shaman", 8f);
            TestGame.Do("tw_cast counterspell", "wait 0.5");
            Assert.True(Has(shaman, "SE_TW_Silenced"));
            Assert.False(((Humanoid)shaman).StartAttack(TestGame.Player, false));   // no spell attacks while silenced
        }

        [Fact]
        public void HuntersMarkJumpsWhenItsPreyDies()
        {
            Caster("Ranger", "hunters_mark");
            // A second goblin 8 m ahead and 2 m right, where the mark can jump to.
            Character prey = Spawn("Goblin", 6f);
            Character next = Spawn("Goblin", 8f, 2f);
            TestGame.Do("tw_cast hunters_mark", "wait 0.5");
            Assert.True(Has(prey, "SE_TW_HuntersMark"));
            var hit = new HitData();
            hit.m_damage.m_blunt = 10f;
            // The player is set as attacker so the mark's bonus damage applies to this hit.
            hit.SetAttacker(TestGame.Player);
            prey.Damage(hit);
            // With 10 blunt dealt, more than 10 lost means the mark added damage.
            Assert.True(prey.GetMaxHealth() - prey.GetHealth() > 10f);          // the mark adds to every hit on the prey
            // Setting health to zero kills the prey, which is what moves the mark.
            prey.SetHealth(0f);
            TestGame.Do("wait 0.5");
            Assert.True(Has(next, "SE_TW_HuntersMark"));
        }

        [Fact]
        public void ShillelaghStrengthensClubHits()
        {
            // A level-5 druid without Caster: no staff, no raised skills, no learned spells beyond
            // its own.
            Player player = Fresh("Human", "Druid", 5);
            Hold("Club");
            // At 1.5 m the troll is within club reach of the attack command.
            Character troll = Spawn("Troll", 1.5f);
            TestGame.Do("attack", "wait 1");
            // The damage of a plain club hit, the baseline for the buffed one.
            float plain = troll.GetMaxHealth() - troll.GetHealth();
            Assert.True(plain > 0f);
            Assert.Contains("Casting Shillelagh.", Cast("shillelagh"));        // a Druid's own cantrip, no focus needed
            // Health is reset so the second hit's damage is measured from full again.
            troll.SetHealth(troll.GetMaxHealth());
            TestGame.Do("attack", "wait 1");
            Assert.True(troll.GetMaxHealth() - troll.GetHealth() > plain);
        }

        [Fact]
        public void GroundZonesTickWhileTheCasterLives()
        {
            // Three ground zones: Entangle, Moonbeam and Spiritual Weapon.
            Caster("Druid", "entangle", "moonbeam", "spiritual_weapon");
            Character rooted = Spawn("Troll", 8f);
            rooted.SetMaxHealth(3000f);                                        // it outlives the thorns of every cast until one roots it
            rooted.SetHealth(3000f);
            // Entangle is recast until the troll is restrained, since a save may spare it.
            CastUntil("entangle", () => Has(rooted, "SE_TW_Restrained"), 2.5f);
            Assert.True(Has(rooted, "SE_TW_Restrained"));
            Assert.True(Hurt(rooted));                                         // the thorns of the level-2 unlock

            Character lit = Spawn("Abomination", 8f, 4f);
            // The player turns to face the second target, 8 m ahead and 4 m right, so Moonbeam is
            // aimed at it.
            TestGame.Player.transform.rotation = Quaternion.LookRotation(lit.transform.position - TestGame.Player.transform.position);
            // The short wait lets the new facing take effect before the cast.
            TestGame.Do("wait 0.1", "tw_cast moonbeam", "wait 1");
            float first = lit.GetHealth();
            Assert.True(first < lit.GetMaxHealth());
            lit.transform.position += Vector3.right * 5f;                     // the beam follows its target
            TestGame.Do("wait 2");
            // The beam kept hurting the target after it moved 5 m, so the beam moved with it.
            Assert.True(lit.GetHealth() < first);

            // Both earlier targets go, so Spiritual Weapon only has the near one to strike.
            Object.DestroyImmediate(rooted.gameObject);
            Object.DestroyImmediate(lit.gameObject);
            Character near = Spawn("Abomination", 3f);
            TestGame.Do("tw_cast spiritual_weapon", "wait 1");
            Assert.Equal(near.GetMaxHealth(), near.GetHealth());              // the first strike comes a full interval later
            TestGame.Do("wait 1.5");
            // Health after the first strike, the baseline for the second.
            float struck = near.GetHealth();
            Assert.True(struck < near.GetMaxHealth());
            TestGame.Do("wait 2");
            // A second strike within two more seconds shows that it keeps ticking.
            Assert.True(near.GetHealth() < struck);
        }

        // ---- buffs, heals, items, summons, movement, light, revivify ----

        [Fact]
        public void BuffsPutTheirStatusOnTheCaster()
        {
            // Each buff spell with the status effect it must put on the caster.
            var buffs = new (string spell, string effect)[]
            {
                ("shillelagh", "SE_TW_Shillelagh"), ("mage_armor", "SE_TW_MageArmor"), ("shield", "SE_TW_Shield"),
                ("hellish_rebuke", "SE_TW_HellishRebuke"), ("bless", "SE_TW_Bless"), ("shield_of_faith", "SE_TW_ShieldOfFaith"),
                ("invisibility", "SE_TW_Invisibility"), ("barkskin", "SE_TW_Barkskin"), ("haste", "SE_TW_Haste"),
                ("aid", "SE_TW_Aid"), ("lesser_restoration", "SE_TW_Restoration"),
            };
            // A Wizard learns all of them through the learn command, whatever their class.
            Player player = Caster("Wizard", buffs.Select(b => b.spell).ToArray());
            foreach (var (spell, effect) in buffs)
            {
                // Burning is added first so Lesser Restoration has something to cleanse.
                if (spell == "lesser_restoration") player.GetSEMan().AddStatusEffect("Burning".GetStableHashCode());
                // The 1.2 s wait lets each cast finish and its cooldown pass before the next.
                Assert.Contains("Casting", Cast(spell, 1.2f));
                StatusEffect se = player.GetSEMan().GetStatusEffect(effect.GetStableHashCode());
                Assert.True(se != null, spell);
                // The tooltip must not be empty.
                Assert.False(string.IsNullOrEmpty(se.GetTooltipString()), spell);
                // A $ left after localising the name would mean a translation key without a text.
                Assert.DoesNotContain("$", Localization.instance.Localize(se.m_name));
            }
            Assert.True(player.GetMaxHealth() > 85f);                          // Aid raised the maximum
            Assert.False(Has(player, "Burning"));                              // restoration cleansed it
            // Adding Burning straight after restoration must fail.
            player.GetSEMan().AddStatusEffect("Burning".GetStableHashCode());
            Assert.False(Has(player, "Burning"));                              // and wards against it for a while
        }

        [Fact]
        public void ShieldTakesOneHitAndRebukeBurnsTheAttacker()
        {
            Player player = Caster("Warlock", "shield", "hellish_rebuke");
            // Shield is up before any enemy is near.
            TestGame.Do("tw_cast shield", "wait 0.2");
            // An active goblin 2 m away, close enough to strike during the wait.
            Character goblin = Spawn("Goblin", 2f, 0f, still: false);
            float health = player.GetHealth();
            TestGame.Do("wait 0.6");
            // The goblin's hit cost no health, so Shield absorbed it.
            Assert.Equal(health, player.GetHealth());
            // Shield takes one hit, so the effect is gone afterwards.
            Assert.False(Has(player, "SE_TW_Shield"));
            Assert.Contains("Casting Hellish Rebuke.", Cast("hellish_rebuke", 2.5f));   // its next hit burns it
            // The goblin was hurt by the rebuke, since the player never struck it.
            Assert.True(Hurt(goblin));
        }

        [Fact]
        public void HealsMendTheCasterAndAllies()
        {
            Player player = Caster("Cleric", "cure_wounds", "mass_healing_word");
            // The ally stands 2 m ahead, where the player is aiming.
            Player ally = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), player.transform.position + player.transform.forward * 2f, Quaternion.identity).GetComponent<Player>();
            // Both start at 10 health so any healing shows.
            ally.SetMaxHealth(100f);
            ally.SetHealth(10f);
            player.SetHealth(10f);
            TestGame.Do("tw_cast cure_wounds", "wait 1");
            Assert.True(ally.GetHealth() > 10f);                               // the aimed ally
            // Cure Wounds aimed at the ally heals only the ally, not the caster.
            Assert.Equal(10f, player.GetHealth());
            ally.SetHealth(10f);
            // The first wait clears Cure Wounds' cooldown before Mass Healing Word.
            TestGame.Do("wait 1", "tw_cast mass_healing_word", "wait 1");
            Assert.True(ally.GetHealth() > 10f);
            // Mass Healing Word heals both caster and ally.
            Assert.True(player.GetHealth() > 10f);
        }

        [Fact]
        public void GoodberriesAreMadeAndHealOverTime()
        {
            Player player = Caster("Druid", "goodberry");
            Assert.Contains("Created 10 Goodberries.", TestGame.Text("tw_cast goodberry", "wait 1"));
            // Exactly one stack of berries must exist; the name only has to start with the berry
            // prefab name.
            ItemDrop.ItemData berries = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name.StartsWith("TW_Goodberry"));
            Assert.Equal(10, berries.m_stack);
            player.SetHealth(10f);
            // Eating one berry starts the heal over time.
            TestGame.Do("use " + berries.m_dropPrefab.name);
            // The stack drops from 10 to 9.
            Assert.Equal(9, berries.m_stack);
            TestGame.Do("wait 5.5");
            // Worked example: from 10 health, 10 more over 5 s gives 20; the 5.5 s wait and the
            // half-point margin allow for tick timing.
            Assert.InRange(player.GetHealth(), 19.5f, 20.5f);                  // 10 over 5 s
        }

        [Fact]
        public void SummonsFollowAndAreDismissed()
        {
            Player player = Caster("Cleric", "conjure_animals", "animate_dead", "spirit_guardians");
            // Counts living creatures of one prefab, so dead or destroyed summons are ignored.
            int Count(string prefab) => Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab);
            Cast("conjure_animals");
            // Two spirit wolves per cast.
            Assert.Equal(2, Count("Wolf_spiritcaller"));
            Character wolf = Character.GetAllCharacters().First(c => c != null && Utils.GetPrefabName(c.gameObject) == "Wolf_spiritcaller");
            Assert.True(wolf.IsTamed());
            // The wolf is tamed and follows the caster.
            Assert.Equal(player.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
            // Three casts, yet only two skeletons live.
            for (int i = 0; i < 3; i++) Cast("animate_dead", 1.2f);
            Assert.Equal(2, Count("Skeleton_Friendly"));                       // at most two
            Cast("spirit_guardians");                                          // a new concentration ends the wolves
            Assert.Equal(0, Count("Wolf_spiritcaller"));
            Assert.Equal(2, Count("TW_SpiritGuardian"));
        }

        [Fact]
        public void MistyStepBlinksOrFindsNoRoom()
        {
            Player player = Caster("Wizard", "misty_step");
            // The starting position, for measuring the blink.
            Vector3 from = player.transform.position;
            Assert.Contains("Casting Misty Step.", TestGame.Text("tw_cast misty_step", "wait 0.5"));
            Assert.InRange(Vector3.Distance(from, player.transform.position), 14f, 15.5f);   // 15 m with the level-3 unlock
            TestGame.Do("wait 2");
            var wall = new GameObject("rock", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
            // A wall 0.9 m ahead and raised 1 m, so there is no free space in the blink direction.
            wall.transform.position = player.transform.position + player.transform.forward * 0.9f + Vector3.up;   // face to the wall
            wall.GetComponent<BoxCollider>().size = new Vector3(10f, 4f, 1f);
            try
            {
                Vector3 at = player.transform.position;
                // The refusal message shows when the cast finds no room.
                Assert.Contains("No room to appear there.", TestGame.Text("tw_cast misty_step", "wait 0.5"));
                // The player did not move.
                Assert.Equal(at, player.transform.position);
            }
            finally { Object.DestroyImmediate(wall); }
        }

        [Fact]
        public void LightFollowsOrIsPlacedWhileCrouching()
        {
            Player player = Caster("Wizard", "light");
            TestGame.Do("tw_cast light", "wait 0.5");
            Assert.True(Has(player, "SE_TW_Light"));
            // The light orb is told apart from other lights by a range of at least 14.
            Light orb = Lights().Single(l => l.range >= 14f);
            TestGame.Do("wait 3");
            Assert.InRange(orb.transform.position.y - player.transform.position.y, 2f, 2.4f);   // it bobs over the casting hand
            // Recasting while the orb is lit ends it rather than making a second one.
            TestGame.Do("tw_cast light", "wait 3.5");                         // a recast puts it out
            Assert.False(Has(player, "SE_TW_Light"));

            // Crouching switches Light from following the caster to placing a fixed orb.
            TestGame.Do("press LeftControl");
            Assert.True(player.IsCrouching());
            // Four placements, 3.1 s apart so Light's cooldown has passed each time.
            for (int i = 0; i < 4; i++) TestGame.Do("tw_cast light", "wait 3.1");
            // The oldest placement gives way, so only three are kept.
            Assert.Equal(3, SpellAdditions.PlacedLights.Count);              // at most three fixed orbs
            // Placed orbs don't put the follow effect on the caster.
            Assert.False(Has(player, "SE_TW_Light"));
            Assert.Equal(3, Lights().Count(l => l.range >= 14f));
            Relog();                                                           // joining again, the placed orbs are replayed
            // After joining again the three orbs are lit, as before.
            Assert.Equal(3, Lights().Count(l => l.range >= 14f));
            // A long rest clears the placed orbs from both the list and the scene.
            TestGame.Do("tw_longrest", "wait 0.1");
            Assert.Empty(SpellAdditions.PlacedLights);
            Assert.Empty(Lights().Where(l => l.range >= 14f));
        }

        [Fact]
        public void RevivifyOffersAFallenAllyTheWayBack()
        {
            Player player = Caster("Cleric", "revivify");
            // A tombstone with no owner, lying below the crosshair, not at the aim point.
            TestGame.Do("spawn Player_tombstone");                            // on the ground, below the crosshair
            // Without aiming at it, Revivify finds no tombstone.
            Assert.Contains("Aim at a fallen ally's tombstone.", TestGame.Text("tw_cast revivify"));
            // The nearest active tombstone is the one the aim command turns to.
            TombStone stone = Resources.FindObjectsOfTypeAll<TombStone>().Where(s => s.gameObject.activeInHierarchy)   // the one aim turns to
                .OrderBy(s => Vector3.Distance(s.transform.position, player.transform.position)).First();
            // A stone with no owner is refused as outside the return window.
            Assert.Contains("This tombstone is outside Revivify's return window.", TestGame.Text("aim Player_tombstone", "tw_cast revivify"));   // no one's
            // The stone now belongs to the caster, who is alive.
            stone.Setup(player.GetPlayerName(), player.GetPlayerID());
            // Its owner is the caster, not a fallen ally, so the spell refuses again.
            Assert.Contains("Revivify needs a fallen ally.", TestGame.Text("tw_cast revivify"));
            Object.DestroyImmediate(stone.gameObject);
            // A second Player spawns and then dies, which leaves a tombstone for it.
            TestGame.Do("spawn Player");                                         // another player, who falls
            Player ally = Player.GetAllPlayers().Last();
            ally.SetHealth(0f);
            // The short wait lets that tombstone appear before aiming at it.
            Assert.Contains("Casting Revivify.", TestGame.Text("wait 0.2", "aim Player_tombstone", "tw_cast revivify", "wait 1.5"));
            // Removes the ally's tombstones and the ally so nothing carries over into later facts.
            foreach (TombStone s in Resources.FindObjectsOfTypeAll<TombStone>().Where(s => s.GetOwner() == ally.GetPlayerID())) Object.DestroyImmediate(s.gameObject);
            Object.DestroyImmediate(ally.gameObject);
        }

        [Fact]
        public void RevivifyReturnsTheFallenToTheirStoneWithSkills()
        {
            Player player = Fresh("Human", "Fighter");
            // Skill 50 and five Wood, which the return must give back.
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 50f;
            player.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
            // The death place lies 30 m east of the field, far from the spawn.
            Vector3 deathPlace = Field + new Vector3(30f, 0f, 0f);
            player.transform.position = deathPlace;
            // With the downed state off, zero health kills outright and leaves a tombstone.
            TenthWorld.Core.Downed.Enabled.Value = false;
            try
            {
                player.SetHealth(0f);
                TestGame.Do("wait 0.2");
                Assert.True(player.IsDead());
            }
            finally { TenthWorld.Core.Downed.Enabled.Value = true; }
            // The player's own active tombstone nearest the death place.
            TombStone stone = Resources.FindObjectsOfTypeAll<TombStone>().Where(s => s.gameObject.activeInHierarchy && s.GetOwner() == player.GetPlayerID())
                .OrderBy(s => Vector3.Distance(s.transform.position, deathPlace)).First();
            // Death cost some of the skill, which the return must restore.
            float lost = 50f - player.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
            Assert.True(lost > 0f);
            // A cleric on another peer cast Revivify at the stone: its owner hears the offer.
            ZDOID id = stone.GetComponent<ZNetView>().GetZDO().m_uid;
            // Sends the offer as another peer would, with the stone's ZDO id, the owner's ID, the
            // stone position and a last number.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TW_RevivifyOffer", id, player.GetPlayerID(), stone.transform.position, 300f);
            Assert.Contains("(popup) Revivify: Return to your tombstone?", TestGame.Text("wait 0.2"));
            ((YesNoPopup)UnifiedPopup.Stack.Last()).Yes();
            string text = TestGame.Text("wait 3");
            // TestGame.Player is read afresh rather than reusing the earlier variable.
            Player back = TestGame.Player;
            Assert.False(back.IsDead());
            // Back within 5 m of the death place, at the stone.
            Assert.True(Vector3.Distance(back.transform.position, deathPlace) < 5f);
            Assert.Contains("Revivify: your lost skills are restored.", text);
            // The skill is back at 50, checked to three decimal places.
            Assert.Equal(50f, back.GetSkills().GetSkillLevel(Skills.SkillType.Swords), 3);
            // All five Wood are back, summed over every stack.
            Assert.Equal(5, back.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
        }

        // ---- foci and unlocks ----

        [Fact]
        public void FociCapSpellLevelAndScalePower()
        {
            // A level-9 wizard, able to cast up to 5th-level spells.
            Player player = Fresh("Human", "Wizard", 9);
            TestGame.Do("tw_learn magic_missile", "tw_learn scorching_ray", "tw_learn fireball");
            Hold("TW_StaffWood");
            // The basic staff caps spells at 1st level and names the staff to craft next.
            Assert.Contains("Your Wood Staff can't channel 2nd-level spells. Craft a Finewood Staff.", TestGame.Text("tw_cast scorching_ray"));
            Assert.Contains("Casting Magic Missile.", TestGame.Text("tw_cast magic_missile", "wait 1"));
            // The printout with the basic staff, kept for comparing the tier multiplier.
            string wood = TestGame.Text("tw_power magic_missile");
            // A quality-3 Silver Staff, which channels Fireball.
            Hold("TW_StaffSilver", 3);
            Assert.Contains("Casting Fireball.", TestGame.Text("tw_cast fireball", "wait 1"));
            // Reads the multiplier printed after tier x, using the invariant culture.
            double Tier(string text) => double.Parse(System.Text.RegularExpressions.Regex.Match(text, @"tier x([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(Tier(TestGame.Text("tw_power magic_missile")) > Tier(wood));   // top level 9 and quality 3 over top level 2

            // A Dwarf cleric using shields as focus instead of staffs.
            Fresh("Dwarf", "Cleric", 5);
            TestGame.Do("tw_learn guiding_bolt", "tw_learn spiritual_weapon");
            Hold("ShieldWood");
            Assert.Contains("Casting Guiding Bolt.", TestGame.Text("tw_cast guiding_bolt", "wait 1"));
            // The wooden shield caps at 1st level like the basic staff.
            Assert.Contains("can't channel 2nd-level spells", TestGame.Text("tw_cast spiritual_weapon"));
            Hold("ShieldBronzeBuckler");
            // The bronze buckler lifts the cap to 2nd level.
            Assert.Contains("Casting Spiritual Weapon.", TestGame.Text("tw_cast spiritual_weapon"));
        }

        [Fact]
        public void StaffsAreCraftedAndUpgradedForThePerLevelAmount()
        {
            Player player = Fresh("Human", "Wizard");
            Inventory inventory = player.GetInventory();
            int Count(string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
            // Twenty Wood, ten Resin and five Leather Scraps.
            TestGame.Do("give Wood 20", "give Resin 10", "give LeatherScraps 5");
            // With no workbench near, crafting is refused.
            Assert.Contains("[message] $msg_missingstation", TestGame.Do("craft TW_StaffWood"));   // no workbench near
            TestGame.Do("spawn piece_workbench", "craft TW_StaffWood");
            ItemDrop.ItemData staff = inventory.GetAllItems().Single(i => i.m_dropPrefab.name == "TW_StaffWood");
            // The first craft costs ten Wood.
            Assert.Equal(10, Count("Wood"));
            // Upgrading to quality 2 works at the same level-1 bench.
            TestGame.Do("craft TW_StaffWood 2");                               // a level-1 bench suffices at every quality
            Assert.Equal(2, staff.m_quality);
            // Each upgrade costs five Wood.
            Assert.Equal(5, Count("Wood"));
            // Six Resin have gone over the craft and the first upgrade.
            Assert.Equal(4, Count("Resin"));
            TestGame.Do("craft TW_StaffWood 3");
            Assert.Equal(3, staff.m_quality);
            Assert.Equal(0, Count("Wood"));                                    // 5 again, not twice 5
            // With no Wood left, quality 4 is refused and the staff keeps quality 3.
            Assert.Contains("[message] $msg_missingrequirement", TestGame.Do("craft TW_StaffWood 4"));
            Assert.Equal(3, staff.m_quality);
            TestGame.Do("use TW_StaffWood");
            // The upgraded staff becomes the right-hand item, as the same object.
            Assert.Same(staff, player.m_rightItem);

            // The Finewood Staff needs a level-2 bench, which is missing.
            Assert.Contains("[message] $msg_missingstation", TestGame.Do("craft TW_StaffFinewood"));   // it needs a level-2 bench
            Assert.DoesNotContain(inventory.GetAllItems(), i => i.m_dropPrefab.name == "TW_StaffFinewood");
            // The workbench is removed so later crafting facts find no bench near.
            Object.DestroyImmediate(Object.FindFirstObjectByType<CraftingStation>().gameObject);
        }

        [Fact]
        public void UnlocksComeWithTheHighestSpellLevel()
        {
            Fresh("Human", "Wizard");
            TestGame.Do("tw_learn fire_bolt", "tw_learn sleep");
            // The level reply lists each unlock that comes with the new highest spell level.
            string text = TestGame.Text("tw_setlevel 3");                      // 2nd-level spells
            Assert.Contains("Fire Bolt: Adds burning damage.", text);
            Assert.Contains("Sleep: Larger sleep radius.", text);
            // Sleep's second unlock needs a higher spell level.
            Assert.DoesNotContain("Sleep: The waking hit deals extra damage.", text);
            // Level 5 reaches 3rd-level spells, which brings it.
            Assert.Contains("Sleep: The waking hit deals extra damage.", TestGame.Text("tw_setlevel 5"));
            // The tooltip marks unlocks already reached and shows the point cost.
            string tip = SpellEngine.Tooltip(SpellEngine.Get("sleep"));
            Assert.Contains("[x] 2nd: Larger sleep radius.", tip);
            Assert.Contains("Costs 2 spell points", tip);
        }

        // ---- the spell rules on creatures ----

        [Fact]
        public void StatusRulesChangeHitsHealsAndSenses()
        {
            Caster("Wizard", "invisibility", "vicious_mockery", "ray_of_frost", "acid_splash");
            Player player = TestGame.Player;
            Character goblin = Spawn("Goblin", 8f);
            // Builds a blunt hit from a given attacker, or none when null.
            HitData Hit(Character attacker, float blunt)
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = blunt;
                hit.m_dir = Vector3.forward;
                if (attacker != null) hit.SetAttacker(attacker);
                return hit;
            }

            TestGame.Do("tw_cast invisibility", "wait 1");
            BaseAI ai = goblin.GetComponent<BaseAI>();
            // An invisible player can be neither seen nor heard at 50 m.
            Assert.False(BaseAI.CanSeeTarget(goblin.transform, goblin.GetEyePoint(), 50f, 180f, false, false, player));
            Assert.False(BaseAI.CanHearTarget(goblin.transform, 50f, player));
            // Damaging the goblin ends invisibility.
            goblin.Damage(Hit(player, 1f));                                    // attacking breaks it
            TestGame.Do("wait 0.1");
            Assert.False(Has(player, "SE_TW_Invisibility"));
            // The goblin can see the player again.
            Assert.True(BaseAI.CanSeeTarget(goblin.transform, goblin.GetEyePoint(), 50f, 180f, false, false, player));

            // The status effects are added by hand with a packed argument from SpellMath, the same
            // one each manual status here uses.
            goblin.GetSEMan().AddStatusEffect("SE_TW_NoHeal".GetStableHashCode(), true, 0, SpellMath.Pack(10f, 0));
            float health = goblin.GetHealth();
            goblin.Heal(50f, true);
            // With the no-heal status, healing leaves health unchanged.
            Assert.Equal(health, goblin.GetHealth());

            player.SetHealth(player.GetMaxHealth());
            float before = player.GetHealth();
            player.Damage(Hit(goblin, 10f));
            // The damage of a plain hit, the baseline for the mocked one.
            float plain = before - player.GetHealth();
            Assert.True(plain > 0f);
            goblin.GetSEMan().AddStatusEffect("SE_TW_Mocked".GetStableHashCode(), true, 0, SpellMath.Pack(10f, 0));
            player.SetHealth(player.GetMaxHealth());
            player.Damage(Hit(goblin, 10f));
            // A mocked attacker deals 70% of the plain damage, compared to two decimals.
            Assert.Equal(plain * 0.7f, player.GetMaxHealth() - player.GetHealth(), 2);

            Character troll = Spawn("Troll", 6f, 3f);
            // A hit with no attacker, so only the troll's own statuses change it.
            troll.Damage(Hit(null, 10f));
            float plainHit = troll.GetMaxHealth() - troll.GetHealth();
            Assert.True(plainHit > 0f);
            troll.SetHealth(troll.GetMaxHealth());
            troll.GetSEMan().AddStatusEffect("SE_TW_Corroded".GetStableHashCode(), true, 0, SpellMath.Pack(10f, 0));
            troll.Damage(Hit(null, 10f));
            // Corroded raises damage taken by 15%.
            Assert.Equal(plainHit * 1.15f, troll.GetMaxHealth() - troll.GetHealth(), 2);
            troll.SetHealth(troll.GetMaxHealth());
            // Corroded is removed so only Guided changes the next hit.
            troll.GetSEMan().RemoveStatusEffect("SE_TW_Corroded".GetStableHashCode(), true);
            troll.GetSEMan().AddStatusEffect("SE_TW_Guided".GetStableHashCode(), true, 1, SpellMath.Pack(10f, 0));
            troll.Damage(Hit(null, 10f));
            // Guided raises the hit by 25%.
            Assert.Equal(plainHit * 1.25f, troll.GetMaxHealth() - troll.GetHealth(), 2);
            TestGame.Do("wait 0.1");
            // After the empowered hit the effect is gone.
            Assert.False(Has(troll, "SE_TW_Guided"));                          // one empowered hit
        }

        [Fact]
        public void BuffsChangeIncomingAndOutgoingDamage()
        {
            Caster("Cleric", "shield_of_faith", "barkskin", "bless");
            Player player = TestGame.Player;
            Character goblin = Spawn("Goblin", 8f);
            // Each call restores full health, takes a 20 blunt hit from the goblin, and returns
            // the loss.
            float Taken()
            {
                player.SetHealth(player.GetMaxHealth());
                var hit = new HitData();
                hit.m_damage.m_blunt = 20f;
                hit.SetAttacker(goblin);
                player.Damage(hit);
                return player.GetMaxHealth() - player.GetHealth();
            }
            float plain = Taken();
            Assert.True(plain > 0f);
            TestGame.Do("tw_cast shield_of_faith", "wait 1");
            // Shield of Faith cuts damage taken to 80%.
            Assert.Equal(plain * 0.8f, Taken(), 2);
            TestGame.Do("tw_cast barkskin", "wait 1");                         // concentration: shield of faith ends
            // Barkskin alone cuts it to 75%; Shield of Faith has ended.
            Assert.Equal(plain * 0.75f, Taken(), 2);

            Character troll = Spawn("Troll", 6f);                              // Bless: the blessed hit harder
            // Builds the hit as an attack would, with the player's outgoing status modifiers.
            float Dealt()
            {
                troll.SetHealth(troll.GetMaxHealth());
                var hit = new HitData();
                hit.m_damage.m_blunt = 20f;
                // ModifyAttack lets the caster's status effects such as Bless change the hit
                // before it lands.
                player.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref hit);
                hit.SetAttacker(player);
                troll.Damage(hit);
                return troll.GetMaxHealth() - troll.GetHealth();
            }
            float unblessed = Dealt();
            Assert.Contains("Casting Bless.", Cast("bless"));
            // Bless raises damage dealt by 15%.
            Assert.Equal(unblessed * 1.15f, Dealt(), 2);
        }

        // ---- visuals for all peers; resets ----

        [Fact]
        public void SpellVisualsAreRoutedToEveryPeerAsInertCopies()
        {
            Caster("Wizard", "light");
            Light[] before = Lights();                                          // a race's darkvision light among them
            TestGame.Do("tw_cast light", "wait 0.5");
            // The orb is the one new light with range of at least 14.
            Light orb = Lights().Except(before).Single(l => l.range >= 14f);
            Assert.Null(orb.GetComponent<ZNetView>()?.GetZDO());                // a local copy, never replicated
            Assert.Null(orb.GetComponent<Projectile>());                        // stripped of its gameplay
            // Exactly one light was added, so no second copy was made.
            Assert.Equal(before.Length + 1, Lights().Length);
        }

        [Fact]
        public void PlayerChangeAndLongRestClearTheSpellState()
        {
            Player player = Caster("Cleric", "bless", "animate_dead", "aid", "light");
            // Light, Aid, a skeleton and Bless are set up, with waits so each cast is accepted.
            TestGame.Do("tw_cast light", "wait 1", "tw_cast aid", "wait 1", "tw_cast animate_dead", "wait 1.5", "tw_cast bless", "wait 1");
            Assert.True(Has(player, "SE_TW_Light") && Has(player, "SE_TW_Aid") && Has(player, "SE_TW_Bless"));
            Assert.Contains(Character.GetAllCharacters(), c => c != null && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly");
            // A long rest ends Light and Aid and removes the summoned skeletons.
            TestGame.Do("tw_longrest", "wait 0.2");
            Assert.False(Has(player, "SE_TW_Light"));
            Assert.False(Has(player, "SE_TW_Aid"));
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c != null && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly");

            TestGame.Do("tw_cast light");
            // Light is on cooldown after the cast.
            Assert.Contains("Light is not ready", TestGame.Text("wait 1", "tw_cast light"));
            TestGame.Do("relog");                                              // a new local player: cooldowns and concentration reset
            // No spell holds concentration after joining again.
            Assert.Null(SpellEngine.Concentrating);
            // Light is castable again, so its cooldown was reset.
            Assert.Contains("Casting Light.", TestGame.Text("tw_cast light"));
        }
    }
}
