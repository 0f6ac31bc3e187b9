// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.LayoutRebuilder, with only the members the mod uses.

namespace UnityEngine.UI
{
    // The layout pass, done when asked rather than every frame. From the root down, a ContentSizeFitter sizes its
    // own rect to its content and a VerticalLayoutGroup stacks its children from the top. Sizes come from text
    // (Text/TMP_Text estimates), nested groups and LayoutElement overrides.
    public static class LayoutRebuilder
    {
        // Two passes, so wrapped text is measured at the width the first pass gave it.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            Arrange(layoutRoot);
            Arrange(layoutRoot);
        }

        private static void Arrange(RectTransform rt)
        {
            ContentSizeFitter fitter = rt.GetComponent<ContentSizeFitter>();
            if (On(fitter))
            {
                Vector2 size = PreferredSize(rt);
                if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
                if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            }
            VerticalLayoutGroup group = rt.GetComponent<VerticalLayoutGroup>();
            if (On(group)) Stack(rt, group);
            foreach (Transform child in rt)
                if (child is RectTransform childRect && child.gameObject.activeSelf) Arrange(childRect);
        }

        // Children one under another from the top padding, spacing apart. A controlled width fills the inner width
        // (or, without force-expand, the preferred width placed by childAlignment); a controlled height is the
        // preferred height. Uncontrolled sizes stay as they are.
        private static void Stack(RectTransform rt, VerticalLayoutGroup group)
        {
            RectOffset padding = group.padding;
            float inner = rt.rect.width - padding.horizontal, y = padding.top;
            int column = (int)group.childAlignment % 3;
            foreach (RectTransform child in LaidOut(rt))
            {
                Vector2 preferred = PreferredSize(child);
                float width = group.childControlWidth ? (group.childForceExpandWidth ? inner : Mathf.Min(preferred.x, inner)) : child.rect.width;
                float height = group.childControlHeight ? preferred.y : child.rect.height;
                float x = padding.left + (inner - width) * column / 2f;
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(width, height);
                child.anchoredPosition = new Vector2(x + width * child.pivot.x, -(y + height * (1f - child.pivot.y)));
                y += height + group.spacing;
            }
        }

        private static Vector2 PreferredSize(RectTransform rt)
        {
            Vector2 size = Vector2.zero;
            VerticalLayoutGroup group = rt.GetComponent<VerticalLayoutGroup>();
            Text text = rt.GetComponent<Text>();
            TMP_Text tmp = rt.GetComponent<TMP_Text>();
            if (On(group))
            {
                int count = 0;
                foreach (RectTransform child in LaidOut(rt))
                {
                    Vector2 childSize = PreferredSize(child);
                    size.x = Mathf.Max(size.x, group.childControlWidth ? childSize.x : child.rect.width);
                    size.y += group.childControlHeight ? childSize.y : child.rect.height;
                    count++;
                }
                size.x += group.padding.horizontal;
                size.y += group.padding.vertical + group.spacing * Math.Max(0, count - 1);
            }
            else if (On(text))
            {
                size = new Vector2(text.preferredWidth, text.preferredHeight);
            }
            else if (On(tmp))
            {
                size = tmp.GetPreferredValues(tmp.text, tmp.textWrappingMode == TextWrappingModes.Normal ? rt.rect.width : 0f, 0f);
            }
            LayoutElement element = rt.GetComponent<LayoutElement>();
            if (On(element))
            {
                if (element.preferredWidth >= 0f) size.x = element.preferredWidth;
                if (element.preferredHeight >= 0f) size.y = element.preferredHeight;
                size.x = Mathf.Max(size.x, element.minWidth);
                size.y = Mathf.Max(size.y, element.minHeight);
            }
            return size;
        }

        // Active children that take part in the layout.
        private static IEnumerable<RectTransform> LaidOut(RectTransform rt)
        {
            foreach (Transform child in rt)
            {
                if (child is not RectTransform childRect || !child.gameObject.activeSelf) continue;
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (On(element) && element.ignoreLayout) continue;
                yield return childRect;
            }
        }

        private static bool On(Behaviour behaviour) => behaviour != null && behaviour.enabled;
    }
}
