// Stand-in for Unity engine (UnityEngine core): UnityEngine.Transform, with only the members the mod uses.

namespace UnityEngine
{
    // World values are computed from the parent chain each time they are read.
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform m_parent;
        [NonSerialized] private readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        // Like Unity's, exact only while no rotated parent scales unevenly.
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public int childCount => m_children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        internal IReadOnlyList<Transform> Children => m_children;

        // worldPositionStays keeps the world position, rotation and scale; otherwise the local values are kept.
        // Moving under an active or inactive parent wakes or disables what is beneath.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            Detach();
            if (parent is not null) Attach(parent);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (gameObject.activeInHierarchy != wasActive) gameObject.RefreshTree();
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        // True for the transform itself too.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Root objects count as index 0.
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            List<Transform> siblings = m_parent.m_children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        // A direct child by name, or a path of names separated by '/'. Inactive children count.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.m_children.Find(child => child.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public Transform GetChild(int index) => m_children[index];

        // Over a copy of the children, so the loop may destroy or move them.
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

        // Links under parent, last among its children, keeping the local values and running nothing.
        internal void Attach(Transform parent)
        {
            m_parent = parent;
            parent.m_children.Add(this);
        }

        internal void Detach()
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent = null;
        }

        // This transform replaces old on the same object (a RectTransform added to a plain object): same values,
        // same place among the parent's children, same children.
        internal void TakeOver(Transform old)
        {
            m_localPosition = old.m_localPosition;
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            if (m_parent is not null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            foreach (Transform child in old.m_children)
            {
                child.m_parent = this;
                m_children.Add(child);
            }
            old.m_parent = null;
            old.m_children.Clear();
        }
    }
}
