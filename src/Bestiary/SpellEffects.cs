using System;
using HarmonyLib;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>Status riders for creature hits: TWHitStatus sets the status effect an outgoing hit carries, by kind.</summary>
    public enum TWHitKind
    {
        VineRoot,       // SE rooted for Cfg.VineBlightRootSeconds
        BloodDrain,     // SE blood drain for Cfg.StirgeBleedSeconds
        OwlbearRoot,    // SE rooted for Cfg.OwlbearRootSeconds
        MimicRoot,      // SE rooted for Cfg.MimicRootSeconds
        Paralyze,       // SE paralyzed for SwampCfg.GhoulParalyzeSeconds, with SwampCfg.GhoulParalyzeChance
        Engulf,         // SE engulfed for SwampCfg.CubeEngulfSeconds
        Grapple,        // SE rooted for SwampCfg.MoundGrappleSeconds
        LeechBleed,     // SE bleed for SwampCfg.LeechBleedSeconds
        Drain,          // SE drained
    }

    /// <summary>
    /// Added to a creature; each outgoing hit gets at most one status rider, chosen by Kind.
    /// </summary>
    public sealed class TWHitStatus : MonoBehaviour, ITWOutgoing
    {
        public TWHitKind Kind;

        void ITWOutgoing.OnOutgoing(HitData hit)
        {
            if (hit.m_statusEffectHash != 0) return;                // one status per hit
            if (hit.GetTotalDamage() <= 0f) return;                 // no damage: no status either
            switch (Kind)
            {
                case TWHitKind.VineRoot: Set(hit, TWStatus.RootedHash, Cfg.VineBlightRootSeconds.Value); break;
                case TWHitKind.OwlbearRoot: Set(hit, TWStatus.RootedHash, Cfg.OwlbearRootSeconds.Value); break;
                case TWHitKind.MimicRoot: Set(hit, TWStatus.RootedHash, Cfg.MimicRootSeconds.Value); break;
                case TWHitKind.BloodDrain: Set(hit, TWStatus.BloodDrainHash, Cfg.StirgeBleedSeconds.Value); break;
                case TWHitKind.Paralyze:
                    // Random.value can return exactly 1, so a chance of 1 or more is checked
                    // separately to make it certain.
                    if (SwampCfg.GhoulParalyzeChance.Value >= 1f || UnityEngine.Random.value < SwampCfg.GhoulParalyzeChance.Value)
                        Set(hit, SwampStatus.ParalyzedHash, SwampCfg.GhoulParalyzeSeconds.Value);
                    break;
                case TWHitKind.Engulf: Set(hit, SwampStatus.EngulfedHash, SwampCfg.CubeEngulfSeconds.Value); break;
                case TWHitKind.Grapple: Set(hit, TWStatus.RootedHash, SwampCfg.MoundGrappleSeconds.Value); break;
                case TWHitKind.LeechBleed: Set(hit, SwampStatus.BleedHash, SwampCfg.LeechBleedSeconds.Value); break;
                // Drain sets its hash directly with no duration and no config check.
                case TWHitKind.Drain:
                    hit.m_statusEffectHash = TWStatus.DrainedHash;
                    hit.m_itemLevel = 1;
                    break;
            }
        }

        internal static void Set(HitData hit, int effectHash, float seconds)
        {
            // A duration of 0 or less turns the rider off without setting any hash.
            if (seconds <= 0f) return;
            hit.m_statusEffectHash = effectHash;
            // The duration travels in m_skillLevel; the hash set above also blocks any later rider
            // on this hit.
            hit.m_skillLevel = seconds;
            hit.m_itemLevel = 1;
        }
    }
}
