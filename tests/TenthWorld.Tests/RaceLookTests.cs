/*
 * Checks race looks end to end by driving the game through Host, GameHost and TestGame. The
 * covered areas are the creator's race row and its layout, the record written on Done, body
 * proportions, skin tints, head parts and helmets, other players read from their ZDO, the config
 * settings and the tw_racelook command. The later tests call RaceLooks' static helpers directly
 * with small hand-built inputs. The helpers at the top read state back off a Player: the head
 * node, a skin bone, the meshes under the tw_racelook node and the driver's Describe text. Tests
 * that change shared state undo it in finally blocks, because the local player, the profile and
 * the static settings carry over to the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TenthWorld.Core;
using TenthWorld.Example;
using TenthWorld.Features;
using TenthWorld.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TenthWorld.Tests
{
    /// <summary>Race looks on player bodies, tw_racelook and the race row of the new-character screen.</summary>
    public class RaceLookTests
    {
        /// <summary>
        /// One step right on the race row; from Human, 1 step reaches Elf, 7 reach Tiefling and 8
        /// reach Dragonborn, and a tenth step wraps back to Human.
        /// </summary>
        private const string RaceRight = "click tw_race_Hair/HairRight";

        /// <summary>
        /// The helmet attach point's parent stands for the head, so head scale and the race-part
        /// node are both read there.
        /// </summary>
        private static Transform Head(Player p) => p.GetComponent<VisEquipment>().m_helmet.parent;

        /// <summary>
        /// Single throws when the skin has no bone of that name or more than one, which fails the
        /// test instead of checking the wrong bone.
        /// </summary>
        private static Transform Bone(Player p, string name) => p.GetComponent<VisEquipment>().m_bodyModel.bones.Single(b => b.name == name);

        // The race parts on a body: the anchor's children, each with its mesh.
        private static List<MeshFilter> Parts(Player p)
        {
            // Race parts live under a child named tw_racelook; with no such child the body wears
            // nothing, and the list comes back empty.
            Transform anchor = Head(p).Find("tw_racelook");
            // Passing true includes inactive children, so a part that is switched off still
            // counts, and only renderer state shows whether it is hidden.
            return anchor == null ? new List<MeshFilter>() : anchor.GetComponentsInChildren<MeshFilter>(true).ToList();
        }

        private static string Look(Player p) => p.GetComponent<RaceLooksDriver>().Describe();

        /// <summary>
        /// Trimmed lines let Contains match the exact label text whatever indentation the dump
        /// adds.
        /// </summary>
        private static List<string> Screen() => UiHost.Dump().Select(l => l.Trim()).ToList();

        /// <summary>
        /// Compares by distance with a tolerance of 0.01, so small float drift in colours and
        /// scales passes.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.01f, $"expected {want}, got {got}");

        /// <summary>
        /// Drops alpha so a material colour can be compared with the Vector3 skin colour.
        /// </summary>
        private static Vector3 Vec(Color c) => new Vector3(c.r, c.g, c.b);

        // Opens the new-character screen and steps the race row right that many times.
        private static Player OpenCreator(int steps)
        {
            // The creator needs two frames after opening before its rows and preview player can be
            // used.
            Host.Start();
            GameHost.OpenCharacterCreator();
            Host.Frames(2);
            for (int i = 0; i < steps; i++) TestGame.Do(RaceRight);
            // Returns the creator's preview body, which wears the picked race while the screen is
            // open.
            return FejdStartup.instance.GetPreviewPlayer();
        }

        private static void LeaveCreator()
        {
            // Cancels only while the new-character panel is showing, so a test that already
            // pressed Done is left alone.
            if (FejdStartup.instance != null && FejdStartup.instance.m_newCharacterPanel.activeSelf) FejdStartup.instance.OnNewCharacterCancel();
            // Later tests use TestGame.Player, so a local player is spawned again if the creator
            // left none.
            if (Player.m_localPlayer == null) GameHost.SpawnLocalPlayer();
            Host.Frames(1);
        }

        /// <summary>
        /// Walks the race row from Human through Elf, Tiefling, Dragonborn and Goliath back to
        /// Human, checking labels, row layout, skin colour and hair on the preview.
        /// </summary>
        [Fact]
        public void CreatorRaceRowShowsHornsForTieflingsHidesHairForDragonbornAndFollowsThePalette()
        {
            try
            {
                Player preview = OpenCreator(0);
                Assert.Contains("Human", Screen());
                PlayerCustomizaton cust = FejdStartup.instance.GetComponentInChildren<PlayerCustomizaton>();
                // The y positions are taken before any change, so later asserts can tell which
                // rows moved when the horn row appears or the hair rows vanish.
                float skinY = cust.m_skinHue.transform.position.y, toneY = cust.m_hairTone.transform.position.y;
                TestGame.Do(RaceRight);
                Assert.Contains("Elf", Screen());
                Assert.Equal(2, Parts(preview).Count);   // the preview wears the pick: ears

                // Six more steps from Elf make seven from Human, which lands on Tiefling.
                for (int i = 0; i < 6; i++) TestGame.Do(RaceRight);
                List<string> screen = Screen();
                Assert.Contains("Tiefling", screen);
                Assert.Contains("Horns", screen);
                Assert.Contains("Pointed", screen);
                Assert.Contains("Skin color (Tiefling)", screen);
                // The precision 2 compares the rounded y values, so the skin row stays put even
                // though a horn row was added.
                Assert.Equal(skinY, cust.m_skinHue.transform.position.y, 2);   // the horns push only the rows from hair down
                Near(new Vector3(0.62f, 0.25f, 0.25f), preview.GetComponent<VisEquipment>().GetSkinColor());

                TestGame.Do(RaceRight);
                screen = Screen();
                Assert.Contains("Dragonborn", screen);
                Assert.DoesNotContain("Horns", screen);
                Assert.DoesNotContain("Hair1", screen);
                Assert.DoesNotContain("Beard1", screen);
                Assert.Contains("Skin color: Bronze", screen);
                Assert.True(cust.m_hairTone.transform.position.y > toneY);   // the hair colour rows rise into the hair's place
                // Dragonborn clears hair and beard on the body as well as hiding their rows.
                Assert.Equal("HairNone", preview.GetHair());
                Assert.Equal("BeardNone", preview.GetBeard());
                Assert.Contains("dragon head: 32 verts", Look(preview));

                // Dragging the skin slider walks the Dragonborn shades.
                FejdStartup.instance.GetComponentInChildren<PlayerCustomizaton>().m_skinHue.value = 0.95f;
                // One frame lets the slider change reach both the label and the body colour.
                Host.Frames(1);
                Assert.Contains("Skin color: Green", Screen());
                Near(new Vector3(0.22f, 0.48f, 0.24f), preview.GetComponent<VisEquipment>().GetSkinColor());

                TestGame.Do(RaceRight, RaceRight);   // Goliath, then round to Human: hair and beard come back
                screen = Screen();
                Assert.Contains("Human", screen);
                Assert.Contains("Hair1", screen);
                // Moving back to a race with hair brings back the first hair style, Hair1, and not
                // HairNone.
                Assert.Equal("Hair1", preview.GetHair());
            }
            finally { LeaveCreator(); }
        }

        /// <summary>
        /// Picks Tiefling with a horn choice, presses Done, then checks the saved record, the
        /// spawned body and the character sheet.
        /// </summary>
        [Fact]
        public void CreatorDoneWritesTheRaceIntoTheNewCharacterAndTheSheetLocksIt()
        {
            try
            {
                // Seven steps from Human land on Tiefling.
                OpenCreator(7);
                // One step right on the horn row and then Done; the record shows that this step
                // picks Curled.
                TestGame.Do("click tw_horns_Hair/HairRight", "click Done");
                // The record is read back from the profile's custom data under TW_Record and
                // parsed, just as a later load would see it.
                CharacterRecord saved = CharacterStore.Parse(FejdStartup.m_profile.m_customData["TW_Record"]);
                Assert.Equal(RaceId.Tiefling, saved.Race);
                // Not yet confirmed, so the info text below still reads "(not created)".
                Assert.False(saved.Confirmed);
                Assert.True(saved.RaceSkinSet);
                Assert.Equal(TieflingHorns.Curled, saved.HornStyle);

                Player player = GameHost.SpawnLocalPlayer();
                Host.Frames(2);
                Near(new Vector3(0.62f, 0.25f, 0.25f), player.GetComponent<VisEquipment>().GetSkinColor());
                Assert.Contains("(not created) Tiefling", TestGame.Text("tw_info"));
                // The saved Curled pick is shown as Ram horns, the same mapping HornStyleFor gives
                // with the Auto setting.
                Assert.Contains("horns: Ram", Look(player));
                // The Ram horn mesh has 66 vertices; the Straight style checked later has 26.
                Assert.Equal(66, Parts(player)[0].sharedMesh.vertices.Length);

                TestGame.Do("press K");
                List<string> sheet = Screen();
                Assert.Contains("1. Race (chosen in the creator)", sheet);
                Assert.Contains("Horns: Curled (chosen in the creator)", sheet);
            }
            finally
            {
                // The sheet is closed before leaving the creator so an open sheet does not carry
                // into the next test.
                if (CharacterSheet.IsOpen) CharacterSheet.Close();
                LeaveCreator();
            }
        }

        /// <summary>
        /// Dwarf scales collider height, eye height and swim depth all by 0.85 (1.8 becomes 1.53,
        /// 1.6 becomes 1.36, 1.4 becomes 1.19), and widens the visual on x and z by a further 1.12.
        /// </summary>
        [Fact]
        public void RaceHeightScalesTheBodyColliderEyeAndSwimDepth()
        {
            TestGame.NewCharacter("Dwarf", "Fighter");
            Host.Frames(1);
            Player p = TestGame.Player;
            Near(new Vector3(0.85f * 1.12f, 0.85f, 0.85f * 1.12f), p.m_visual.transform.localScale);
            Assert.Equal(1.8f * 0.85f, p.m_collider.height, 3);
            Assert.Equal(1.6f * 0.85f, p.m_eye.localPosition.y, 3);
            Assert.Equal(1.4f * 0.85f, p.m_swimDepth, 3);

            // The same Player object is reused, so switching to Human must restore every value and
            // not just stop scaling.
            TestGame.NewCharacter("Human", "Fighter");
            Host.Frames(1);
            Near(Vector3.one, p.m_visual.transform.localScale);
            Assert.Equal(1.8f, p.m_collider.height, 3);
        }

        /// <summary>
        /// HalfOrc gets its palette colour on first build, written both to VisEquipment and into
        /// the body material's _SkinColor.
        /// </summary>
        [Fact]
        public void RaceSkinTintIsSetOnceToTheRaceDefault()
        {
            TestGame.NewCharacter("HalfOrc", "Barbarian");
            Host.Frames(1);
            VisEquipment vis = TestGame.Player.GetComponent<VisEquipment>();
            Near(new Vector3(0.45f, 0.56f, 0.35f), vis.GetSkinColor());
            Near(new Vector3(0.45f, 0.56f, 0.35f), Vec(vis.m_bodyModel.sharedMaterial.GetColor("_SkinColor")));
            // RaceSkinSet marks that the default has been applied, and the next part checks that
            // it is not applied again.
            Assert.True(CharacterStore.Local.RaceSkinSet);

            // A colour picked afterwards stays through later changes of the character.
            TestGame.Player.SetSkinColor(new Vector3(0.3f, 0.44f, 0.24f));
            // Adding XP changes the character, yet the picked colour survives because the default
            // is not put back.
            TestGame.Do("tw_addxp 10");
            Near(new Vector3(0.3f, 0.44f, 0.24f), vis.GetSkinColor());

            // A race with no palette leaves the flag false after NewCharacter.
            TestGame.NewCharacter("Elf", "Ranger");   // no palette: no default colour
            Assert.False(CharacterStore.Local.RaceSkinSet);
        }

        /// <summary>
        /// Elf scales 14 skin bones, for example Spine to 0.9 and LeftUpLeg to 0.88 across x and z;
        /// switching to Human must put every bone back to one.
        /// </summary>
        [Fact]
        public void ElfBuildThinsTheSkeletonAndOtherRacesRestoreIt()
        {
            TestGame.NewCharacter("Elf", "Ranger");
            Host.Frames(1);
            Player p = TestGame.Player;
            Near(new Vector3(0.9f, 1f, 0.9f), Bone(p, "Spine").localScale);
            Near(new Vector3(0.88f, 1f, 0.88f), Bone(p, "LeftUpLeg").localScale);
            Assert.Equal(0.86f, Bone(p, "LeftArm").localScale.y, 3);   // thinner across, the length is compensated
            Assert.Contains("build bones: 14", TestGame.Text("tw_racelook"));

            TestGame.NewCharacter("Human", "Ranger");
            Host.Frames(1);
            Assert.All(p.GetComponent<VisEquipment>().m_bodyModel.bones, b => Near(Vector3.one, b.localScale));
            Assert.Contains("build not active", TestGame.Text("tw_racelook"));
        }

        /// <summary>
        /// Checks which parts each race grows under the head node, and how a helmet hides the
        /// Dragonborn head and restores the human head scale.
        /// </summary>
        [Fact]
        public void RacePartsGrowOnTheHeadAndHideUnderAHelmet()
        {
            Player p = TestGame.Player;
            TestGame.NewCharacter("Elf", "Ranger");
            Host.Frames(1);
            List<MeshFilter> ears = Parts(p);
            Assert.Equal(new[] { 26, 26 }, ears.Select(m => m.sharedMesh.vertices.Length));
            // The two ears sit at opposite x on the head.
            Assert.Equal(ears[0].transform.localPosition.x, -ears[1].transform.localPosition.x, 4);   // a mirrored pair
            Assert.True(ears[0].transform.localPosition.x > 0.08f, "the right ear sits on the side of the head");

            TestGame.NewCharacter("HalfOrc", "Fighter");
            Host.Frames(1);
            // HalfOrc wears two 20-vertex parts, and Human wears none.
            Assert.Equal(new[] { 20, 20 }, Parts(p).Select(m => m.sharedMesh.vertices.Length));
            TestGame.NewCharacter("Human", "Fighter");
            Host.Frames(1);
            Assert.Empty(Parts(p));

            TestGame.NewCharacter("Dragonborn", "Fighter");
            Host.Frames(1);
            MeshFilter dragon = Parts(p).Single();
            Assert.Equal("tw_dragonhead", dragon.name);
            Assert.Equal(32, dragon.sharedMesh.vertices.Length);
            Near(Vector3.one * 0.8f, Head(p).localScale);   // the human head shrinks under the dragon's
            // Mesh depth times the object's z scale gives the head's world length along z, 0.34 to
            // two decimals.
            Assert.Equal(0.34f, dragon.sharedMesh.bounds.size.z * dragon.transform.localScale.z, 2);

            // A worn helmet hides the cut head; taking it off shows it again.
            TestGame.Do("give HelmetLeather");
            // Finds the helmet the give command added; Single fails if there is none or more than
            // one.
            ItemDrop.ItemData helmet = p.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "HelmetLeather");
            // Hotbar slots are the first eight cells of row 0, and slot x is pressed with key x+1;
            // Single fails unless the helmet sits in exactly one of them.
            string key = Enumerable.Range(1, 8).Single(i => p.GetInventory().GetItemAt(i - 1, 0) == helmet).ToString();   // its hotbar key
            // The first press equips the helmet and the second takes it off again.
            TestGame.Do("press " + key);
            Assert.False(dragon.GetComponent<MeshRenderer>().enabled);
            Near(Vector3.one, Head(p).localScale);
            TestGame.Do("press " + key);
            Assert.True(dragon.GetComponent<MeshRenderer>().enabled);
            // The helmet is removed so it does not take up a hotbar slot in later tests.
            p.GetInventory().RemoveItem(helmet);
        }

        /// <summary>
        /// A spawned second player gets its race only from values written into its ZDO, and its
        /// driver follows changes a frame later.
        /// </summary>
        [Fact]
        public void OtherPlayersShowTheRaceTheirZdoCarries()
        {
            Terminal.m_cheat = true;
            TestGame.Do("spawn Player");
            // Takes the last listed player that is not the local one, the one just spawned.
            Player other = Player.GetAllPlayers().Last(q => q != TestGame.Player);
            try
            {
                ZDO zdo = other.m_nview.GetZDO();
                // Race and horns are stored as ints under TW_race and TW_horns.
                zdo.Set("TW_race", (int)RaceId.Tiefling);
                zdo.Set("TW_horns", (int)TieflingHorns.Curled);
                Host.Frames(1);
                Assert.Contains("race Tiefling", Look(other));
                Assert.Contains("horns: Ram", Look(other));

                // Changing only the race key is enough: the horns go and the Dwarf head scale of
                // 1.08 is applied.
                zdo.Set("TW_race", (int)RaceId.Dwarf);
                Host.Frames(1);
                Assert.Empty(Parts(other));
                Near(Vector3.one * 1.08f, Head(other).localScale);
            }
            finally
            {
                // The spawned player is destroyed and one frame passes, so later tests that use
                // GetAllPlayers see only the local player.
                Object.Destroy(other.gameObject);
                Host.Frames(1);
            }
        }

        /// <summary>
        /// Each setting change is picked up on the next frame and the looks are rebuilt from it.
        /// </summary>
        [Fact]
        public void RaceLookSettingsRebuildTheLooks()
        {
            Player p = TestGame.Player;
            TestGame.NewCharacter("Elf", "Ranger");
            Host.Frames(1);
            // The ear height is recorded before the setting changes, so the rebuilt ear can be
            // compared with it.
            float ear = Parts(p)[0].sharedMesh.bounds.size.y;
            try
            {
                RaceLooks.EarLength.Value = 0.19f;
                Host.Frames(1);
                // Setting EarLength to 0.19 doubles the ear mesh height.
                Assert.Equal(ear * 2f, Parts(p)[0].sharedMesh.bounds.size.y, 3);

                // Turning looks off removes the parts and makes the driver report no race; it is
                // turned back on before the next race is set.
                RaceLooks.Enabled.Value = false;
                Host.Frames(1);
                Assert.Empty(Parts(p));
                Assert.Contains("race None", Look(p));
                RaceLooks.Enabled.Value = true;

                TestGame.NewCharacter("Dwarf", "Fighter");
                RaceLooks.DwarfHeadScale.Value = 1.3f;
                Host.Frames(1);
                Near(Vector3.one * 1.3f, Head(p).localScale);

                TestGame.NewCharacter("Tiefling", "Fighter");
                // A forced style overrides the Tiefling pick, which gives 26 vertices instead of
                // Ram's 66.
                RaceLooks.HornStyleSetting.Value = "Straight";
                Host.Frames(1);
                Assert.Contains("horns: Straight", Look(p));
                Assert.Equal(26, Parts(p)[0].sharedMesh.vertices.Length);

                // The dragon head: the bundle's model is missing, so the cut stands in; the cut follows the bone setting.
                TestGame.NewCharacter("Dragonborn", "Fighter");
                // The bone name is matched ignoring case, so "jaw" finds the Jaw bone, as
                // PickHeadBone does with "JAW".
                RaceLooks.DragonHeadBone.Value = "jaw";
                Host.Frames(1);
                Assert.Contains("no race bundle 'tenthworld_races': using the vanilla cut", Look(p));
                Assert.Contains("triangles from Jaw", Look(p));
                // With a bone name that is not found there is no head and no part, in line with
                // PickHeadBone returning -1.
                RaceLooks.DragonHeadBone.Value = "Tail";
                Host.Frames(1);
                Assert.Contains("no dragon mesh with a head bone", Look(p));
                Assert.Empty(Parts(p));
            }
            finally
            {
                // The settings are static and shared, so each one goes back to its default even
                // when an assert above fails.
                RaceLooks.EarLength.Value = (float)RaceLooks.EarLength.DefaultValue;
                RaceLooks.DwarfHeadScale.Value = (float)RaceLooks.DwarfHeadScale.DefaultValue;
                RaceLooks.HornStyleSetting.Value = (string)RaceLooks.HornStyleSetting.DefaultValue;
                RaceLooks.DragonHeadBone.Value = (string)RaceLooks.DragonHeadBone.DefaultValue;
                RaceLooks.Enabled.Value = true;
            }
        }

        /// <summary>
        /// Runs each tw_racelook subcommand in turn; a build or race preview only changes the local
        /// body and is undone with "off".
        /// </summary>
        [Fact]
        public void RaceLookCommandPreviewsBuildsDumpsAndExports()
        {
            TestGame.NewCharacter("Human", "Fighter");
            Player p = TestGame.Player;
            // Five factors follow the race name; this build sets Spine to 0.8 on x and z and
            // leaves y at 1.
            Assert.Equal("Previewing Elf build locally; nothing saved. tw_racelook build off restores it.",
                TestGame.Text("tw_racelook build Elf 0.8 0.8 0.8 0.8 0.8"));
            Near(new Vector3(0.8f, 1f, 0.8f), Bone(p, "Spine").localScale);
            Assert.Contains("shown as Elf (preview)", TestGame.Text("tw_racelook"));
            Assert.Equal("Build preview off; configured race proportions restored.", TestGame.Text("tw_racelook build off"));
            Near(Vector3.one, Bone(p, "Spine").localScale);

            string dump = TestGame.Text("tw_racelook dump");
            // The dump lists the body mesh, each bone's depth and the dragon renderer with its
            // head bone.
            Assert.Contains("body: body_male, 206 vertices", dump);
            Assert.Contains("Head depth 7 <- head", dump);
            Assert.Contains("dragon renderer Dragon_body: 56 vertices, head bone Head", dump);

            // Exports go to TenthWorld-dump under the BepInEx root.
            string dir = Path.Combine(Paths.BepInExRootPath, "TenthWorld-dump");
            Assert.StartsWith("Wrote player_male.obj, player_female.obj and player_landmarks.txt", TestGame.Text("tw_racelook exportmesh"));
            Assert.StartsWith("# player_male", File.ReadAllText(Path.Combine(dir, "player_male.obj")));
            Assert.Contains("== female (player_female.obj, 206 vertices)", File.ReadAllText(Path.Combine(dir, "player_landmarks.txt")));

            Assert.StartsWith("Previewing Dwarf looks locally", TestGame.Text("tw_racelook preview dwarf"));
            // Export is refused while a non-Human preview is active, and the message names the
            // command to run first.
            Assert.Contains("Run 'tw_racelook preview Human' first", TestGame.Text("tw_racelook exportmesh"));
            Assert.StartsWith("Race preview off", TestGame.Text("tw_racelook preview off"));
            Assert.Contains("shown as Human.", TestGame.Text("tw_racelook"));
        }

        /// <summary>
        /// Each malformed call prints usage or a range message and never leaves a preview behind,
        /// as the final Preview null check shows.
        /// </summary>
        [Fact]
        public void RaceLookCommandRefusesWrongInput()
        {
            Assert.StartsWith("usage: tw_racelook [preview", TestGame.Text("tw_racelook spin"));
            Assert.StartsWith("usage: tw_racelook preview <Human|Elf|", TestGame.Text("tw_racelook preview Orc"));
            Assert.StartsWith("usage: tw_racelook preview", TestGame.Text("tw_racelook preview None"));
            // Build previews are only accepted for Elf here: Dwarf gets usage, and so does Elf
            // with two factors instead of five.
            Assert.StartsWith("usage: tw_racelook build", TestGame.Text("tw_racelook build Dwarf 1 1 1 1 1"));
            Assert.StartsWith("usage: tw_racelook build", TestGame.Text("tw_racelook build Elf 1 1"));
            // Every factor must be finite and between 0.5 and 1.5, so 1.6 and NaN are both
            // refused.
            Assert.Equal("Build factors must be finite values between 0.5 and 1.5.", TestGame.Text("tw_racelook build Elf 1 1 1.6 1 1"));
            Assert.Equal("Build factors must be finite values between 0.5 and 1.5.", TestGame.Text("tw_racelook build Elf 1 NaN 1 1 1"));
            Assert.Null(RaceLooks.Preview);
        }
    

        [Fact]
        public void HornStyleIsForcedByTheSettingElseFollowsThePick()
        {
            // Any style other than Auto in the setting wins over the pick, and the match ignores
            // case: "straight" gives Straight.
            Assert.Equal(HornStyle.Straight, RaceLooks.HornStyleFor(TieflingHorns.Curled, "straight", 5));
            Assert.Equal(HornStyle.Ram, RaceLooks.HornStyleFor(TieflingHorns.Curled, "Auto", 5));
            // Forty rollers from -20*7919 = -158380 up to 19*7919 = 150461, spread out so
            // different results can come up.
            var rollers = Enumerable.Range(-20, 40).Select(i => (long)i * 7919).ToList();
            // A Pointed pick never rolls Ram, whatever the roller.
            Assert.DoesNotContain(HornStyle.Ram, rollers.Select(r => RaceLooks.HornStyleFor(TieflingHorns.Pointed, "Auto", r)));
            // An Auto pick under the Auto setting reaches all three styles across these rollers.
            Assert.Equal(3, rollers.Select(r => RaceLooks.HornStyleFor(TieflingHorns.Auto, "Auto", r)).Distinct().Count());
            Assert.Equal(HornStyle.Straight, RaceLooks.HornStyleFor(TieflingHorns.Auto, "Auto", long.MinValue));   // no overflow
        }

        [Fact]
        public void HelmetsHideWhatTheRulesSay()
        {
            // A worn helmet counts only when the race does not hide it, and no helmet never
            // counts.
            Assert.True(RaceLooks.HelmetCounts(true, false));
            Assert.False(RaceLooks.HelmetCounts(true, true));   // a helmet the race hides covers nothing
            Assert.False(RaceLooks.HelmetCounts(false, false));
            // crown, isModel, helmet, hideUnderHelmet, crownUnderHelmet
            Assert.True(RaceLooks.DragonPartShown(true, true, false, true, false));
            Assert.True(RaceLooks.DragonPartShown(true, true, true, false, false));
            // A crown set to hide disappears under a worn helmet unless crownUnderHelmet keeps it.
            Assert.False(RaceLooks.DragonPartShown(true, true, true, true, false));
            Assert.True(RaceLooks.DragonPartShown(true, true, true, true, true));
            Assert.True(RaceLooks.DragonPartShown(false, true, true, true, false));   // a model's head stays
            Assert.False(RaceLooks.DragonPartShown(false, false, true, true, false)); // a cut goes with its spikes
            // Dragonborn hides the helmet when given false but not when given null, and Tiefling
            // does not hide it with false.
            Assert.True(RaceLooks.HidesHelmet(RaceId.Dragonborn, false));
            Assert.False(RaceLooks.HidesHelmet(RaceId.Dragonborn, null));
            Assert.False(RaceLooks.HidesHelmet(RaceId.Tiefling, false));
        }

        [Fact]
        public void HeadBoneIsTheNamedOneElseTheShallowestHeadInsideThePrefab()
        {
            var names = new List<string> { "Root", "Neck", "HeadTop", "Head", "jaw" };
            // A given name wins, matched ignoring case: "JAW" picks index 4.
            Assert.Equal(4, RaceLooks.PickHeadBone(names, new List<int> { 0, 1, 3, 2, 3 }, "JAW"));
            // A named bone that is missing gives -1 and does not fall back to a head search.
            Assert.Equal(-1, RaceLooks.PickHeadBone(names, new List<int> { 0, 1, 3, 2, 3 }, "Tail"));
            // With no name, the head-named bone of least depth wins: Head at depth 2 (index 3)
            // beats HeadTop at depth 3 (index 2).
            Assert.Equal(3, RaceLooks.PickHeadBone(names, new List<int> { 0, 1, 3, 2, 3 }, ""));
            // A depth of -1 puts Head outside the prefab, so HeadTop at index 2 is picked instead;
            // null acts like an empty name.
            Assert.Equal(2, RaceLooks.PickHeadBone(names, new List<int> { 0, 1, 3, -1, 3 }, null));
            // No bone has Head in its name, so -1.
            Assert.Equal(-1, RaceLooks.PickHeadBone(new List<string> { "Root", "Tail" }, new List<int> { 0, 1 }, ""));
        }

        /// <summary>
        /// SurfacePoint returns the point on the ray at the distance where the head's points near
        /// the ray stop.
        /// </summary>
        [Fact]
        public void PartsSeatWhereTheRayLeavesTheHead()
        {
            var dir = new Vector3(1f, 1f, 0f);
            // Along the normalized ray the points project to 0.071, 0.103 and 0.177; far lies
            // about 0.247 off the ray, so near gives the seat.
            var near = new Vector3(0.07f, 0.075f, 0f);    // close to the ray, 0.102 along it
            var far = new Vector3(0.3f, -0.05f, 0f);      // farther along it, but off the ray
            Vector3 seat = RaceLooks.SurfacePoint(new List<Vector3> { new Vector3(0.05f, 0.05f, 0f), near, far }, dir);
            Near(dir.normalized * Vector3.Dot(near, dir.normalized), seat);
            // No point near the ray: the head's extent that way.
            Near(dir.normalized * Vector3.Dot(far, dir.normalized), RaceLooks.SurfacePoint(new List<Vector3> { far }, dir));
            // A point behind the origin projects negative, and the result is clamped to the
            // origin.
            Near(Vector3.zero, RaceLooks.SurfacePoint(new List<Vector3> { -dir }, dir));
            // A single point at z 0.1 yields a corner that stays forward, above 0.09.
            Assert.True(RaceLooks.MouthCorner(new List<Vector3> { new Vector3(0.02f, 0f, 0.1f) }).z > 0.09f);
        }

        /// <summary>
        /// Cuts a toy mesh around a head joint at (0, 1, 0) and checks what is kept, trimmed and
        /// turned.
        /// </summary>
        [Fact]
        public void HeadCutKeepsHeadTrianglesTrimsSpikesAndClosesTheJaw()
        {
            var origin = new Vector3(0f, 1f, 0f);
            Vector3[] local =
            {
                new Vector3(0f, 1f, 0.3f), new Vector3(0.1f, 1f, 0.2f), new Vector3(0f, 1.1f, 0.2f),   // snout
                new Vector3(0f, 1f, -1f), new Vector3(0.05f, 1f, -0.4f), new Vector3(0f, 1.05f, -0.4f), // spike
                new Vector3(0f, 0.9f, 0.3f),                                                           // jaw tip
                new Vector3(0f, 0f, 0f),                                                               // body
            };
            // Weights give each vertex's share in the head; the body vertex has only 0.2.
            float[] inHead = { 1, 1, 1, 1, 1, 1, 1, 0.2f };
            // Only vertex 6, the jaw tip, belongs to the jaw.
            float[] inJaw = { 0, 0, 0, 0, 0, 0, 1, 0 };
            // The first sub-mesh is one triangle touching the body vertex; the second holds the
            // snout, the spike and a jaw triangle.
            var subs = new List<int[]> { new[] { 7, 0, 1 }, new[] { 0, 1, 2, 3, 4, 5, 0, 6, 1 } };
            // The joint and the hinge are both passed the same origin, and the uv array is empty.
            HeadMeshData cut = RaceLooks.CutHead(local, new Vector2[0], subs, inHead, inJaw, origin, origin, 0.3f, 0.5f, 20f);

            Assert.Equal(2, cut.SubTriangles.Count);
            Assert.Empty(cut.SubTriangles[0]);            // the triangle reaching into the body is dropped
            // The body vertex drops out because no kept triangle uses it, leaving 7; the empty uv
            // input still gives one uv per kept vertex.
            Assert.Equal(7, cut.Vertices.Length);
            Assert.Equal(7, cut.Uv.Length);
            Near(new Vector3(0f, 0f, 0.3f), cut.Vertices[0]); // relative to the head joint
            Near(new Vector3(0f, 0f, -0.5f), cut.Vertices[3]); // the spike tip pulled back to half its reach
            Near(new Vector3(0.05f, 0f, -0.4f), cut.Vertices[4]);  // within that reach: kept
            Vector3 jaw = cut.Vertices[6];
            Assert.True(jaw.y > -0.1f + 0.02f, "the jaw turns shut about its hinge");
            // The jaw tip starts at (0, -0.1, 0.3), length sqrt(0.1) from the hinge; turning keeps
            // that distance and only lifts it.
            Assert.Equal(Mathf.Sqrt(0.1f), jaw.magnitude, 3);
            // The test expects Length to be the span from the trimmed spike at z -0.5 to the jaw
            // tip.
            Assert.Equal(jaw.z + 0.5f, cut.Length, 3);
        }
    }
}
