/*
 * Barbarian abilities: Rage spends one of a level-based number of uses per rest, applies a timed
 * Rage status and trains the held melee skill. Reckless Attack toggles its status on and off
 * without spending anything.
 */
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    internal sealed class RageFeature : ActiveBase
    {
        public override string Id => "rage";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "MeadBzerker", "Potion_bzerker", "SetEffect_BerserkerArmor" };

        /// <summary>
        /// Uses step at level thresholds: level 7 reads RageUsesLv6, level 4 reads RageUsesLv3 and
        /// levels below 3 read RageUsesLv1.
        /// </summary>
        public static int MaxUses()
        {
            int lv = FeatureState.Level;
            return lv >= 6 ? FeatureCfg.RageUsesLv6.Value
                 : lv >= 3 ? FeatureCfg.RageUsesLv3.Value
                 : FeatureCfg.RageUsesLv1.Value;
        }
        protected override string ComputeUses() => Frac("rage", MaxUses());
        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Rage);

        public override bool TryActivate(Player p, out string fail)
        {
            // All refusals come before TrySpendFeature, so a refused activation never costs a use.
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Rage)) { fail = "You are already raging."; return false; }
            if (!CharacterApi.TrySpendFeature("rage", MaxUses())) { fail = "You have no rage left until you rest."; return false; }

            FeatureStatus.Apply(p, FeatureStatus.H_Rage, FeatureCfg.RageSeconds.Value, 0);

            var w = p.GetCurrentWeapon();
            // Only a melee weapon in hand is trained; unarmed or ranged rages train nothing.
            if (w != null && FeatureState.IsMeleeSkill(w.m_shared.m_skillType))
                Scaling.Train(p, w.m_shared.m_skillType, 1f);

            SpellBridge.FxOneShot("fx_redlightning_burst", p.GetCenterPoint(), Vector3.up, Anti);
            FeatureUi.Toast("Rage!");
            Cool(Anti);
            return true;
        }
    }

    internal sealed class RecklessFeature : ActiveBase
    {
        public override string Id => "reckless_attack";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "MeadStrength", "Potion_strength", "AxeBerserkr" };
        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Reckless);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Pressing again while the status is active turns it off; neither direction spends
            // uses.
            if (FeatureStatus.Has(p, FeatureStatus.H_Reckless))
            {
                FeatureStatus.Remove(p, FeatureStatus.H_Reckless);
                FeatureUi.Notify("Reckless Attack off.");
            }
            else
            {
                FeatureStatus.Apply(p, FeatureStatus.H_Reckless, 0f, 0);
                FeatureUi.Notify("Reckless Attack: you hit harder and take more damage.");
            }
            // The same half-second cooldown follows both switching on and switching off.
            Cool(0.5f);
            return true;
        }
    }
}
