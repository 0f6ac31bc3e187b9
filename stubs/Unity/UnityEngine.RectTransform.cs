// Stand-in for Unity engine (UnityEngine core): UnityEngine.RectTransform, with only the members the mod uses.

namespace UnityEngine
{
    // A Transform with a rectangle laid out in its parent's rectangle, as in Unity UI. The anchors are fractions of the
    // parent's rectangle; sizeDelta is the size beyond what the anchors span; anchoredPosition places the pivot
    // relative to the anchors' reference point. Units are canvas pixels. A rectangle without a RectTransform parent
    // lies in a screen-sized area centred on its parent's origin, and a root Canvas covers the whole screen.
    //
    // The position is also Transform.localPosition, which the Transform members read and write. The two are kept in
    // step: if localPosition was changed through the Transform (position, SetParent keeping the world position,
    // Instantiate at a place), anchoredPosition follows it; otherwise anchoredPosition stays and localPosition is
    // placed from it, as Unity does when a parent's rectangle changes or SetParent keeps the local values.
    public class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition = Vector2.zero;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        // localPosition's x and y when it and anchoredPosition were last put in step.
        private Vector2 m_syncedLocal = Vector2.zero;

        public enum Axis { Horizontal, Vertical }

        // In the rectangle's own space: the pivot is the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => ChangeRect(() => m_anchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => ChangeRect(() => m_anchorMax = value);
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => ChangeRect(() => m_sizeDelta = value);
        }

        // Moving the pivot keeps anchoredPosition, so the rectangle moves around it.
        public Vector2 pivot
        {
            get => m_pivot;
            set => ChangeRect(() => m_pivot = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return m_anchoredPosition;
            }
            set
            {
                Sync();
                m_anchoredPosition = value;
                Sync();
            }
        }

        // The lower-left corner relative to the lower-left anchor; setting it keeps the upper-right corner.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(m_sizeDelta, m_pivot);
            set => SetOffsets(value, offsetMax);
        }

        // The upper-right corner relative to the upper-right anchor; setting it keeps the lower-left corner.
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(m_sizeDelta, Vector2.one - m_pivot);
            set => SetOffsets(offsetMin, value);
        }

        // Corners in world space: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            SyncFromRoot();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Makes the rectangle size long along axis, whatever the anchors span.
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
        {
            Rect parentRect = ParentRect();
            Vector2 delta = m_sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentRect.width * (m_anchorMax.x - m_anchorMin.x);
            else delta.y = size - parentRect.height * (m_anchorMax.y - m_anchorMin.y);
            sizeDelta = delta;
        }

        // This rectangle and those above it in step, before world positions are read.
        internal void SyncFromRoot()
        {
            if (parent is RectTransform up) up.SyncFromRoot();
            Sync();
        }

        // Puts anchoredPosition and localPosition in step (see the class comment).
        internal void Sync()
        {
            Vector3 local = localPosition;
            Vector2 reference = AnchorReference();
            if (local.x != m_syncedLocal.x || local.y != m_syncedLocal.y)
            {
                m_anchoredPosition = new Vector2(local.x - reference.x, local.y - reference.y);
            }
            else
            {
                local = new Vector3(reference.x + m_anchoredPosition.x, reference.y + m_anchoredPosition.y, local.z);
                localPosition = local;
            }
            m_syncedLocal = new Vector2(local.x, local.y);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            Vector2 size = max - min;
            sizeDelta = size;
            anchoredPosition = min + Scale(size, m_pivot);
        }

        // A change to this rectangle moves what lies in it: everything beneath keeps its anchoredPosition.
        private void ChangeRect(Action change)
        {
            RectTransform[] beneath = GetComponentsInChildren<RectTransform>(true);
            foreach (RectTransform rt in beneath) rt.Sync();
            change();
            foreach (RectTransform rt in beneath) rt.Sync();
        }

        private Vector2 Size()
        {
            if (IsRootCanvas()) return new Vector2(Screen.width, Screen.height);
            Rect parentRect = ParentRect();
            return new Vector2(parentRect.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x,
                parentRect.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
        }

        // The point in the parent's space that anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            return new Vector2(parentRect.xMin + parentRect.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x),
                parentRect.yMin + parentRect.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y));
        }

        private Rect ParentRect()
            => parent is RectTransform up ? up.rect : new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);

        private bool IsRootCanvas()
        {
            if (GetComponent<Canvas>() == null) return false;
            for (Transform t = parent; t is not null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return false;
            return true;
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}
