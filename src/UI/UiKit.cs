/*
 * Static helpers that build uGUI objects in code. Every new rect goes through NewRect, which puts
 * it on the UI layer under the given parent. Images, text and buttons are built on top of NewRect.
 * Fonts come from Jotunn's GUIManager when it can supply them and otherwise from a cached engine
 * or OS font. A single white sprite is built once and reused as a tintable fill. The layout
 * helpers set anchors, pivot and offsets so that a rect stretches over its parent, covers a
 * fraction of it, or sits pinned at a fixed size.
 */
using System;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;
using UnityEngine.UI;

namespace TenthWorld.UI;

internal static class UiKit
{
    /// <summary>
    /// Layer 5 is Unity's built-in UI layer.
    /// </summary>
    public const int UiLayer = 5;

    /// <summary>
    /// Stays null until Fallback first succeeds. If both font sources fail, it stays null and every
    /// later call tries again.
    /// </summary>
    private static Font _fallbackFont;

    public static Font BodyFont
    {
        get
        {
            // Any exception raised while reaching the manager or its font is swallowed, so the
            // getter falls back instead of throwing.
            try
            {
                Font font = GUIManager.Instance.AveriaSerifBold;
                if (font != null)
                {
                    return font;
                }
            }
            catch
            {
                // Fall through to Unity's builtin font.
            }

            return Fallback();
        }
    }

    public static Font RegularFont
    {
        get
        {
            try
            {
                Font font = GUIManager.Instance.AveriaSerif;
                if (font != null)
                {
                    return font;
                }
            }
            catch
            {
                // Fall through.
            }

            // Falls back to BodyFont and, through it, to Fallback. Small text can therefore render
            // in the bold face when only that one is available.
            return BodyFont;
        }
    }

    private static Font Fallback()
    {
        if (_fallbackFont == null)
        {
            try
            {
                // Tries the engine's built-in font first and only then an OS Arial at size 16.
                _fallbackFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch
            {
                // Ignore.
            }

            if (_fallbackFont == null)
            {
                try
                {
                    _fallbackFont = Font.CreateDynamicFontFromOSFont("Arial", 16);
                }
                catch
                {
                    // Whatever the engine hands back will do.
                }
            }
        }

        return _fallbackFont;
    }

    private static Sprite _white;

    public static Sprite White
    {
        get
        {
            if (_white != null)
            {
                return _white;
            }

            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes, and
            // stops asset unloading from removing it while the cached sprite still points at it.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }

            tex.SetPixels32(pixels);
            // Uploads the texture without mipmaps and marks it non-readable, which drops the
            // CPU-side copy of the pixels.
            tex.Apply(false, true);

            // With 4 pixels per unit the 4x4 texture becomes a one-unit square with its pivot at
            // the centre.
            _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
            _white.hideFlags = HideFlags.HideAndDontSave;
            return _white;
        }
    }

    public static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = UiLayer };
        var rt = (RectTransform)go.transform;
        // worldPositionStays false keeps the fresh local position, rotation and scale, so the rect
        // is not rescaled to make up for a scaled canvas.
        rt.SetParent(parent, false);
        return rt;
    }

    // Full-stretch a rect over its parent with (l,b,r,t) inset on each side.
    public static void Stretch(RectTransform rt, float l = 0f, float b = 0f, float r = 0f, float t = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(l, b);
        // The right and top insets are negated so that positive values move inward. For example,
        // Stretch(rt, 4, 2, 4, 2) leaves 4 px on the left and right and 2 px at the bottom and
        // top.
        rt.offsetMax = new Vector2(-r, -t);
    }

    // Anchor to a fractional region of the parent, in normalised 0..1 coordinates
    // (left/bottom -> right/top), with optional pixel padding on each side.
    public static void Frac(RectTransform rt, float x0, float y0, float x1, float y1,
        float padL = 0f, float padB = 0f, float padR = 0f, float padT = 0f)
    {
        // For example, Frac(rt, 0, 0, 0.5f, 1) covers the left half of the parent.
        rt.anchorMin = new Vector2(x0, y0);
        rt.anchorMax = new Vector2(x1, y1);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(padL, padB);
        rt.offsetMax = new Vector2(-padR, -padT);
    }

    // Pin a rect of fixed pixel size to a corner/edge anchor point.
    public static void Pin(RectTransform rt, Vector2 anchor, Vector2 pivot, float x, float y, float w, float h)
    {
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = pivot;
        // The position is measured from the anchor point, and the pivot decides which part of the
        // rect sits there. With anchor and pivot both (1,1) and x = y = -10, the top-right corner
        // sits 10 px in from the parent's top-right.
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    // Force a layout element's sizing so list rows stay a constant height regardless of text.
    public static LayoutElement Elem(GameObject go, float minH = -1f, float prefH = -1f, float prefW = -1f, float minW = -1f, bool ignore = false)
    {
        // Reuses an existing LayoutElement but overwrites all five settings. Any argument left at
        // -1 therefore clears a value set earlier, since LayoutElement treats negative sizes as
        // unset.
        var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        le.minHeight = minH;
        le.preferredHeight = prefH;
        le.preferredWidth = prefW;
        le.minWidth = minW;
        le.ignoreLayout = ignore;
        return le;
    }

    public static Image NewImage(Transform parent, string name, Color color, Sprite sprite = null, bool raycast = false)
    {
        var rt = NewRect(name, parent);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        // Images default to non-raycast so that decorative layers do not swallow clicks meant for
        // what is beneath them.
        img.raycastTarget = raycast;
        return img;
    }

    public static Text NewText(Transform parent, string name, string text, int size, Color color,
        TextAnchor anchor = TextAnchor.UpperLeft, bool outline = true, bool wrap = true)
    {
        var rt = NewRect(name, parent);
        var t = rt.gameObject.AddComponent<Text>();
        // Sizes of 15 or less get the regular face, and larger sizes get the bold one. A size-20
        // header uses BodyFont and a size-15 tooltip uses RegularFont.
        t.font = size <= 15 ? RegularFont : BodyFont;
        t.fontSize = size;
        t.color = color;
        t.alignment = anchor;
        t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        // Vertical overflow lets the text grow downward instead of being clipped at the rect's
        // height.
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.supportRichText = true;
        t.raycastTarget = false;
        t.text = text ?? "";
        if (outline)
        {
            var o = rt.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.9f);
            // The outline is offset one pixel right and one pixel down.
            o.effectDistance = new Vector2(1f, -1f);
        }

        return t;
    }

    // Valheim's own button widget: gives the stock hover/held highlight, which is what makes it
    // feel like the game. Falls back to a hand-built one if the manager is unavailable.
    public static Button NewButton(Transform parent, string label, int fontSize, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = null;
        Button button;
        Text text;

        try
        {
            // The button is anchored at the parent's centre with zero offset and size, so the
            // caller has to size and place it.
            go = GUIManager.Instance.CreateButton(label, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 0f, 0f);
        }
        catch (Exception e)
        {
            TWLog.Debug("[UI] Jotunn CreateButton failed, using flat button: " + e.Message);
        }

        if (go != null)
        {
            button = go.GetComponent<Button>();
            text = go.GetComponentInChildren<Text>(true);
            // Only the root object is moved to the UI layer. Children created by Jotunn keep
            // whatever layer they were given.
            go.layer = UiLayer;
        }
        else
        {
            var rt = NewRect("Button", parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = new Color(0.35f, 0.24f, 0.10f, 0.95f);
            button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            text = NewText(rt, "Text", label, fontSize, P.Orange, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform);
        }

        // Runs on both paths, so the Jotunn button and the hand-built one end up with the same
        // caption size, alignment and 4 px / 2 px insets.
        if (text != null)
        {
            text.fontSize = fontSize;
            text.text = label;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            Stretch(text.rectTransform, 4f, 2f, 4f, 2f);
        }

        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }

        return button;
    }

    // Swap a button's caption.
    public static void SetButtonLabel(Button b, string label)
    {
        if (b == null)
        {
            return;
        }

        // Searches children including inactive ones and changes only the first Text it finds.
        Text t = b.GetComponentInChildren<Text>(true);
        if (t != null)
        {
            t.text = label;
        }
    }

    // Set state cheaply: only touch the object when the state actually changes.
    public static void SetActive(Component c, bool on)
    {
        // Compares activeSelf, not activeInHierarchy, so an object under an inactive parent that
        // is itself active is left untouched.
        if (c != null && c.gameObject.activeSelf != on)
        {
            c.gameObject.SetActive(on);
        }
    }

    public static void SetActive(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on)
        {
            go.SetActive(on);
        }
    }
}
