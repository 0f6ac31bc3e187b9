/*
 * Cycles the shared metamagic mode 0 → 1 → 2 → 0 and announces the new mode with its cost; no
 * points are spent when switching.
 */
using TenthWorld.Core;

namespace TenthWorld.Features
{
    internal sealed class MetamagicFeature : ActiveBase
    {
        public override string Id => "metamagic";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "Crystal", "GemstoneBlue" };
        public override string Name => "Metamagic (" + Metamagic.ModeName(FeatureRuntime.MetaMode) + ")";
        /// <summary>
        /// Any mode other than 0 counts as on.
        /// </summary>
        public override bool IsOn => FeatureRuntime.MetaMode != 0;
        protected override string ComputeUses() => Metamagic.PointsLeft() + "/" + Metamagic.PointsMax() + " SP";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Mode 2 wraps back to 0.
            FeatureRuntime.MetaMode = (FeatureRuntime.MetaMode + 1) % 3;
            string cost = FeatureRuntime.MetaMode == 1 ? " (" + FeatureCfg.QuickenedCost.Value + " SP)"
                        : FeatureRuntime.MetaMode == 2 ? " (spell level SP)"
                        : "";
            FeatureUi.Notify("Metamagic: " + Metamagic.ModeName(FeatureRuntime.MetaMode) + cost);
            Cool(0.4f);
            return true;
        }
    }
}
