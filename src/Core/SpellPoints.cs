using System;

namespace TenthWorld.Core
{
    /// <summary>
    /// Spell-point pool casting: every cast of level one or higher spends points from a pool sized by
    /// the class's slot table, and spells of 6th level and up can each be cast once per long rest.
    /// The character record stores only the points spent.
    /// </summary>
    public static class SpellPoints
    {
        /// Spell levels from this one up are limited to one cast per level per long rest.
        public const int OncePerRestFrom = 6;

        internal const string ArcaneRecoveryDayKey = "arcane_recovery_day";

        /// Point cost by spell level (index 0 unused).
        private static readonly int[] CostByLevel = { 0, 2, 3, 5, 6, 7, 9, 10, 11, 13 };

        /// <summary>
        /// Levels outside 1-9, cantrips included, cost nothing.
        /// </summary>
        public static int Cost(int spellLevel)
            => spellLevel >= 1 && spellLevel <= 9 ? CostByLevel[spellLevel] : 0;

        /// <summary>Full pool for a class at a level (0 for non-casters).</summary>
        public static int MaxFor(ClassId cls, int level)
        {
            int[] slots = SlotTables.Slots(cls, level);
            int max = 0;
            // Slots must have at least 10 entries, with index 0 unused. For example, 4 first-level
            // and 2 second-level slots give 4*2 + 2*3 = 14 points.
            for (int n = 1; n <= 9; n++) max += slots[n] * Cost(n);
            return max;
        }

        /// <summary>Full pool for the player's current class and level (0 for no player).</summary>
        public static int Max(Player player) => player == null ? 0 : MaxFor(CharacterApi.ClassOf(player), CharacterApi.LevelOf(player));

        /// <summary>Points left in the local player's pool (0 for any other player).</summary>
        public static int Current(Player player)
        {
            CharacterRecord r = RecordOf(player);
            return r == null ? 0 : Current(r);
        }

        /// <summary>Spends points from the local player's pool if enough are left.</summary>
        public static bool TrySpend(Player player, int points)
        {
            CharacterRecord r = RecordOf(player);
            if (r == null || !TrySpend(r, points)) return false;
            // A zero spend succeeds without changing the record, so nothing needs saving.
            if (points > 0) CharacterStore.MarkDirty();
            return true;
        }

        /// <summary>Returns points to the pool (a cast refund / a point restored), never above max.</summary>
        public static void Restore(Player player, int points)
        {
            CharacterRecord r = RecordOf(player);
            // Restore returns false when nothing was spent, so an empty refund marks nothing
            // dirty.
            if (r != null && Restore(r, points)) CharacterStore.MarkDirty();
        }

        // ---------------------------------------------------------------- record-level math

        internal static int Current(CharacterRecord r) =>
            r == null ? 0 : Math.Max(0, MaxFor(r.Class, r.Level) - Math.Max(0, r.SpellPointsUsed));

        internal static bool TrySpend(CharacterRecord r, int points)
        {
            if (r == null || points < 0) return false;
            if (points == 0) return true;
            if (Current(r) < points) return false;
            // A negative stored value is treated as 0 before adding.
            r.SpellPointsUsed = Math.Max(0, r.SpellPointsUsed) + points;
            return true;
        }

        internal static bool Restore(CharacterRecord r, int points)
        {
            // Spending is clamped at 0 below, so a restore never raises the pool above its max.
            if (r == null || points <= 0 || r.SpellPointsUsed <= 0) return false;
            r.SpellPointsUsed = Math.Max(0, r.SpellPointsUsed - points);
            return true;
        }

        internal static void Refill(CharacterRecord r)
        {
            if (r != null) r.SpellPointsUsed = 0;
        }

        /// <summary>The highest spell level the character can cast at all.</summary>
        internal static int HighestSpellLevel(CharacterRecord r) =>
            r == null ? 0 : SlotTables.HighestSlotLevel(r.Class, r.Level);

        /// <summary>Player-facing reason <paramref name="spellLevel"/> cannot be cast now, or null when it can.
        /// Cantrips (level 0) are always castable. One message per failure, shown as-is on the HUD line.</summary>
        internal static string CannotPay(CharacterRecord r, int spellLevel, string spellName)
        {
            if (r == null) return "You have no character yet.";
            if (spellLevel <= 0) return null;
            string what = string.IsNullOrEmpty(spellName) ? "That spell" : spellName;
            int highest = HighestSpellLevel(r);
            // Checked first: a level too high gives that reason, even when the lock or the point
            // total would also block the cast.
            if (spellLevel > highest)
                return what + " needs " + Ordinal(spellLevel) + "-level spells" + (highest > 0 ? " (you can cast up to " + Ordinal(highest) + ")." : ".");
            if (spellLevel >= OncePerRestFrom && LockedUntilLongRest(r, spellLevel))
                return "You have already cast a " + Ordinal(spellLevel) + "-level spell since your last long rest.";
            int cost = Cost(spellLevel);
            int have = Current(r);
            if (have < cost) return "Not enough spell points: " + what + " costs " + cost + ", you have " + have + ".";
            return null;
        }

        /// <summary>
        /// Pays for one cast. True to proceed with the cast; false means nothing was spent and
        /// <paramref name="fail"/> is the player message.
        /// </summary>
        internal static bool TryPay(CharacterRecord r, int spellLevel, string spellName, out string fail)
        {
            fail = CannotPay(r, spellLevel, spellName);
            if (fail != null) return false;
            if (spellLevel <= 0) return true;
            // CannotPay has already checked that enough points are left, so this spend cannot
            // fail.
            TrySpend(r, Cost(spellLevel));
            if (spellLevel >= OncePerRestFrom) r.SlotsUsed[spellLevel]++;
            return true;
        }

        /// <summary>Undoes a cast failure after charging: the points come back and the 6th-9th slot is released.</summary>
        internal static void Refund(CharacterRecord r, int spellLevel)
        {
            if (r == null || spellLevel <= 0 || spellLevel > 9) return;
            Restore(r, Cost(spellLevel));
            // The slot count is only decreased when above 0, so extra refunds never make it
            // negative.
            if (spellLevel >= OncePerRestFrom && r.SlotsUsed != null && r.SlotsUsed[spellLevel] > 0) r.SlotsUsed[spellLevel]--;
        }

        /// <summary>True when a 6th-9th level spell of this level was already cast since the last long rest.</summary>
        internal static bool LockedUntilLongRest(CharacterRecord r, int spellLevel) =>
            spellLevel >= OncePerRestFrom && spellLevel <= 9 && r?.SlotsUsed != null && spellLevel < r.SlotsUsed.Length && r.SlotsUsed[spellLevel] > 0;

        /// <summary>Wizard Arcane Recovery, once per in-game day: restores points equal to character level times
        /// <see cref="ArcaneRecoveryPerLevel"/>. <paramref name="day"/> is the in-game day number; returns the points
        /// actually regained (0 when already used that day).</summary>
        internal static int ArcaneRecovery(CharacterRecord r, int day)
        {
            if (r == null || r.Class != ClassId.Wizard || !CharacterApi.HasFeature(r, "arcane_recovery")) return 0;
            // The marker is stored as day + 1, so a stored 0 never counts as used, even on day 0.
            if (r.Counters.TryGetValue(ArcaneRecoveryDayKey, out int lastDay) && lastDay == day + 1) return 0;
            int before = Current(r);
            // A negative per-level rate gives no points. At level 5 and rate 1.0, the grant is 5.
            int grant = (int)Math.Round(r.Level * Math.Max(0f, ArcaneRecoveryPerLevel));
            // With nothing spent, Restore fails and no day is recorded, so the use is kept for
            // later that day.
            if (grant <= 0 || !Restore(r, grant)) return 0;
            r.Counters[ArcaneRecoveryDayKey] = day + 1;
            // Can be less than the grant. With 3 points spent and a grant of 5, it returns 3.
            return Current(r) - before;
        }

        public static float ArcaneRecoveryPerLevel = 1f;

        internal static string Ordinal(int n)
        {
            int mod100 = n % 100;
            // 11, 12 and 13 take "th", as do 111-113, while 21 gives "21st".
            if (mod100 >= 11 && mod100 <= 13) return n + "th";
            switch (n % 10)
            {
                case 1: return n + "st";
                case 2: return n + "nd";
                case 3: return n + "rd";
                default: return n + "th";
            }
        }

        /// <summary>
        /// Only the local player has a stored record, so every Player overload above does nothing,
        /// or returns 0, for any other player.
        /// </summary>
        private static CharacterRecord RecordOf(Player player)
            => player != null && player == Player.m_localPlayer ? CharacterStore.Local : null;
    }
}
