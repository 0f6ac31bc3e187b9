/*
 * Paladin abilities. Lay on Hands heals from a hit-point pool of LayPoolPerLevel × level, tracked
 * as an amount spent, and targets an allied player under the crosshair or else the user. Divine
 * Smite spends spell points for a Smite status whose duration grows with Faith.
 */
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    internal sealed class LayOnHandsFeature : ActiveBase
    {
        /// <summary>
        /// The counter records HP spent, not HP left, so the pool's maximum can rise with level
        /// without a reset.
        /// </summary>
        private const string PoolKey = "lay_on_hands_spent";

        public override string Id => "lay_on_hands";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "Honey", "MeadHealthMinor" };

        public static int PoolMax() => Mathf.RoundToInt(FeatureCfg.LayPoolPerLevel.Value * FeatureState.Level);
        /// <summary>
        /// For example, 5 per level at level 4 gives 20; with 12 spent, 8 is left, and overspending
        /// floors at 0.
        /// </summary>
        public static int PoolLeft() => Mathf.Max(0, PoolMax() - CharacterApi.GetCounter(PoolKey));
        protected override string ComputeUses() => PoolLeft() + " HP";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            int left = PoolLeft();
            if (left < 1) { fail = "Your Lay on Hands pool is empty until a long rest."; return false; }

            var other = Targeting.UnderCrosshair(p, 5f,
                c => c.IsPlayer() && Targeting.IsAlly(p, c), 12f);
            // With no allied player under the crosshair, the user is the target.
            var target = other != null ? other : (Character)p;

            float need = target.GetMaxHealth() - target.GetHealth();
            string who = ReferenceEquals(target, p) ? "You are" : (target is Player tp ? tp.GetPlayerName() + " is" : "They are");
            bool poisoned = HealingSupport.IsPoisoned(target);
            // A poisoned target at full health is still accepted, so the poison can be cured.
            if (need < 1f && !poisoned) { fail = who + " at full health."; return false; }

            // Heal is the smallest of scaled power, pool left and missing health: power 30, pool 8
            // and missing 20 give 8.
            float heal = Mathf.Min(Scaling.Value(FeatureCfg.LayPower.Value * FeatureState.Tier(1), p, Faith.Skill),
                Mathf.Min(left, need));
            // Curing poison forces at least 1 HP, so a cure alone still charges the pool 1 point.
            if (poisoned) { HealingSupport.CleansePoison(target); heal = Mathf.Max(1f, heal); }
            if (heal < 1f) { fail = "Nothing to heal."; return false; }

            // charge the pool only for hit points actually restored
            CharacterApi.SetCounter(PoolKey, CharacterApi.GetCounter(PoolKey) + Mathf.CeilToInt(heal));
            // Revival is attempted before healing.
            Downed.TryRevive(target);
            target.Heal(heal, true);
            HealingSupport.CleansePoison(target);
            Scaling.Train(p, Faith.Skill, 1f);

            SpellBridge.FxOneShot("vfx_Potion_health_medium", target.transform.position, Vector3.up, 1f);
            // PoolLeft is read after the charge, so it shows the new balance.
            FeatureUi.Notify("Lay on Hands: +" + Mathf.RoundToInt(heal) + " (" + PoolLeft() + " left)");
            Cool(Anti);
            return true;
        }
    }

    /// <summary>
    /// Divine Smite: spend spell points for a Smite buff whose duration
    /// scales with Faith. Cannot be cast while already active.
    /// </summary>
    internal sealed class DivineSmiteFeature : ActiveBase
    {
        public override string Id => "divine_smite";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "MaceSilver", "SwordSilver" };
        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Smite);
        protected override string ComputeUses() => SpellPoints.Current(Player.m_localPlayer) + " points";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // The buff does not stack, and this refusal comes before any points are spent.
            if (IsOn) { fail = "Divine Smite is already active."; return false; }
            if (!SpellPoints.TrySpend(p, AbilityRules.SmiteCost.Value))
            { fail = "Divine Smite needs " + AbilityRules.SmiteCost.Value + " spell points."; return false; }

            float faith = p.GetSkillLevel(Faith.Skill);
            // Duration runs from SmiteMin at Faith 0 to SmiteMax at Faith 100.
            float sec = AbilityRules.SmiteDuration(faith, AbilityRules.SmiteMin.Value, AbilityRules.SmiteMax.Value);
            FeatureStatus.Apply(p, FeatureStatus.H_Smite, sec, 0);
            Scaling.Train(p, Faith.Skill, 1f);

            FeatureUi.Notify("Divine Smite: radiant melee hits for " + Mathf.RoundToInt(sec) + " s.");
            Cool(Anti);
            return true;
        }
    }
}
