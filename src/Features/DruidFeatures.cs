/*
 * Druid and fighter abilities: Wild Growth passes casting and spell-point spending to Wild.Cast,
 * Second Wind heals once per short rest, and Action Surge applies a timed status once per short
 * rest.
 */
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    internal sealed class WildGrowthFeature : ActiveBase
    {
        public override string Id => "wild_growth";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "AncientSeed", "BeechSeeds" };
        /// <summary>
        /// Shows the current spell-point total rather than a used-over-max fraction.
        /// </summary>
        protected override string ComputeUses() => SpellPoints.Current(Player.m_localPlayer) + " points";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            bool ok = Wild.Cast(p, out fail);
            // Cooldown only after a successful cast; a failure can be retried at once.
            if (ok) Cool(1f);
            return ok;
        }
    }

    internal sealed class SecondWindFeature : ActiveBase
    {
        public override string Id => "second_wind";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "MeadHealthMedium", "Potion_health_medium" };
        protected override string ComputeUses() => Frac("second_wind", 1);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Being within 0.5 HP of maximum counts as full, and this is checked before the use is
            // spent.
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f) { fail = "You are at full health."; return false; }
            if (!CharacterApi.TrySpendFeature("second_wind", 1)) { fail = "Second Wind is used up until you take a short rest."; return false; }

            // Heal is a flat amount plus a per-level amount, for example 10 + 2 × 5 = 20 at level
            // 5, then multiplied by SecondWindMult and Tier(1), then scaled by Blocking skill.
            float heal = FeatureCfg.SecondWindFlat.Value + FeatureCfg.SecondWindPerLevel.Value * FeatureState.Level;
            heal *= FeatureCfg.SecondWindMult.Value * FeatureState.Tier(1);
            heal = Scaling.Value(heal, p, Skills.SkillType.Blocking);
            p.Heal(heal, true);
            Scaling.Train(p, Skills.SkillType.Blocking, 1f);

            SpellBridge.FxOneShot("vfx_Potion_health_medium", p.transform.position, Vector3.up, 1f);
            FeatureUi.Toast("Second Wind");
            Cool(Anti);
            return true;
        }
    }

    internal sealed class ActionSurgeFeature : ActiveBase
    {
        public override string Id => "action_surge";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "MeadStaminaMedium", "Potion_stamina_medium" };
        protected override string ComputeUses() => Frac("action_surge", 1);
        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Surge);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Refused silently while the surge is active, without spending a use.
            if (FeatureStatus.Has(p, FeatureStatus.H_Surge)) { fail = ""; return false; }
            if (!CharacterApi.TrySpendFeature("action_surge", 1)) { fail = "Action Surge is used up until you take a short rest."; return false; }

            FeatureStatus.Apply(p, FeatureStatus.H_Surge, FeatureCfg.SurgeSeconds.Value, 0);
            SpellBridge.FxOneShot("fx_shield_start", p.GetCenterPoint(), Vector3.up, Anti);
            FeatureUi.Toast("Action Surge!");
            Cool(Anti);
            return true;
        }
    }
}
