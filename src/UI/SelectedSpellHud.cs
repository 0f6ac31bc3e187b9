/*
 * Shows the selected spell beside the hotbar: its icon, name, slot and point cost, and a radial
 * cooldown shade. While the background is hovered, a pop-up panel gives the failure reason or the
 * tooltip. Tick builds the widgets lazily, hides them unless a staff is held or a selection was
 * made recently, and refreshes every field on each call; SelectedSpellHover toggles the panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.UI;

/// Compact selected spell, cost, cooldown, and detailed hover reason.
internal static class SelectedSpellHud
{
    static RectTransform _parent, _root; static Image _icon, _cooldown;
    static Text _name, _cost, _reason;
    internal static void Tick(RectTransform parent, Player p, CharacterRecord r, HotkeyBar hotbar)
    {
        // Rebuilds when the root was destroyed, which Unity reports as null, or when called with a
        // different parent.
        if (_root == null || _parent != parent) Build(parent);
        string id = SpellControls.Selected(r); var s = SpellEngine.Get(id);
        // SpellControls.Select pushes VisibleUntil forward, so a fresh selection shows briefly
        // even without a staff.
        bool visible = s != null && (SpellFocus.IsStaff(p.m_rightItem) || Time.unscaledTime < SpellControls.VisibleUntil);
        _root.gameObject.SetActive(visible); if (!visible) return;
        _root.localScale = Vector3.one * UiConfig.HudScale.Value;
        if (hotbar != null)
        {
            // corners[2] is the hotbar's top-right corner; the HUD sits 8 units right of it and 30
            // below it, with x kept 240 units short of the right edge and y kept 30 units inside
            // the parent.
            RectTransform bar = hotbar.transform as RectTransform; var corners = new Vector3[4]; bar.GetWorldCorners(corners);
            Vector3 c = parent.InverseTransformPoint(corners[2]);
            _root.anchoredPosition = new(Mathf.Min(c.x + 8f, parent.rect.xMax - 240f), Mathf.Clamp(c.y - 30f, parent.rect.yMin + 30f, parent.rect.yMax - 30f));
        }
        else _root.anchoredPosition = new(parent.rect.xMin + 600f, parent.rect.yMax - 50f);
        string reason = SpellEngine.PreviewFailure(p, r, s);
        _icon.sprite = IconLibrary.Spell(id) ?? IconLibrary.Placeholder;
        // A non-null preview reason means the cast would fail now, so the icon turns red and the
        // panel shows that reason instead of the tooltip.
        _icon.color = reason == null ? Color.white : new(1f, .25f, .25f);
        _name.text = "▶ " + s.Name;
        // The slot is shown one-based: Resolve's index 2 reads as Slot 3.
        _cost.text = "Slot " + (SpellSelection.Resolve(r.SpellBar, r.SelectedSpellSlot) + 1) + " · " + SpellPoints.Cost(s.Level) + " points";
        _reason.text = reason ?? SpellEngine.Tooltip(s, r);
        float left = SpellEngine.CooldownLeft(id);
        // Dividing by the longest of the spell, cantrip-shared and global cooldowns keeps the fill
        // within 1; 2 s left of a 4 s maximum fills half.
        _cooldown.fillAmount = Mathf.Clamp01(left / Mathf.Max(s.Cooldown, SpellCfg.CantripSharedCooldown.Value, SpellCfg.GlobalCooldown.Value));
    }
    static void Build(RectTransform parent)
    {
        _parent = parent; _root = UiKit.NewRect("SelectedSpell", parent); UiKit.Pin(_root, new(.5f, .5f), new(0f, .5f), 0, 0, 230, 56);
        var bg = UiKit.NewImage(_root, "Background", new(.07f, .05f, .03f, .85f)); UiKit.Stretch(bg.rectTransform); bg.raycastTarget = true;
        _icon = UiKit.NewImage(_root, "Icon", Color.white); UiKit.Pin(_icon.rectTransform, new(0, .5f), new(0, .5f), 4, 0, 48, 48);
        // Radial360 with fillOrigin 2 starts the shade at the top.
        _cooldown = UiKit.NewImage(_icon.rectTransform, "Cooldown", new(0, 0, 0, .65f), UiKit.White); UiKit.Stretch(_cooldown.rectTransform); _cooldown.type = Image.Type.Filled; _cooldown.fillMethod = Image.FillMethod.Radial360; _cooldown.fillOrigin = 2;
        _name = UiKit.NewText(_root,"Name","",14,Color.white,TextAnchor.MiddleLeft); UiKit.Pin(_name.rectTransform,new(0,.5f),new(0,.5f),58,10,168,24);
        _cost = UiKit.NewText(_root,"Cost","",12,P.Beige,TextAnchor.MiddleLeft); UiKit.Pin(_cost.rectTransform,new(0,.5f),new(0,.5f),58,-12,168,20);
        // The reason panel sits under the root and is shown while the pointer
        // is over the background.
        var panel = UiKit.NewRect("Reason", _root); UiKit.Pin(panel,new(0,0),new(0,1),0,-4,340,180);
        UiKit.Stretch(UiKit.NewImage(panel,"Background",new(.05f,.04f,.03f,.96f)).rectTransform);
        _reason = UiKit.NewText(panel,"Text","",14,P.Beige,TextAnchor.UpperLeft,true); UiKit.Stretch(_reason.rectTransform,8,8,8,8);
        // The panel starts hidden, and only hovering the background, which is a raycast target,
        // shows it.
        bg.gameObject.AddComponent<SelectedSpellHover>().Panel = panel.gameObject; panel.gameObject.SetActive(false);
    }
}

internal sealed class SelectedSpellHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal GameObject Panel;
    public void OnPointerEnter(PointerEventData e) { if (Panel != null) Panel.SetActive(true); }
    public void OnPointerExit(PointerEventData e) { if (Panel != null) Panel.SetActive(false); }
    /// <summary>
    /// Hiding the HUD disables this component, so the panel closes then rather than staying open.
    /// </summary>
    void OnDisable() { if (Panel != null) Panel.SetActive(false); }
}
