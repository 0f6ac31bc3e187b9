using System;
using System.Text;
using TenthWorld.Core;
using UnityEngine;
using UnityEngine.UI;

namespace TenthWorld.UI;

// One shared hover tooltip, built once on an overlay rect and kept next to the pointer.
internal static class UiTip
{
    private const float Width = 400f;

    private static RectTransform _overlay;
    private static RectTransform _root;
    private static Text _text;

    private static object _owner;
    private static bool _visible;

    public static void Attach(RectTransform overlay)
    {
        // Drops references to any previous box without destroying it. A null overlay leaves the
        // tooltip detached, and Show, Hide and Tick then do nothing.
        Reset();
        if (overlay == null)
        {
            return;
        }

        try
        {
            _overlay = overlay;
            _root = UiKit.NewRect("TW_Tip", overlay);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes anchoredPosition the box's top-left corner, which is the
            // point Follow computes.
            _root.pivot = new Vector2(0f, 1f);

            var bg = _root.gameObject.AddComponent<Image>();
            bg.color = new Color(0.07f, 0.045f, 0.025f, 0.96f);
            bg.raycastTarget = false;

            var border = _root.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(0.85f, 0.60f, 0.25f, 0.9f);
            border.effectDistance = new Vector2(1.5f, -1.5f);

            var layout = _root.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var fitter = _root.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Size 15 selects the regular face, with no outline. The 380 px width below plus 10+10
            // padding makes the box 400 wide.
            _text = UiKit.NewText(_root, "Text", "", 15, P.Beige, TextAnchor.UpperLeft, false);
            // A fixed preferred width on the text's layout element keeps the fitted box from
            // growing to the text's whole unwrapped length.
            UiKit.Elem(_text.gameObject, -1f, -1f, 380f);

            _root.gameObject.SetActive(false);
            _visible = false;
        }
        catch (Exception e)
        {
            TWLog.Debug("[UI] tooltip box could not be built: " + e.Message);
            // A partly built box is forgotten, so Show treats the tooltip as not attached.
            Reset();
        }
    }

    // A rebuild of the tree's root destroys this, so every later Show must see "not attached".
    public static void Reset()
    {
        _overlay = null;
        _root = null;
        _text = null;
        _owner = null;
        _visible = false;
    }

    public static void Show(object owner, string text)
    {
        // Empty text hides the box, but only if owner already holds it.
        if (_root == null || string.IsNullOrEmpty(text))
        {
            Hide(owner);
            return;
        }

        _owner = owner;
        _text.text = Style(text);
        _root.gameObject.SetActive(true);
        // Draws the box above the overlay's other children.
        _root.SetAsLastSibling();
        _visible = true;
        try
        {
            // Rebuilds before Follow so edge flipping uses the new text's size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }
        catch
        {
            // Position with whatever size the box already has.
        }

        Follow();
    }

    public static void Hide(object owner)
    {
        // Only the current owner can hide the box. An Exit from a row that has lost ownership to
        // another row is ignored.
        if (_root == null || owner != _owner)
        {
            return;
        }

        HideAll();
    }

    public static void HideAll()
    {
        _owner = null;
        _visible = false;
        if (_root != null)
        {
            _root.gameObject.SetActive(false);
        }
    }

    public static void Tick()
    {
        // The box follows the pointer only while something calls this each frame.
        if (_visible)
        {
            Follow();
        }
    }

    private static void Follow()
    {
        if (_root == null || _overlay == null)
        {
            return;
        }

        try
        {
            // The box is anchored to the overlay's centre, so the offset below is a pure translation.
            Vector2 p;
            // A null camera suits a screen-space overlay canvas. If the point cannot be mapped,
            // the box stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_overlay, ZInput.pointerPosition, null, out p))
            {
                return;
            }

            Vector2 size = _root.rect.size;
            Rect r = _overlay.rect;
            float cx = r.center.x;
            float cy = r.center.y;

            // Down-right of the pointer; flip horizontally if it would leave the right edge,
            // then clamp to the left margin. Flip vertically if it would leave the bottom,
            // then clamp to the top and bottom margins so it stays inside the overlay.
            float x = p.x + 18f;
            float y = p.y - 18f;
            // On a 1920x1080 overlay spanning -960..960, pointer x 900 with a 400-wide box gives x
            // 918. Its right edge passes 956, so x becomes 900 - 18 - 400 = 482.
            if (x + size.x > r.xMax - 4f)
            {
                x = p.x - 18f - size.x;
            }
            if (x < r.xMin + 4f)
            {
                x = r.xMin + 4f;
            }
            if (y - size.y < r.yMin + 4f)
            {
                y = p.y + 18f + size.y;
            }
            if (y > r.yMax - 4f)
            {
                y = r.yMax - 4f;
            }
            // Checked again after the top clamp, so a box taller than the overlay sits on the
            // bottom margin and overflows the top.
            if (y - size.y < r.yMin + 4f)
            {
                y = r.yMin + 4f + size.y;
            }

            // p is relative to the overlay's pivot and anchoredPosition to its centre anchor.
            // Subtracting the centre converts between them when the pivot is off-centre.
            _root.anchoredPosition = new Vector2(x - cx, y - cy);
        }
        catch (Exception e)
        {
            TWLog.Debug("[UI] tooltip follow failed: " + e.Message);
        }
    }

    internal static string Style(string text)
    {
        string[] lines = text.Replace("\r", "").Split('\n');
        var sb = new StringBuilder(text.Length + 64);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (i > 0)
            {
                sb.Append('\n');
            }

            if (i == 0)
            {
                sb.Append("<size=19>").Append(P.Rich(line, P.Orange)).Append("</size>");
            }
            else if (i == 1)
            {
                sb.Append(P.Rich(line, P.Gray));
            }
            else if (line.StartsWith("Now:", StringComparison.Ordinal))
            {
                sb.Append(P.Rich(line, P.Gold));
            }
            else if (line.StartsWith("Not castable", StringComparison.Ordinal))
            {
                sb.Append(P.Rich(line, P.Red));
            }
            else if (line.StartsWith("Classes:", StringComparison.Ordinal) || line.StartsWith("Save:", StringComparison.Ordinal))
            {
                sb.Append(P.Rich(line, P.Gray));
            }
            else
            {
                sb.Append(line);
            }
        }

        return sb.ToString();
    }
}
