/*
 * Two small timers with no Unity dependency: a one-shot bleed-out countdown, and an accumulator
 * that adds up an interact hold only while pulses keep arriving close together.
 */
using System;

namespace TenthWorld.Core
{
    /// <summary>Revive bleed-out clock, Unity-free.</summary>
    internal sealed class DownedClock
    {
        /// <summary>
        /// Begin sets Active to true; Advance reaching zero or Revive sets it to false.
        /// </summary>
        internal bool Active { get; private set; }
        internal float Remaining { get; private set; }

        internal bool Begin(float seconds)
        {
            // Refuses to restart while running, which is why callers create a new clock for each
            // downed period.
            if (Active) return false;
            Active = true;
            // A duration of zero or less is raised to 0.01 s, so the clock always runs for at
            // least one Advance.
            Remaining = Math.Max(0.01f, seconds);
            return true;
        }

        internal bool Advance(float dt)
        {
            if (!Active) return false;
            // Negative dt counts as zero, and Remaining never drops below zero.
            Remaining = Math.Max(0f, Remaining - Math.Max(0f, dt));
            if (Remaining > 0f) return false;
            Active = false;
            return true;
        }

        internal bool Revive()
        {
            if (!Active) return false;
            Active = false;
            Remaining = 0f;
            return true;
        }
    }

    internal sealed class ReviveHold
    {
        /// <summary>
        /// Starting far in the past makes the first pulse count as a gap and reset progress.
        /// </summary>
        double _last = -100;
        internal float Progress { get; private set; }

        internal bool Pulse(double now, float seconds)
        {
            double dt = now - _last;
            // Each pulse adds the time since the previous one, capped at 0.25 s. A gap over 0.4 s,
            // or time going backwards, resets progress to zero. Example: pulses at 10.0, 10.1 and
            // 10.2 give 0, 0.1 and 0.2.
            Progress = dt < 0 || dt > 0.4 ? 0 : Progress + (float)Math.Min(dt, 0.25);
            _last = now;
            return Progress >= seconds;
        }

        internal void Reset() { Progress = 0; _last = -100; }
    }
}
