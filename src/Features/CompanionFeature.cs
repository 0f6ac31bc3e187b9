/*
 * Animal Companion delegates bonding to Companion.Bond after the shared checks, shows
 * Companion.StatusText as its uses text, and applies a cooldown only on success, so a failed bond
 * can be retried at once.
 */
using TenthWorld.Core;

namespace TenthWorld.Features
{
    internal sealed class CompanionFeature : ActiveBase
    {
        public override string Id => "animal_companion";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "MeadTamer", "Potion_tamer", "TrophyWolf" };
        protected override string ComputeUses() => Companion.StatusText();

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            bool ok = Companion.Bond(p, out fail);
            if (ok) Cool(1f);
            return ok;
        }
    }
}
