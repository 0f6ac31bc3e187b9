/*
 * Holds session-wide mutable ability state that feature code reads and writes, such as the armed
 * smite, the metamagic mode, pending metamagic details and ability ready times. The runner clears
 * it through Reset whenever the local player changes. The UI helpers wrap display calls so
 * failures never propagate: Popup logs them, while Notify and Toast discard them.
 */
using UnityEngine;

namespace TenthWorld.Features {
    internal static class FeatureRuntime {
        public static bool SmiteArmed;
        public static int MetaMode;
        public static int MetaPendingCost;
        public static string MetaPendingKind;
        public static string MetaPendingSpell;
        /// <summary>
        /// -1 means no metamagic frame is pending, and Reset restores this value.
        /// </summary>
        public static int MetaPendingFrame = -1;
        public static float SneakReadyAt;
        public static float UncannyReadyAt;
        public static float SongModeResetAt;
        public static int SongMode;
        public static void Reset() {
            SmiteArmed = false; MetaMode = 0; MetaPendingCost = 0; MetaPendingKind = null; MetaPendingSpell = null; MetaPendingFrame = -1;
            SneakReadyAt = 0f; UncannyReadyAt = 0f; SongMode = 0;
        }
    }

    internal static class FeatureUi {
        public static void Popup(Vector3 pos, string text, bool player = false) {
            // No popup is shown unless both DamageText and the routed RPC instance exist.
            try { if (DamageText.instance != null && ZRoutedRpc.instance != null) DamageText.instance.ShowText(DamageText.TextType.Bonus, pos, text, player); }
            catch (System.Exception e) { TWLog_Debug("popup failed: " + e.Message); }
        }
        public static void Notify(string text) { try { TenthWorld.UI.UiApi.Notify(text); } catch { } }
        public static void Toast(string text) { try { TenthWorld.UI.UiApi.Toast(text); } catch { } }
        static void TWLog_Debug(string s) { Core.TWLog.Debug("[Features] " + s); }
    }
}
