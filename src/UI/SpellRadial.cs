/*
 * Shows an eight-slot spell wheel over the HUD while the radial input is held, and commits the
 * hovered filled slot on release. Tick drives it each frame: it opens the wheel, tracks the
 * hovered wedge from the mouse or right stick, and closes it on cancel, on release or when the
 * player's state no longer allows it. Build lazily creates the overlay once and fills the Wedges,
 * Icons and Names arrays, which Refresh then restyles by slot index. The static fields form one
 * shared state, and Destroy resets all of it.
 */
using Jotunn.Managers;
using System;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace TenthWorld.UI
{
    internal static class SpellRadial
    {
        private static readonly SpellRadialWedge[] Wedges = new SpellRadialWedge[8];
        private static readonly Image[] Icons = new Image[8];
        private static readonly Text[] Names = new Text[8];
        private static RectTransform _overlay, _ring;
        private static Text _title, _reason;
        /// <summary>
        /// _blocking can stay true after _open turns false, because Close leaves input blocked
        /// until _unblockFrame.
        /// </summary>
        private static bool _open, _blocking;
        /// <summary>
        /// _hover is -1 when no filled slot is pointed at; _unblockFrame is -1 when no delayed
        /// unblock is pending.
        /// </summary>
        private static int _unblockFrame = -1, _hover = -1;
        /// <summary>
        /// Unscaled-time deadline for the next periodic Refresh while the wheel stays open.
        /// </summary>
        private static float _refreshAt;
        private static Player _owner;
        internal static bool Blocking => _blocking;

        /// <summary>
        /// Tears down the overlay and resets all state, unblocking input at once instead of waiting
        /// for _unblockFrame; a later Tick rebuilds the overlay through Build.
        /// </summary>
        internal static void Destroy()
        {
            _open = false; _owner = null;
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            _ring = null; _overlay = null; Array.Clear(Wedges, 0, Wedges.Length); Array.Clear(Icons, 0, Icons.Length); Array.Clear(Names, 0, Names.Length);
            if (_blocking) { _blocking = false; GUIManager.BlockInput(false); }
            _unblockFrame = -1;
        }

        private static void Close(CharacterRecord rec, bool select)
        {
            if (!_open) return;
            if (select && RadialRules.FilledSlot(rec?.SpellBar, _hover) >= 0) SpellControls.Select(rec, _hover);
            _open = false;
            _overlay.gameObject.SetActive(false);
            // GUIManager input stays blocked for two more frames, and Tick lifts the block only
            // once Time.frameCount reaches this value. The wheel also cannot reopen during that
            // gap, because opening requires !_blocking.
            _unblockFrame = Time.frameCount + 2;
            SpellControls.SuppressPrimaryUntilRelease();
        }

        internal static bool Tick(Player player, CharacterRecord rec)
        {
            // The overlay can be destroyed outside Destroy, for example with its host, so stale
            // state is reset here.
            if (_open && _overlay == null) { Destroy(); return false; }
            if (!_open && _blocking && Time.frameCount >= _unblockFrame) { _blocking = false; GUIManager.BlockInput(false); _unblockFrame = -1; }
            if (_open)
            {
                // A different player, a dead player or any other open menu cancels the wheel
                // without selecting anything.
                if (player != _owner || player == null || rec == null || !rec.Confirmed || player.IsDead() || CharacterSheet.IsOpen || UiInput.TextUiOpen() || Settings.instance != null) { Close(rec, false); return true; }
                if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Mouse1) || ZInput.GetButtonDown("JoyButtonB")) { Close(rec, false); return true; }
                // Normalize against the live rect so it tracks HUD scale.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_ring, ZInput.pointerPosition, null, out Vector2 raw);
                // The stick's unit-range vector is scaled to ring-local units so it can share the
                // same Slot threshold as the pointer position.
                Vector2 v = ZInput.IsGamepadActive() ? ZInput.GetJoyRightStick() * 180f : raw;
                int next = RadialRules.FilledSlot(rec.SpellBar, RadialRules.Slot(v.x, v.y, 62f));
                // Refresh runs on each hover change and otherwise every 0.1 s, so the cost and
                // failure text stay current.
                if (next != _hover || Time.unscaledTime >= _refreshAt) { _hover = next; Refresh(rec); }
                // Release anywhere commits the hovered spell and closes.
                if (!UiInput.RadialHeld() || ZInput.GetKeyDown(KeyCode.Mouse0)) Close(rec, true);
                return true;
            }
            // Opening is refused while a previous close is still blocking input. If Build fails
            // because there is no GUI host, Tick returns false and leaves the wheel closed.
            if (!_blocking && rec != null && rec.Confirmed && !CharacterSheet.IsOpen && UiInput.GameAcceptsInput(player) && UiInput.RadialPressed())
            {
                if (!Build()) return false;
                _owner = player;_hover = -1; _open = true; _blocking = true; _unblockFrame = -1;
                _overlay.gameObject.SetActive(true); GUIManager.BlockInput(true); SpellControls.SuppressPrimaryUntilRelease(); Refresh(rec);
                // Rest the cursor at centre so the ring opens null even if Esc closed it moments ago.
                UnityEngine.InputSystem.Mouse.current?.WarpCursorPosition(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            }
            return _blocking;
        }

        private static void Refresh(CharacterRecord rec)
        {
            _refreshAt = Time.unscaledTime + .1f;
            // Inner UI never grows past its native size; it shrinks so the wheel stays on-screen.
            Vector2 sz = _overlay.rect.size; float fit = Mathf.Min(1f, Mathf.Min(sz.x / 540f, sz.y / 540f));
            _ring.localScale = Vector3.one * fit;
            for (int i = 0; i < 8; i++)
            {
                string id = rec.SpellBar != null && i < rec.SpellBar.Length ? rec.SpellBar[i] : null;
                SpellDef sp = SpellEngine.Get(id); bool hot = i == _hover;
                // Hover colour wins over the selected-slot colour, and every other slot gets the
                // dark base colour.
                Wedges[i].color = hot ? new Color(.55f, .36f, .10f, .98f) : i == rec.SelectedSpellSlot ? new Color(.27f, .20f, .10f, .96f) : new Color(.09f, .07f, .05f, .96f);
                Icons[i].sprite = sp == null ? IconLibrary.Placeholder : IconLibrary.Spell(id) ?? IconLibrary.Placeholder; Icons[i].color = sp != null ? Color.white : new Color(.25f, .25f, .25f, .45f);
                Names[i].text = (i + 1) + "  " + (sp?.Name ?? "Empty"); Names[i].color = sp != null ? P.Beige : P.Gray;
            }
            SpellDef hovered = SpellEngine.Get(_hover >= 0 ? rec.SpellBar[_hover] : null); _title.text = hovered?.Name ?? "Select a spell";
            _reason.text = hovered == null ? "Point, then release\n" + UiInput.Label(UiConfig.SpellRadial.Value) + "\nEsc cancels" : SpellPoints.Cost(hovered.Level) + " points\n" + (SpellEngine.PreviewFailure(_owner, rec, hovered) ?? "Release to select");
        }

        private static bool Build()
        {
            if (_overlay != null) return true;
            GameObject host = GUIManager.CustomGUIFront; if (host == null) return false;
            _overlay = UiKit.NewRect("TW_SpellRadial", host.transform); UiKit.Stretch(_overlay, 0, 0, 0, 0);
            var shade = UiKit.NewImage(_overlay, "Shade", new Color(0, 0, 0, .35f), null, true); UiKit.Stretch(shade.rectTransform, 0, 0, 0, 0);
            _ring = UiKit.NewRect("Wheel", _overlay); UiKit.Pin(_ring, new Vector2(.5f, .5f), new Vector2(.5f, .5f), 0, 0, 440f, 440f);
            for (int i = 0; i < 8; i++)
            {
                var slot = UiKit.NewRect("Slot" + (i + 1), _ring); UiKit.Stretch(slot, 0, 0, 0, 0);
                var wedge = slot.gameObject.AddComponent<SpellRadialWedge>(); wedge.Slot = i; wedge.raycastTarget = false; Wedges[i] = wedge;
                // Slot 0 sits at 90° (top), and each following slot is 45° further clockwise. Slot
                // 2 lands at angle 0, so its position is (139, 0), on the right.
                float a = (90 - i * 45) * Mathf.Deg2Rad; Vector2 p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 139f;
                Icons[i] = UiKit.NewImage(_ring, "Icon" + (i + 1), Color.white, null, false); UiKit.Pin(Icons[i].rectTransform, new Vector2(.5f,.5f), new Vector2(.5f,.5f), p.x, p.y + 7f, 46f, 46f);
                Names[i] = UiKit.NewText(_ring, "Name" + (i + 1), "", 12, P.Beige, TextAnchor.UpperCenter, true, true); UiKit.Pin(Names[i].rectTransform, new Vector2(.5f,.5f), new Vector2(.5f,1f), p.x, p.y - 20f, 110f, 34f);
            }
            _title = UiKit.NewText(_ring, "Selected", "", 17, P.Orange, TextAnchor.MiddleCenter, true, true); UiKit.Pin(_title.rectTransform, new Vector2(.5f,.5f), new Vector2(.5f,.5f), 0, 20f, 142f, 52f);
            _reason = UiKit.NewText(_ring, "Help", "", 12, P.Beige, TextAnchor.UpperCenter, true, true); UiKit.Pin(_reason.rectTransform, new Vector2(.5f,.5f), new Vector2(.5f,1f), 0, -10f, 138f, 65f);
            _overlay.gameObject.SetActive(false); return true;
        }
    }
}
