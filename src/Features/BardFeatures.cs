/*
 * Bard and cleric abilities. Songs.Pulse applies short effects around a bard: Mockery on enemies
 * or Swiftness on allies, depending on the mode. SongFeature spends a use and starts a Song status
 * whose parameter is the current FeatureRuntime.SongMode, and SongModeFeature flips that shared
 * mode and pushes it into a running song. Turn Undead first collects hostile undead in range,
 * spends its use only if any were found, then lets each target save and either destroys it, when
 * its challenge rating is low enough, or frightens it.
 */
using System.Collections.Generic;
using TenthWorld.Core;
using TenthWorld.Rules;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>Song pulses: Mockery on nearby enemies, Swiftness on nearby allies.</summary>
    internal static class Songs
    {
        /// <summary>
        /// Mode 0 affects enemies only; every other mode affects allies only. Each effect lasts 2.5
        /// s, so it lapses soon after pulses stop.
        /// </summary>
        public static void Pulse(Player bard, int mode)
        {
            if (bard == null || bard.IsDead()) return;
            float range = FeatureCfg.SongRange.Value;
            var near = Targeting.Around(bard.transform.position, range);
            for (int i = 0; i < near.Count; i++)
            {
                var c = near[i];
                if (c == null || c.IsDead()) continue;
                if (mode == 0)
                {
                    if (Targeting.IsEnemy(bard, c)) FeatureStatus.Apply(c, FeatureStatus.H_Mockery, 2.5f, 0);
                }
                else if (Targeting.IsAlly(bard, c))
                    FeatureStatus.Apply(c, FeatureStatus.H_Swiftness, 2.5f, 0);
            }
        }

        /// <summary>
        /// Any mode other than 1 is reported as Mockery.
        /// </summary>
        public static string ModeName(int mode) => mode == 1 ? "Swiftness" : "Mockery";
    }

    internal sealed class SongFeature : ActiveBase
    {
        public override string Id => "bardic_song";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "Dandelion", "Wishbone" };
        public override string Name => "Bardic Song (" + Songs.ModeName(FeatureRuntime.SongMode) + ")";

        /// <summary>
        /// At least one use, even with a zero or negative modifier.
        /// </summary>
        public static int MaxUses() => Mathf.Max(1, FeatureState.MagMod); // min 1
        protected override string ComputeUses() => Frac("bardic_song", MaxUses());
        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Song);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Song)) { fail = "You are already singing."; return false; }
            if (!CharacterApi.TrySpendFeature("bardic_song", MaxUses())) { fail = "You are out of songs until you rest."; return false; }

            float bl = p.GetSkillLevel(Skills.SkillType.BloodMagic);
            // Duration follows Blood Magic skill: with min 10 and max 30, skill 50 gives 20 s, and
            // skill is clamped to 0..100.
            float dur = Mathf.Lerp(FeatureCfg.SongSecondsMin.Value, FeatureCfg.SongSecondsMax.Value, Mathf.Clamp01(bl / 100f));
            // The mode is stored as the status parameter, so the song keeps that mode until
            // SongModeFeature changes it.
            FeatureStatus.Apply(p, FeatureStatus.H_Song, dur, FeatureRuntime.SongMode);
            Scaling.Train(p, Skills.SkillType.BloodMagic, 1f);

            FeatureUi.Toast("Song of " + Songs.ModeName(FeatureRuntime.SongMode));
            Cool(Anti);
            return true;
        }
    }

    internal sealed class SongModeFeature : ActiveBase
    {
        public override string Id => "song_mode";
        public override string FeatureId => "bardic_song";   // same book page as the song
        public override FeatureKey Key => FeatureKey.Feature2;
        /// <summary>
        /// The first icon depends on the mode at the moment the names are read.
        /// </summary>
        protected override string[] IconNames => new[] { FeatureRuntime.SongMode == 1 ? "MeadHasty" : "TrophyGoblin", "Potion_hasty", "Torch" };
        public override string Name => "Song: " + Songs.ModeName(FeatureRuntime.SongMode);
        protected override string ComputeUses() => Songs.ModeName(FeatureRuntime.SongMode);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Flips 0 to 1 and every other value to 0.
            FeatureRuntime.SongMode = FeatureRuntime.SongMode == 0 ? 1 : 0;
            var song = FeatureStatus.Get<SE_TWF_Song>(p, FeatureStatus.H_Song);
            // A song already running picks up the new mode through its Param.
            if (song != null) song.Param = FeatureRuntime.SongMode;            // update a running song
            FeatureUi.Notify("Song: " + Songs.ModeName(FeatureRuntime.SongMode));
            Cool(0.4f);
            return true;
        }
    }

    internal sealed class TurnUndeadFeature : ActiveBase
    {
        public override string Id => "turn_undead";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "SilverNecklace", "TrophySkeleton" };
        protected override string ComputeUses() => Frac("turn_undead", 1);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;

            float range = FeatureCfg.TurnRange.Value;
            Buf.Clear();
            // The search radius is padded by 3 m so that large creatures, whose centers lie beyond
            // range, can still pass the radius-aware check below.
            var near = Targeting.Around(p.transform.position, range + 3f);
            for (int i = 0; i < near.Count; i++)
            {
                var c = near[i];
                if (c == null || c == p || c.IsDead() || c.IsTamed()) continue;
                if (!FeatureState.IsUndead(c)) continue;
                if (!Targeting.IsEnemy(p, c)) continue;
                // Compares center distance against range plus the target's radius: range 10 and
                // radius 2 accept centers up to 12 m away.
                if (Vector3.Distance(p.transform.position, c.transform.position) > range + c.GetRadius()) continue;
                Buf.Add(c);
            }
            // With no targets the use is not spent.
            if (Buf.Count == 0) { fail = "No undead within " + Mathf.RoundToInt(range) + " m."; return false; }
            if (!CharacterApi.TrySpendFeature("turn_undead", 1)) { fail = "Turn Undead is used up until you take a short rest."; return false; }

            float faith = p.GetSkillLevel(Faith.Skill);
            int dc = SpellBridge.FeatureDc(p, Faith.Skill);
            float fleeSec = Mathf.Lerp(FeatureCfg.TurnFleeMin.Value, FeatureCfg.TurnFleeMax.Value, Mathf.Clamp01(faith / 100f));
            bool destroy = FeatureState.Destroy;

            int turned = 0, destroyed = 0, resisted = 0;
            SpellBridge.FxOneShot("fx_guardstone_activate", p.transform.position, Vector3.up, 1f);
            for (int i = 0; i < Buf.Count; i++)
            {
                Character c = Buf[i];
                // A successful save counts as resisted and the target gets no effect at all.
                if (SpellBridge.TargetSaves(dc, c)) { resisted++; FeatureUi.Popup(c.GetTopPoint(), "Resists", false); continue; }

                float cr = ChallengeRatings.CrOf(c);
                // Destruction needs a known rating (negative values skip it) at or below
                // DestroyUndeadMaxCr; all other failed saves fall through to fright.
                if (destroy && cr >= 0f && cr <= FeatureCfg.DestroyUndeadMaxCr.Value)
                {
                    // Destruction deals scaled radiant damage rather than removing the target
                    // outright.
                    float dmg = Scaling.Value(FeatureCfg.DestroyUndeadPower.Value * FeatureState.Tier(5), p, Faith.Skill);
                    FeatureHit.Radiant(p, c, dmg, Faith.Skill);
                    SpellBridge.FxOneShot("vfx_ghost_hit", c.GetCenterPoint(), default, 1f);
                    destroyed++;
                    continue;
                }
                SpellBridge.Frighten(c, fleeSec, dc);
                SpellBridge.FxOneShot("vfx_ghost_hit", c.GetCenterPoint(), default, 1f);
                turned++;
            }
            // Buf is static and shared between calls, so it is cleared both before collecting and
            // after use.
            Buf.Clear();
            Scaling.Train(p, Faith.Skill, 1f);

            // When anything was destroyed, the message leaves out the resisted count.
            FeatureUi.Toast(destroyed > 0
                ? "Turn Undead: " + turned + " turned, " + destroyed + " destroyed"
                : "Turn Undead: " + turned + " turned" + (resisted > 0 ? ", " + resisted + " resisted" : ""));
            Cool(Anti);
            return true;
        }

        /// <summary>
        /// Reused target list with a starting capacity of 32.
        /// </summary>
        private static readonly List<Character> Buf = new List<Character>(32);
    }
}
