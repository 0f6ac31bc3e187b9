using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>
    /// Poison state and cure for players, including players on other machines.
    ///
    /// The owner publishes whether the player is poisoned in a ZDO flag, so
    /// others can read it, and the cure is sent as a parameterless RPC on the
    /// target's own network view, which only the owner acts on.
    /// </summary>
    internal static class HealingSupport
    {
        /// <summary>
        /// Both names must be identical on every machine in the session, because the flag and the
        /// RPC are found by name.
        /// </summary>
        internal const string PoisonKey = "TWF_poisoned";
        internal const string PoisonRpc = "TWF_CleansePoison";

        internal static bool IsPoisoned(Character target)
        {
            ZNetView nv = target?.m_nview;
            if (nv == null || !nv.IsValid()) return false;
            // A remote player's poison is read from the owner's flag. It changes only when the
            // owner runs SyncPoison or receives the cure.
            if (!nv.IsOwner()) return nv.GetZDO().GetBool(PoisonKey, false);
            return target.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode());
        }

        internal static void SyncPoison(Player player)
        {
            if (player?.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
                player.m_nview.GetZDO().Set(PoisonKey, player.GetSEMan().HaveStatusEffect("Poison".GetStableHashCode()));
        }

        /// <summary>
        /// Sent whether or not the target is poisoned; only the owner's handler acts on it.
        /// </summary>
        internal static void CleansePoison(Character target)
        {
            ZNetView nv = target?.m_nview;
            if (nv == null || !nv.IsValid()) return;
            nv.InvokeRPC(PoisonRpc); // parameterless, so neither side boxes anything
        }
    }

    /// <summary>
    /// Every player registers the cure; only the owner of the player acts on
    /// it, removing the poison and clearing the shared flag.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Patch_Player_PoisonCure
    {
        private static void Postfix(Player __instance)
        {
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid()) return;

            // The sender id is ignored, so any peer may cure.
            view.Register(HealingSupport.PoisonRpc, (long _) =>
            {
                if (!view.IsOwner()) return;
                __instance.GetSEMan().RemoveStatusEffect("Poison".GetStableHashCode(), true);
                // Cleared right away so others see the cure before the next SyncPoison.
                view.GetZDO().Set(HealingSupport.PoisonKey, false);
            });
        }
    }
}
