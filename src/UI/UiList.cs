/*
 * Builds scrolling vertical lists in code and appends rows to them. Create assembles the root
 * image and ScrollRect, a clipped viewport, a content rect stacked by a VerticalLayoutGroup and
 * sized by a ContentSizeFitter, and a thin scrollbar on the right. The returned UiList keeps
 * references to these pieces. Rows appear in the order the Add methods are called. Finish should
 * run after the last one, so the layout is rebuilt before the scroll position is set.
 * RightClickRelay lets a plain rect pass right-clicks to a callback.
 */
using System;
using TenthWorld.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TenthWorld.UI;

// A rect that forwards right-clicks on itself to a handler.
internal sealed class RightClickRelay : MonoBehaviour, IPointerClickHandler
{
    public Action OnRight;

    public void OnPointerClick(PointerEventData e)
    {
        // Left and middle clicks are ignored here without being handled.
        if (e.button != PointerEventData.InputButton.Right)
        {
            return;
        }

        try
        {
            OnRight?.Invoke();
        }
        catch (Exception ex)
        {
            TWLog.Error("[UI] right-click handler failed: " + ex);
        }
    }
}

// A scrollable, vertically laid-out list with a scrollbar on its right edge.
internal sealed class UiList
{
    /// <summary>
    /// In this code the key is used only to name the root object "List_" + key.
    /// </summary>
    public string Key;
    public RectTransform Root;
    public RectTransform Content;
    public ScrollRect Scroll;
    public VerticalLayoutGroup Layout;

    public static UiList Create(Transform parent, string key, int pad = 8, float spacing = 6f)
    {
        var list = new UiList { Key = key };

        var root = UiKit.NewRect("List_" + key, parent);
        list.Root = root;
        var rootImg = root.gameObject.AddComponent<Image>();
        // A raycast-target graphic on the root lets wheel and drag events over empty space reach
        // the ScrollRect.
        rootImg.color = P.Inset;
        rootImg.raycastTarget = true;

        var scroll = root.gameObject.AddComponent<ScrollRect>();
        list.Scroll = scroll;

        var viewport = UiKit.NewRect("Viewport", root);
        UiKit.Stretch(viewport, 0f, 0f, 0f, 0f);
        // RectMask2D clips rows that scroll outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = UiKit.NewRect("Content", viewport);
        // Anchoring and pivoting the content at the top makes it stretch to the viewport's width
        // and grow downward as its height grows. A normalized position of 1 then shows the top
        // rows.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;
        list.Content = content;

        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = spacing;
        // RectOffset takes left, right, top and bottom in that order. With pad 8 this gives 8, 10,
        // 8 and 8, leaving 2 extra pixels beside the scrollbar.
        layout.padding = new RectOffset(pad, pad + 2, pad, pad);
        list.Layout = layout;

        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        // The height follows the rows' preferred sizes, while the width comes from the anchors.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        var sbRoot = UiKit.NewRect("Scrollbar", root);
        sbRoot.anchorMin = new Vector2(1f, 0f);
        sbRoot.anchorMax = new Vector2(1f, 1f);
        sbRoot.pivot = new Vector2(1f, 0.5f);
        // The scrollbar is 10 px wide, runs the full height and sits 1 px in from the right edge.
        sbRoot.sizeDelta = new Vector2(10f, 0f);
        sbRoot.anchoredPosition = new Vector2(-1f, 0f);
        var sbImg = sbRoot.gameObject.AddComponent<Image>();
        sbImg.color = new Color(0f, 0f, 0f, 0.4f);
        sbImg.raycastTarget = true;

        var handle = UiKit.NewRect("Handle", sbRoot);
        // The Scrollbar component sets the handle's anchors itself, so a zero size and position
        // are enough here.
        handle.sizeDelta = Vector2.zero;
        handle.anchoredPosition = Vector2.zero;
        var handleImg = handle.gameObject.AddComponent<Image>();
        handleImg.color = new Color(0.85f, 0.6f, 0.25f, 0.9f);

        var scrollbar = sbRoot.gameObject.AddComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImg;
        // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;
        scroll.inertia = true;
        scroll.decelerationRate = 0.12f;
        scroll.verticalScrollbar = scrollbar;
        // Hides the scrollbar when the content fits and lets the viewport take back its width.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;

        return list;
    }

    public Text AddText(string text, int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft)
    {
        return UiKit.NewText(Content, "Text", text, size, color, anchor);
    }

    // An empty spacer row of fixed height.
    public RectTransform AddRow(float height)
    {
        var row = UiKit.NewRect("Row", Content);
        // Equal minimum and preferred heights keep the row at exactly this height, since the
        // list's layout does not force-expand child heights.
        UiKit.Elem(row.gameObject, height, height);
        return row;
    }

    public void AddSpace(float h)
    {
        AddRow(h);
    }

    public Text AddHeader(string text)
    {
        return AddText(text, 20, P.Orange, TextAnchor.UpperLeft);
    }

    public HoverEntry AddEntry(float minHeight, int padLeft = 10, Action onLeft = null, Action onRight = null)
    {
        var rt = UiKit.NewRect("Entry", Content);
        var bg = rt.gameObject.AddComponent<Image>();
        bg.color = P.Entry;
        bg.raycastTarget = true;

        // Stacks whatever the caller adds to the entry, with padLeft on the left, 8 on the right
        // and 6 at the top and bottom.
        var bgLayout = rt.gameObject.AddComponent<VerticalLayoutGroup>();
        bgLayout.childAlignment = TextAnchor.UpperLeft;
        bgLayout.childControlWidth = true;
        bgLayout.childControlHeight = true;
        bgLayout.childForceExpandWidth = true;
        bgLayout.childForceExpandHeight = false;
        bgLayout.spacing = 2f;
        bgLayout.padding = new RectOffset(padLeft, 8, 6, 6);

        // Only the minimum height is set, so content taller than minHeight makes the entry taller.
        UiKit.Elem(rt.gameObject, minHeight);

        // The background already has the colour that HoverEntry.Normal defaults to, so the row
        // looks the same before the first Apply.
        var entry = rt.gameObject.AddComponent<HoverEntry>();
        entry.Background = bg;
        entry.OnLeft = onLeft;
        entry.OnRight = onRight;

        var accent = UiKit.NewImage(rt, "Accent", P.Gold);
        // ignoreLayout keeps the entry's layout group from placing the accent. The anchors below
        // make it a 4 px bar down the full left edge, hidden until SetSelected(true).
        UiKit.Elem(accent.gameObject, ignore: true);
        accent.rectTransform.anchorMin = new Vector2(0f, 0f);
        accent.rectTransform.anchorMax = new Vector2(0f, 1f);
        accent.rectTransform.pivot = new Vector2(0f, 0.5f);
        accent.rectTransform.sizeDelta = new Vector2(4f, 0f);
        accent.rectTransform.anchoredPosition = Vector2.zero;
        accent.gameObject.SetActive(false);
        entry.Accent = accent;

        return entry;
    }

    // Rebuild the layout immediately so the rows are sized, then restore the scroll position
    // unless NaN is passed.
    public void Finish(float normalized)
    {
        try
        {
            // The content's height is computed now rather than at the next layout pass. Without
            // this, the scroll position would be applied against the old height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            if (!float.IsNaN(normalized))
            {
                // Out-of-range values are clamped, so 1.3 becomes 1 (the top). Passing float.NaN
                // leaves the current scroll position as it is.
                Scroll.verticalNormalizedPosition = Mathf.Clamp01(normalized);
            }
        }
        catch (Exception e)
        {
            TWLog.Debug("[UI] list layout failed: " + e.Message);
        }
    }
}
