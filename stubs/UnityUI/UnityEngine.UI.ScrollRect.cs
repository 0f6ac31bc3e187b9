// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.ScrollRect, with only the members the mod uses.

namespace UnityEngine.UI
{
    // Scrolls content inside viewport. Nothing drags it here; setting verticalNormalizedPosition moves the content.
    public class ScrollRect : UIBehaviour
    {
        private float m_VerticalNormalizedPosition = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public ScrollRect.MovementType movementType { get; set; } = ScrollRect.MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRect.ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        // 1 shows the top of the content, 0 its bottom; never NaN (a NaN is ignored). The content is taken to hang
        // from the viewport's top edge.
        public float verticalNormalizedPosition
        {
            get => m_VerticalNormalizedPosition;
            set
            {
                if (float.IsNaN(value)) return;
                m_VerticalNormalizedPosition = Mathf.Clamp01(value);
                if (content == null || viewport == null) return;
                float hidden = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                Vector2 position = content.anchoredPosition;
                position.y = (1f - m_VerticalNormalizedPosition) * hidden;
                content.anchoredPosition = position;
            }
        }

        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
    }
}
