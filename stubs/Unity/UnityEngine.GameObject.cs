// Stand-in for Unity engine (UnityEngine core): UnityEngine.GameObject, with only the members the mod uses.

using System.Linq;

namespace UnityEngine
{
    public class GameObject : UnityEngine.Object
    {
        // The Transform is always the first component.
        [NonSerialized] private readonly List<Component> m_components = new List<Component>();
        [NonSerialized] private Transform m_transform;
        [NonSerialized] private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        private GameObject() { }

        // An object without components, for Instantiate to fill.
        internal static GameObject CreateBare(string name, bool activeSelf) => new GameObject { name = name, m_activeSelf = activeSelf };

        public Transform transform => m_transform;

        public int layer { get; set; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (m_transform.parent is null || m_transform.parent.gameObject.activeInHierarchy);

        internal IReadOnlyList<Component> Components => m_components;

        // Turning an object on wakes what has not run Awake yet; either way OnEnable/OnDisable follow.
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // On an active object the new component's Awake (and OnEnable) run before this returns.
        public Component AddComponent(Type componentType)
        {
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                EngineLoop.LogError("Can't add component '" + componentType.Name + "' to " + name + " because it doesn't allow multiple instances of the same type.");
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);

            if (typeof(Transform).IsAssignableFrom(componentType) && m_transform.GetType() == componentType) return m_transform;

            var component = (Component)Activator.CreateInstance(componentType, true);
            if (component is Transform transform) ReplaceTransform(transform);
            else Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        // T may be an interface.
        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (component is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Only active objects count.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        // This object first, then its children depth first; inactive objects only with includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(includeInactive, found);
            return found.ToArray();
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in m_transform.Children) child.gameObject.CollectInChildren(includeInactive, found);
        }

        // Unity's primitives: a mesh, a renderer and a collider of the primitive's shape (one unit across).
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        // Adds a component to the list without running anything.
        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            if (component is Transform transform) m_transform = transform;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Add(behaviour);
            if (component is Collider collider) Physics.Colliders.Add(collider);
        }

        // A RectTransform added to an object takes the plain Transform's place, with its values and links.
        private void ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.m_gameObject = this;
            replacement.TakeOver(old);
            m_transform = replacement;
            m_components[m_components.IndexOf(old)] = replacement;
            old.MarkDestroyed();
        }

        // After this object (or an ancestor) changed parent or active state: every MonoBehaviour beneath that is
        // now active runs Awake if it has not yet ([DefaultExecutionOrder] first), and OnEnable/OnDisable follow
        // the new state.
        internal void RefreshTree()
        {
            var behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours.OrderBy(b => EngineLoop.ExecutionOrder(b.GetType())))
            {
                if (behaviour == null) continue;
                if (behaviour.gameObject.activeInHierarchy) behaviour.Wake();
                else behaviour.UpdateEnabledState();
            }
        }

        internal void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviour.BeforeDestroy();
            m_components.Remove(component);
            Forget(component);
        }

        // OnDisable and OnDestroy for everything beneath, then the whole tree is gone.
        internal void DestroyTree()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) behaviour.BeforeDestroy();
            m_transform.Detach();
            ForgetTree();
        }

        private void ForgetTree()
        {
            foreach (Transform child in m_transform.Children.ToList()) child.gameObject.ForgetTree();
            foreach (Component component in m_components) Forget(component);
            MarkDestroyed();
        }

        private static void Forget(Component component)
        {
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Remove(behaviour);
            if (component is Collider collider) Physics.Colliders.Remove(collider);
            component.MarkDestroyed();
        }
    }
}
