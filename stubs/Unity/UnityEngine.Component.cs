// Stand-in for Unity engine (UnityEngine core): UnityEngine.Component, with only the members the mod uses.

namespace UnityEngine
{
    public class Component : UnityEngine.Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        /// <summary>
        /// A component with no GameObject gives a null transform in this stub, where Unity throws
        /// for a destroyed component.
        /// </summary>
        public Transform transform => m_gameObject?.transform;
        public GameObject gameObject => m_gameObject;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public bool TryGetComponent<T>(out T component)
        {
            component = m_gameObject.GetComponent<T>();
            return component != null;
        }
    }
}
