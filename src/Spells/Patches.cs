/*
 * Harmony patches that let spell statuses change the game's own AI and combat methods. Each prefix
 * checks the character involved. Where an invisible, no-heal, mocked or silenced condition
 * applies, it either changes the data passed in or returns false with a forced result, so the
 * original method is skipped. Every prefix wraps its checks in a try block, and on any exception
 * the original method runs unchanged.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Rules;
using TenthWorld.Effects;
namespace TenthWorld.Spells
{
    // ======================================================================
    // BaseAI.CanHearTarget — an invisible target cannot be heard unless it
    // stands within 4 m of the listener.
    // ======================================================================
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Transform), typeof(float), typeof(Character) })]
    internal static class Patch_BaseAI_CanHearTarget
    {
        // Returning true lets the game's own hearing test decide, while returning false skips it
        // and uses __result instead. Example: an invisible target 3 m away falls through to the
        // normal test, but one 6 m away is never heard.
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                if (target == null || me == null) return true;
                if (!Patch_BaseAI_CanSeeTarget.IsInvisible(target)) return true;   // vanilla hearing stands
                if (Vector3.Distance(me.position, target.transform.position) <= 4f) return true; // adjacent: you bump into them
                __result = false; return false;
            }
            catch (Exception e) { TWLog.Debug("[Spells] hearing patch failed: " + e.Message); }
            return true;
        }
    }

    // ======================================================================
    // Healing is blocked on characters carrying the no-heal status.
    // ======================================================================
    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    internal static class Patch_Character_RPC_Heal
    {
        /// <summary>
        /// A false return skips the original RPC_Heal, so the whole heal is dropped for a character
        /// with the no-heal status. The effect-count check avoids the lookup when no effects are
        /// active.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            try
            {
                var se = __instance.GetSEMan();
                if (se != null && se.GetStatusEffects().Count > 0 && se.HaveStatusEffect(SpellStatus.H_NoHeal))
                    return false;
            }
            catch { }
            return true;
        }
    }

    // ======================================================================
    // Mockery's damage modifier: a locally owned, non-player attacker that
    // carries the mocked status has its hit damage scaled.
    // ======================================================================
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Patch_Character_Damage_Mocked
    {
        /// <summary>
        /// Runs before Character.Damage and changes the hit in place, so the original applies the
        /// scaled amounts. The ownership check limits the scaling to the client that owns the
        /// attacker's network view.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            try
            {
                if (hit == null || !hit.HaveAttacker()) return;
                var attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer()) return;
                if (attacker.m_nview == null || !attacker.m_nview.IsValid() || !attacker.m_nview.IsOwner()) return;
                var se = attacker.GetSEMan();
                if (se != null && se.GetStatusEffects().Count > 0 && se.HaveStatusEffect(SpellStatus.H_Mocked))
                    hit.m_damage.Modify(SpellCfg.MockeryDamageMult.Value);
            }
            catch { }
        }
    }

    // ======================================================================
    // Silence: block mobs' spell attacks while silenced. Spell attacks are
    // identified by skill (Elementalmagic / Bloodmagic), item name, or the
    // wielder's prefab name.
    // ======================================================================
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Patch_Humanoid_StartAttack_Silenced
    {
        /// <summary>
        /// Only non-players that are silenced and hold a weapon are checked. For them, a spell
        /// attack makes StartAttack report failure without running the original.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (__instance.IsPlayer()) return true;
                var se = __instance.GetSEMan();
                if (se == null || se.GetStatusEffects().Count == 0 || !se.HaveStatusEffect(SpellStatus.H_Silenced)) return true;
                var w = __instance.GetCurrentWeapon();
                if (w == null || w.m_shared == null) return true;
                if (IsSpellAttack(w, __instance))
                {
                    __result = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// A weapon counts as a spell if its skill is elemental or blood magic, or if any listed
        /// word appears in the lowercased item name, drop prefab name or wielder prefab name.
        /// Matching is by substring, so a wielder prefab containing "cultist" marks every weapon it
        /// holds as a spell.
        /// </summary>
        private static bool IsSpellAttack(ItemDrop.ItemData w, Character owner)
        {
            var st = w.m_shared.m_skillType;
            if (st == Skills.SkillType.ElementalMagic || st == Skills.SkillType.BloodMagic) return true;
            string s = (w.m_shared.m_name + " " + (w.m_dropPrefab != null ? w.m_dropPrefab.name : "")
                       + " " + Utils.GetPrefabName(owner.gameObject)).ToLowerInvariant();
            return s.Contains("staff") || s.Contains("shaman") || s.Contains("mage")
                || s.Contains("witch") || s.Contains("nova") || s.Contains("fireball")
                || s.Contains("cultist");
        }
    }
}
