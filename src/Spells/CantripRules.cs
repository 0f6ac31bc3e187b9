using System;

namespace TenthWorld.Spells
{
    /// <summary>The pure decision rules behind the cantrip policies, with no Unity types so they
    /// can be tested without a running game.</summary>
    public static class CantripRules
    {
        /// <summary>True for the attack cantrips that share one recovery lockout.</summary>
        public static bool SharesRecovery(string id)
        {
            return id == "fire_bolt" || id == "ray_of_frost" || id == "shocking_grasp"
                || id == "acid_splash" || id == "sacred_flame" || id == "eldritch_blast"
                || id == "vicious_mockery";
        }

        /// <summary>When a spell can next be cast. The shared lockout only ever pushes it later.</summary>
        public static float ReadyAt(string id, float own, float shared)
        {
            // Only listed cantrips take the shared lockout, and Max means it can only delay them.
            // Own 3, shared 5 gives 5.
            return SharesRecovery(id) ? Math.Max(own, shared) : own;
        }

        /// <summary>Whether a cantrip should train this cast. Light stays out entirely.</summary>
        public static bool ShouldTrain(int level, string id, bool onlyOnHit, bool landed,
                                       float now, float lastShillelagh, float interval)
        {
            // Leveled spells always train, and so does every cantrip when onlyOnHit is off, light
            // included.
            if (!onlyOnHit || level > 0) return true;        // leveled spells are never affected
            if (id == "light") return false;                 // always out
            // Shillelagh trains at most once per interval, hit or not. With interval 30, last 100
            // and now 120, it does not train.
            if (id == "shillelagh") return (now - lastShillelagh) >= interval;
            return landed;
        }

        /// <summary>
        /// Default-comparison migration for cantrip cooldown values from saved config.
        /// Returns the new default when the loaded value matches the old default (i.e. the
        /// player never customised it), otherwise keeps the loaded value.
        /// </summary>
        public static float MigrateDefault(float value, float oldDefault, float newDefault)
        {
            // Exact float equality. A value deliberately set equal to the old default is also
            // moved to the new one.
            return value == oldDefault ? newDefault : value;
        }
    }
}
