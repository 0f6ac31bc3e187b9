/*
 * A list-row component that tints its background from selection and hover state, shows an accent
 * bar while selected, sends left and right clicks to separate callbacks and shows the shared
 * tooltip while the pointer is over it. Apply recomputes the colour from both flags, so
 * SetSelected and pointer events can arrive in any order. Exceptions thrown by the tooltip text or
 * by click callbacks are logged and not passed on to the event system.
 */
using System;
using TenthWorld.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TenthWorld.UI;

internal sealed class HoverEntry : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Image Background;
    public Image Accent;

    public Color Normal = P.Entry;
    public Color Hover = P.EntryHover;
    public Color Selected = P.EntrySelected;

    public Action OnLeft;
    public Action OnRight;

    // Tooltip for this row. Evaluated on hover so it can reflect live state.
    public Func<string> Tip;

    /// <summary>
    /// Both flags feed Apply. Selection is set only by callers through SetSelected, and hover only
    /// by pointer events and OnDisable.
    /// </summary>
    private bool _selected;
    private bool _hover;

    public void SetSelected(bool on)
    {
        _selected = on;
        if (Accent != null)
        {
            Accent.gameObject.SetActive(on);
        }

        Apply();
    }

    private void Apply()
    {
        if (Background != null)
        {
            // Selected wins over hover, and hover wins over normal. A selected row that is hovered
            // keeps the Selected colour.
            Background.color = _selected ? Selected : (_hover ? Hover : Normal);
        }
    }

    public void OnPointerEnter(PointerEventData e)
    {
        _hover = true;
        Apply();
        if (Tip != null)
        {
            try
            {
                // Tip runs again on every enter, so its text can differ from one hover to the
                // next.
                UiTip.Show(this, Tip());
            }
            catch (Exception ex)
            {
                TWLog.Debug("[UI] tooltip failed: " + ex.Message);
            }
        }
    }

    public void OnPointerExit(PointerEventData e)
    {
        _hover = false;
        Apply();
        if (Tip != null)
        {
            UiTip.Hide(this);
        }
    }

    // A row that is disabled while hovered never sees Exit, so it hides its tooltip here.
    private void OnDisable()
    {
        _hover = false;
        if (Tip != null)
        {
            UiTip.Hide(this);
        }
    }

    public void OnPointerClick(PointerEventData e)
    {
        try
        {
            // Middle and other buttons fall through both branches and do nothing.
            if (e.button == PointerEventData.InputButton.Right)
            {
                OnRight?.Invoke();
            }
            else if (e.button == PointerEventData.InputButton.Left)
            {
                OnLeft?.Invoke();
            }
        }
        catch (Exception ex)
        {
            TWLog.Error("[UI] click handler failed: " + ex);
        }
    }
}
