using System;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// Life drain → maximum health (per-player stacks in m_customData), applied as a
    /// factor on the health total of GetTotalFoodValue. OnSpawned restores the Drained
    /// status effect while stacks remain.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Player_GetTotalFoodValue
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref float hp)
        {
            // Last: the drain cap lands on the final total regardless of load order.
            try { float f = TWDrain.MaxHealthFactor(__instance); if (f < 1f) hp *= f; }
            catch (System.Exception e) { Safe.Log("Player.GetTotalFoodValue postfix", e); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Patch_Player_OnSpawned
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance) { TWDrain.RestoreEffect(__instance); }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Patch_Player_OnDeath
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance) { TWDrain.OnDeath(__instance); }
    }

    /// <summary>Ragdolls are a separate object, so they must carry the creature's scale
    /// and tint too.</summary>
    [HarmonyPatch(typeof(Character), "OnRagdollCreated")]
    internal static class Patch_Character_OnRagdollCreated
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, Ragdoll ragdoll)
        {
            TWRagdoll.Style(__instance, ragdoll);
        }
    }

    /// <summary>Idempotence marker: a ragdoll is styled only once.</summary>
    public sealed class TWRagdollMark : MonoBehaviour { }

    internal static class TWRagdoll
    {
        public static void Style(Character creature, Ragdoll ragdoll)
        {
            try
            {
                if (creature == null || ragdoll == null) return;
                if (!creature.TryGetComponent(out TWCreature tw) || tw.Def == null) return;
                var def = tw.Def;
                // The scale counts as changed only if it is not approximately 1, which avoids
                // float noise.
                bool scale = !Mathf.Approximately(def.Scale, 1f);
                if (!scale && !def.Tint.HasValue) return;
                // The mark is added before scaling, so a second call cannot compound the scale.
                // For example, 1.2 would otherwise become 1.44.
                if (ragdoll.GetComponent<TWRagdollMark>() != null) return; // already styled
                ragdoll.gameObject.AddComponent<TWRagdollMark>();
                if (scale) ragdoll.transform.localScale *= def.Scale;
                if (def.Tint.HasValue) TWTint.Apply(ragdoll.gameObject, def.Tint.Value);
            }
            catch (System.Exception e) { Safe.Log("TWRagdoll.Style", e); }
        }
    }
}
