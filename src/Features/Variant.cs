/*
 * Hooks metamagic into the spell engine through delegate fields and defines activatable feature
 * tiles plus a helper for feature damage. Metamagic.Attach installs the callbacks; InstantCast or
 * ExtraTargets reserve a cost in FeatureRuntime's pending fields, stamped with the spell id and
 * frame, and OnCast charges the spent counter only when that same spell is cast in that same
 * frame, while ExtraUnused cancels a Twinned reservation that found no second target. The tile
 * classes derive from ActiveBase, each supplying an id, key, icons, use text and TryActivate;
 * BreathFeature gathers enemies in a cone and hits them through FeatureHit.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;
using UnityEngine.UI;

namespace TenthWorld.Features
{
    /// <summary>
    /// Metamagic for the Sorcerer, paid with sorcery points that grow with the character's level.
    /// </summary>
    internal static class Metamagic
    {
        /// <summary>
        /// Counter of points spent; points left are derived as the level-based maximum minus this
        /// counter, which this file only increases.
        /// </summary>
        private const string SpentKey = "sorcery_spent";

        /// <summary>
        /// Mode 1 is Quickened and 2 is Twinned, matching the MetaMode checks below; any other
        /// value reads as Off.
        /// </summary>
        public static string ModeName(int m)
        {
            switch (m)
            {
                case 2:  return "Twinned";
                case 1:  return "Quickened";
                default: return "Off";
            }
        }

        /// <summary>
        /// For example 2 points per level at level 5 gives 10.
        /// </summary>
        public static int PointsMax() { return FeatureCfg.SorceryPointsPerLevel.Value * FeatureState.Level; }
        /// <summary>
        /// Clamped so overspending cannot go negative: 12 spent against a maximum of 10 yields 0,
        /// not -2.
        /// </summary>
        public static int PointsLeft() { return Mathf.Max(0, PointsMax() - CharacterApi.GetCounter(SpentKey)); }

        /// <summary>
        /// Must run before casting for metamagic to apply; it replaces whatever callbacks the
        /// engine fields held.
        /// </summary>
        internal static void Attach()
        {
            SpellEngine.ExtraTargets = ExtraTargets;
            SpellEngine.ExtraTargetsUnused = ExtraUnused;
            SpellEngine.InstantCast = InstantCast;
            SpellEngine.HealMultiplier = HealMultiplier;
            SpellEngine.OnCast = OnCast;
        }

        /// <summary>
        /// Overwrites any earlier reservation; the frame stamp is what OnCast and ExtraUnused check
        /// to tie payment to this cast.
        /// </summary>
        private static void Reserve(SpellDef s, int cost, string kind)
        {
            FeatureRuntime.MetaPendingCost = cost;
            FeatureRuntime.MetaPendingKind = kind;
            FeatureRuntime.MetaPendingSpell = s.Id;
            FeatureRuntime.MetaPendingFrame = Time.frameCount;
        }

        // True skips the cast-time bar.
        private static bool InstantCast(SpellDef s)
        {
            if (s == null || FeatureRuntime.MetaMode != 1 || FeatureState.R == null || !FeatureState.Meta)
            {
                return false;
            }
            // A spell with no real cast time gains nothing from quickening, so nothing is reserved
            // or charged.
            if (s.CastTime <= 0.01f)
            {
                return false;
            }
            int cost = FeatureCfg.QuickenedCost.Value;
            if (PointsLeft() < cost)
            {
                FeatureUi.Notify("Quickened Spell: not enough sorcery points.");
                return false;
            }
            Reserve(s, cost, "Quickened");
            return true;
        }

        private static int ExtraTargets(SpellDef s)
        {
            if (s == null || FeatureRuntime.MetaMode != 2 || FeatureState.R == null || !FeatureState.Meta)
            {
                return 0;
            }
            if (!SpellBridge.SingleTarget.Contains(s.Id))
            {
                return 0;
            }
            // The cost is the larger of the configured minimum and the spell level: minimum 1 with
            // a level 3 spell costs 3, a level 0 spell costs 1.
            int cost = Mathf.Max(FeatureCfg.TwinnedMinCost.Value, s.Level);
            if (PointsLeft() < cost)
            {
                FeatureUi.Notify("Twinned Spell: not enough sorcery points.");
                return 0;
            }
            Reserve(s, cost, "Twinned");
            // Exactly one extra target is granted per Twinned cast.
            return 1;
        }

        private static void ExtraUnused(SpellDef s)
        {
            // Only a Twinned reservation for this spell made this frame is cancelled; a Quickened
            // one is left for OnCast.
            if (s == null || FeatureRuntime.MetaPendingKind != "Twinned" || FeatureRuntime.MetaPendingSpell != s.Id
                || FeatureRuntime.MetaPendingFrame != Time.frameCount) { return; }
            FeatureRuntime.MetaPendingCost = 0;
            FeatureRuntime.MetaPendingKind = null;
            FeatureRuntime.MetaPendingSpell = null;
            FeatureRuntime.MetaPendingFrame = -1;
            FeatureUi.Notify("Twinned Spell: no second target, no sorcery points spent.");
        }

        // Blessed Healer: healing is scaled by the configured multiplier
        private static float HealMultiplier(SpellDef s)
        {
            if (FeatureState.R == null || !FeatureState.Blessed)
            {
                return 1f;
            }
            // The engine uses the returned factor; 1 leaves healing unchanged when the feature is
            // off.
            return FeatureCfg.BlessedHealer.Value;
        }

        // Points are spent only when the reserved spell is actually cast in the same frame.
        private static void OnCast(SpellDef s, int slot)
        {
            try
            {
                // The pending state is read and then cleared whether or not it pays, so a stale
                // reservation never carries into a later cast.
                int cost = FeatureRuntime.MetaPendingCost;
                // A reservation made at frame 100 for a cast that lands at frame 101 fails the
                // frame check and costs nothing.
                bool paid = cost > 0 && s != null && FeatureRuntime.MetaPendingSpell == s.Id
                            && FeatureRuntime.MetaPendingFrame == Time.frameCount;
                string kind = FeatureRuntime.MetaPendingKind;
                FeatureRuntime.MetaPendingCost = 0;
                FeatureRuntime.MetaPendingKind = null;
                FeatureRuntime.MetaPendingSpell = null;
                FeatureRuntime.MetaPendingFrame = -1;
                if (!paid)
                {
                    return;
                }
                // Spending goes through the counter only; PointsLeft then reflects it in the
                // notice.
                CharacterApi.SetCounter(SpentKey, CharacterApi.GetCounter(SpentKey) + cost);
                FeatureUi.Notify(kind + " Spell (" + cost + " SP, " + PointsLeft() + " left)");
            }
            catch (Exception e)
            {
                TWLog.Debug("[Features] metamagic OnCast failed: " + e.Message);
            }
        }
    }

    /// <summary>Find Familiar: summons the familiar.</summary>
    internal sealed class FamiliarFeature : ActiveBase
    {
        public override string Id { get { return "pact_familiar"; } }
        public override FeatureKey Key { get { return FeatureKey.Feature1; } }
        protected override string[] IconNames { get { return new[] { "WolfFang", "TrophyWolf" }; } }

        protected override string ComputeUses() { return Frac("pact_familiar", 1); }

        /// <summary>
        /// The tile reads as on while the familiar is alive.
        /// </summary>
        public override bool IsOn { get { return Familiar.Alive; } }

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail))
            {
                return false;
            }
            // The cooldown starts only when the summon succeeds.
            bool ok = Familiar.Summon(p, out fail);
            if (ok)
            {
                Cool(Anti);
            }
            return ok;
        }
    }

    /// <summary>Arcane Recovery: works on its own after a short rest; the tile only explains it.</summary>
    internal sealed class ArcaneRecoveryFeature : ActiveBase
    {
        public override string Id { get { return "arcane_recovery"; } }
        public override FeatureKey Key { get { return FeatureKey.Feature1; } }
        protected override string[] IconNames { get { return new[] { "Ruby", "Crystal" }; } }
        protected override string ComputeUses() { return "auto"; }

        public override bool TryActivate(Player p, out string fail)
        {
            // Always refuses; the message only explains the automatic behaviour.
            fail = "Arcane Recovery is automatic: finish a short rest to regain spell points (once a day).";
            return false;
        }
    }

    /// <summary>Breath Weapon: a cone whose element comes from the character's choice.</summary>
    internal sealed class BreathFeature : ActiveBase
    {
        /// <summary>
        /// Reused across activations to avoid allocating; cleared before the scan and again after
        /// the hits.
        /// </summary>
        private static readonly List<Character> Buf = new List<Character>(16);

        public override string Id { get { return "breath_weapon"; } }
        public override FeatureKey Key { get { return FeatureKey.Racial; } }
        protected override string[] IconNames { get { return new[] { "SulfurStone", "Thunderstone" }; } }

        protected override string ComputeUses() { return Frac("breath_weapon", 1); }

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail))
            {
                return false;
            }
            float range = FeatureCfg.BreathRange.Value;
            Vector3 from = p.GetCenterPoint();
            Vector3 dir = Targeting.AimDirection(p);
            Buf.Clear();
            // The search radius is padded so large creatures just past the range are found; the
            // exact test below adds each body's radius.
            List<Character> near = Targeting.Around(p.transform.position, range + 3f);
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (!Targeting.IsEnemy(p, c))
                {
                    continue;
                }
                Vector3 to = c.GetCenterPoint() - from;
                float dist = to.magnitude;
                if (dist > range + c.GetRadius())
                {
                    continue;
                }
                // Count the target whose body crosses a cone edge, not just its centre point.
                float girth = Mathf.Atan2(c.GetRadius(), Mathf.Max(0.1f, dist)) * Mathf.Rad2Deg;
                // Vector3.Angle measures from the aim axis, so BreathAngle acts as the cone's
                // half-width.
                if (Vector3.Angle(dir, to) - girth > FeatureCfg.BreathAngle.Value)
                {
                    continue;
                }
                if (!Targeting.HasLineOfSight(from, c.GetCenterPoint()))
                {
                    continue;  // a wall in between blocks the breath
                }
                Buf.Add(c);
            }
            // Fails before spending a use, so a breath with no target is free.
            if (Buf.Count == 0)
            {
                fail = "No enemy in the breath cone.";
                return false;
            }
            // One use per breath
            int ration = 1;
            if (!CharacterApi.TrySpendFeature("breath_weapon", ration))
            {
                fail = "Breath Weapon is used up until you take a short rest.";
                return false;
            }
            // A missing element choice falls back to fire.
            string element = CharacterApi.GetChoice(FeatureState.Rec, "dragon_element") ?? "Fire";
            DndDamage kind = ElementType(element);
            // The power switches at level 6, is multiplied by Tier(1), and then passes through
            // Scaling.Value with the elemental skill.
            float full = Scaling.Value((FeatureState.Level >= 6 ? FeatureCfg.BreathPower6.Value : FeatureCfg.BreathPower1.Value)
                                       * FeatureState.Tier(1), p, Skills.SkillType.ElementalMagic);
            int dc = SpellBridge.FeatureDc(p, Skills.SkillType.ElementalMagic);
            SpellBridge.FxOneShot(BreathFx(element), from + dir * Anti, dir, 1.2f);
            for (int i = 0; i < Buf.Count; i++)
            {
                Character c = Buf[i];
                // a successful save halves the damage
                float dmg = SpellBridge.TargetSaves(dc, c) ? full * 0.5f : full;
                FeatureHit.Elemental(p, c, kind, dmg, Skills.SkillType.ElementalMagic, c.GetCenterPoint() - from);
            }
            // The count is taken before the buffer is cleared for the toast.
            int hit = Buf.Count;
            Buf.Clear();
            Scaling.Train(p, Skills.SkillType.ElementalMagic, 1f);
            FeatureUi.Toast("Breath Weapon (" + hit + (hit == 1 ? " target)" : " targets)"));
            Cool(Anti);
            return true;
        }

        private static DndDamage ElementType(string e)
        {
            switch (e)
            {
                case "Cold":      return DndDamage.Cold;
                case "Lightning": return DndDamage.Lightning;
                case "Poison":    return DndDamage.Poison;
                case "Acid":      return DndDamage.Poison;  // acid is dealt as poison
                default:          return DndDamage.Fire;
            }
        }

        /// <summary>
        /// Unrecognised elements get the fire effect, matching ElementType's default.
        /// </summary>
        private static string BreathFx(string e)
        {
            switch (e)
            {
                case "Cold":
                    return "vfx_dragon_coldbreath";
                case "Lightning":
                    return "fx_chainlightning_hit";
                case "Poison":
                case "Acid":
                    return "fx_BonemawSerpent_poisonbreath";
                default:
                    return "fx_fenring_flames";
            }
        }
    }

    /// <summary>Stone's Endurance marker and read-outs; the feature itself works on its own.</summary>
    internal sealed class StoneEnduranceTile : ActiveBase
    {
        public override string Id { get { return "stone_endurance"; } }
        public override FeatureKey Key { get { return FeatureKey.Racial; } }
        protected override string[] IconNames { get { return new[] { "Stone", "ShieldBanded" }; } }
        protected override string ComputeUses() { return Frac("stone_endurance", 1); }

        public override bool TryActivate(Player p, out string fail)
        {
            // Always refuses; it reports the remaining uses of the passive feature.
            fail = "Stone's Endurance works by itself when a big hit lands (" + Frac("stone_endurance", 1) + " ready).";
            return false;
        }
    }

    /// <summary>Feature damage dealt as a ranged hit from the player under the given skill.</summary>
    internal static class FeatureHit
    {
        /// <summary>
        /// Zero skill raise keeps the hit itself from training the skill; a near-zero direction
        /// falls back to forward so normalising never divides by zero.
        /// </summary>
        private static HitData Base(Player p, Skills.SkillType skill, Vector3 dir)
        {
            HitData h = new HitData();
            h.m_point = Vector3.zero;
            h.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            h.m_skill = skill;
            h.m_skillRaiseAmount = 0f;
            h.m_skillLevel = p.GetSkillLevel(skill);
            h.m_ranged = true;
            h.m_dodgeable = false;
            h.m_blockable = false;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.SetAttacker(p);
            return h;
        }

        public static void Elemental(Player p, Character target, DndDamage type, float amount, Skills.SkillType skill, Vector3 dir)
        {
            // Null, dead or non-positive amounts are skipped, so no empty hit is ever sent.
            if (target == null || target.IsDead() || amount <= 0f)
            {
                return;
            }
            HitData h = Base(p, skill, dir);
            h.m_point = target.GetCenterPoint();
            SpellBridge.SetDamage(ref h.m_damage, type, amount);
            target.Damage(h);
        }

        public static void Radiant(Player p, Character target, float amount, Skills.SkillType skill)
        {
            if (target == null || target.IsDead() || amount <= 0f)
            {
                return;
            }
            // The hit direction runs from the player to the target.
            HitData h = Base(p, skill, target.transform.position - p.transform.position);
            h.m_point = target.GetCenterPoint();
            SpellBridge.SetRadiant(ref h.m_damage, amount);
            target.Damage(h);
        }
    }
}
