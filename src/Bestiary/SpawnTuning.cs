/*
 * Keeps a baseline copy of each SpawnData's chance and cap when Track records it, and Apply
 * rewrites the live fields from that baseline on every pass, so multipliers never compound across
 * passes. Track must have seen an entry before Apply will touch it, because entries missing from
 * the baseline map are skipped. Apply runs at most once per five seconds of unscaled time unless
 * forced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// Retunes the NATIVE spawn path: each tracked SpawnData gets its design chance and
    /// cap scaled by the creature's spawn multiplier, and is enabled only while the
    /// creature's spawns are allowed.
    /// </summary>
    internal static class SpawnTuning
    {
        private struct Baseline { public float Chance; public int Max; }
        private static readonly Dictionary<SpawnSystem.SpawnData, Baseline> Design = new Dictionary<SpawnSystem.SpawnData, Baseline>();
        private static float _nextApply;

        public static void Track(CreatureDef def, IEnumerable<SpawnSystem.SpawnData> spawns)
        {
            if (spawns == null) return;
            foreach (var sd in spawns)
            {
                if (sd == null) continue;
                // Indexing rather than Add means tracking the same SpawnData twice overwrites its
                // baseline instead of throwing.
                Design[sd] = new Baseline { Chance = sd.m_spawnChance, Max = sd.m_maxSpawned };
                def.LiveSpawns.Add(sd);
            }
        }

        public static void Apply(bool force)
        {
            float now = Time.unscaledTime;
            // _nextApply starts at 0, so the first unforced call runs; a forced call bypasses the
            // wait but still pushes the next window five seconds out.
            if (!force && now < _nextApply) return;
            _nextApply = now + 5f;
            foreach (var def in Catalog.All)
            {
                if (def.LiveSpawns.Count == 0 || def.Enabled == null || def.SpawnMultiplier == null) continue;
                bool on = def.SpawnsAllowed;
                float mult = def.SpawnMultiplier.Value;
                foreach (var sd in def.LiveSpawns)
                {
                    if (!Design.TryGetValue(sd, out var b)) continue;
                    sd.m_enabled = on;
                    // Chance is kept as a percentage: base 20 at multiplier 2.5 gives 50, and at 6
                    // it is clipped to 100.
                    sd.m_spawnChance = Mathf.Clamp(b.Chance * mult, 0f, 100f);
                    // Base cap 3 at multiplier 0.4 gives RoundToInt(1.2) = 1; a zero multiplier is
                    // raised to 0.01 and the result floored at 1, so the cap never reaches zero
                    // and only m_enabled turns an entry off.
                    sd.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(b.Max * Mathf.Max(mult, 0.01f)));
                }
            }
        }
    }
}
