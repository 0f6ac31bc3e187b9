using System;
using HarmonyLib;
using TenthWorld.Core;
using TenthWorld.Features;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.UI
{
    /// <summary>
    /// The per-frame UI driver, on one GameObject that survives scene loads: it ticks the sheet,
    /// the radial and the HUD, then turns the mod's keys into actions.
    /// </summary>
    internal sealed class UiRunner : MonoBehaviour
    {
        private bool _hudBuilt;
        private float _errorLogAt;

        internal static void Create()
        {
            var go = new GameObject("TW_UiRunner") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<UiRunner>();
        }

        /// <summary>
        /// Throttles error logging to one error per 10 s of unscaled time, so a part that throws
        /// every frame does not flood the log.
        /// </summary>
        private void Fail(string what, Exception e)
        {
            if (Time.unscaledTime < _errorLogAt) return;
            _errorLogAt = Time.unscaledTime + 10f;
            TWLog.Error("[UI] " + what + " failed: " + e);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Player p = Player.m_localPlayer;
            CharacterRecord rec = CharacterApi.Local;

            // The sheet first, so its Escape close and delayed input release happen before any
            // key below can reopen it this frame.
            CharacterSheet.Tick(dt);

            // While the radial is open (and for its two-frame tail) it owns the keys.
            bool radialTookInput = false;
            try { radialTookInput = SpellRadial.Tick(p, rec); } catch (Exception e) { Fail("spell radial", e); }

            try
            {
                // The HUD needs a record. When the record goes away (logout, reset) it is torn
                // down once, and rebuilt by the next Tick with a record.
                if (rec != null) { TwHud.Tick(dt, p, rec, CharacterSheet.IsOpen); _hudBuilt = true; }
                else if (_hudBuilt) { TwHud.DestroyAll(); _hudBuilt = false; }
            }
            catch (Exception e) { Fail("HUD", e); }

            if (radialTookInput) return;
            try { UiController.HandleInput(p, rec); } catch (Exception e) { Fail("input", e); }
        }
    }

    /// <summary>
    /// What the mod's keys do: the sheet key toggles the sheet, the feature keys use the active
    /// feature bound to them, and the spell bar modifier with 1-8 casts a spell-bar slot.
    /// </summary>
    internal static class UiController
    {
        private static bool _openRequested;

        /// <summary>
        /// Asks for the sheet. It opens on the runner's next frame with no text UI open, so a
        /// request typed into the console waits until the console is closed.
        /// </summary>
        internal static void RequestOpen()
        {
            _openRequested = true;
        }

        internal static void HandleInput(Player p, CharacterRecord rec)
        {
            // Keys pressed while typing are text. A pending open waits as well.
            if (UiInput.TextUiOpen()) return;

            if (_openRequested)
            {
                // One try per request: if there is no player or record by now, it is dropped.
                _openRequested = false;
                CharacterSheet.Open();
                return;
            }

            if (UiInput.SheetPressed())
            {
                // Closing always works. Opening needs the game to take the player's input, so
                // the sheet never opens over the inventory, the map or a menu.
                if (CharacterSheet.IsOpen || UiInput.GameAcceptsInput(p)) CharacterSheet.Toggle();
                return;
            }

            // A downed player's keys still reach the feature, which refuses them with its reason.
            if (rec == null || CharacterSheet.IsOpen || !(UiInput.GameAcceptsInput(p) || Downed.IsDowned(p))) return;
            // ActiveFor holds at most one feature per key.
            foreach (IActiveFeature f in FeatureRegistry.ActiveFor(rec))
            {
                if (!UiInput.FeaturePressed(f.Key)) continue;
                // An empty reason is a silent failure (cooldown, dead player).
                if (!f.TryActivate(p, out string fail) && !string.IsNullOrEmpty(fail)) UiApi.Notify(fail);
                TwHud.MarkDirty();
            }
        }

        /// <summary>
        /// Selects the spell-bar slot (0-based) and casts it. An empty slot does nothing.
        /// </summary>
        internal static void CastSlot(Player p, CharacterRecord rec, int slot)
        {
            if (RadialRules.FilledSlot(rec.SpellBar, slot) < 0) return;
            if (CharacterSheet.IsOpen || SpellRadial.Blocking || !UiInput.GameAcceptsInput(p)) return;
            SpellControls.Select(rec, slot);
            if (!SpellEngine.TryCast(rec.SpellBar[slot], out string failure) && !string.IsNullOrEmpty(failure)) UiApi.Notify(failure);
            TwHud.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    internal static class Patch_SpellBar_Hotbar
    {
        /// <summary>
        /// With the spell bar modifier held, hotbar key n (1-8) casts spell-bar slot n instead of
        /// using the hotbar item, even when that slot is empty. Without a created character the
        /// hotbar works as usual.
        /// </summary>
        static bool Prefix(Player __instance, int index)
        {
            if (__instance != Player.m_localPlayer || !UiInput.ModifierHeld()) return true;
            CharacterRecord rec = CharacterApi.Local;
            if (rec == null || !rec.Confirmed) return true;
            UiController.CastSlot(__instance, rec, index - 1);
            return false;
        }
    }
}
