namespace TenthWorld.Bestiary
{
    /// <summary>
    /// A creature component that watches the hits it takes. TWCreature calls the three steps in
    /// order for each hit: before resistances, just before the damage lands, and after it.
    /// </summary>
    public interface ITWDamageObserver
    {
        void OnIncoming(HitData hit);
        void OnBeforeApply(HitData hit);
        void OnAfterApply(HitData hit, float healthBefore);
    }

    /// <summary>A creature component told when one of its own hits lands on a target.</summary>
    public interface ITWHitLanded
    {
        void OnHitLanded(Character target, HitData hit);
    }

    /// <summary>A creature component that may change the hits the creature deals.</summary>
    public interface ITWOutgoing
    {
        void OnOutgoing(HitData hit);
    }

    /// <summary>What a TWRaiser master raises.</summary>
    public enum TWRaiseKind
    {
        None = 0,
        WightZombie,
        NecroSkeleton,
    }
}
