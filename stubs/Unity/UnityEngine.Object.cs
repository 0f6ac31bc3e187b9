// Stand-in for Unity engine (UnityEngine core): UnityEngine.Object, with only the members the mod uses.

using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, for Resources.FindObjectsOfTypeAll and FindFirstObjectByType.
        private static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();
        // Objects handed to Destroy, with the time at which they go (the end of that frame).
        private static readonly List<(Object obj, float time)> s_pendingDestroy = new List<(Object, float)>();
        private static int s_nextInstanceId = 1;

        [NonSerialized] private int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public Object() => Register();

        private void Register()
        {
            m_instanceId = s_nextInstanceId++;
            s_live.Add(m_instanceId, this);
        }

        // A component shares its GameObject's name.
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : m_name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy takes effect at the end of the frame (EngineLoop.Step), or t seconds later.
        public static void Destroy(UnityEngine.Object obj) => Destroy(obj, 0f);

        public static void Destroy(UnityEngine.Object obj, float t)
        {
            if (obj == null) return;
            s_pendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(UnityEngine.Object obj)
        {
            if (obj == null) return;
            DestroyNow(obj);
        }

        // There are no scene loads here, so every object already lives until it is destroyed.
        public static void DontDestroyOnLoad(UnityEngine.Object target) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : UnityEngine.Object
            => Cloner.Clone(original, null, position, rotation);

        // worldPositionStays keeps the original's world position and rotation, otherwise its local values are kept
        // under the new parent.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : UnityEngine.Object
        {
            Transform source = Cloner.TransformOf(original);
            if (!worldPositionStays || source == null) return Cloner.Clone<T>(original, parent, null, null);
            return Cloner.Clone(original, parent, source.position, source.rotation);
        }

        // Components count only on active objects, so prefabs under an inactive parent are not found.
        public static T FindFirstObjectByType<T>() where T : UnityEngine.Object
        {
            foreach (Object obj in s_live.Values)
                if (obj is T found && (obj is not Component c || (c.gameObject is not null && c.gameObject.activeInHierarchy)))
                    return found;
            return null;
        }

        internal static IEnumerable<Object> Live => s_live.Values;

        // A destroyed object compares equal to null, as in Unity.
        private static bool IsNull(Object obj) => obj is null || obj.m_destroyed;

        public static implicit operator bool(UnityEngine.Object exists) => !IsNull(exists);

        public static bool operator ==(UnityEngine.Object x, UnityEngine.Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(UnityEngine.Object x, UnityEngine.Object y) => !(x == y);

        // End of frame: destroys everything whose time has come, including what OnDestroy handlers destroy.
        internal static void DestroyPending()
        {
            while (true)
            {
                var due = s_pendingDestroy.Where(p => p.time <= Time.time).ToList();
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => p.time <= Time.time);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform t:
                    EngineLoop.LogError("Destroying the transform component is not permitted (" + t.name + ").");
                    break;
                case Component c:
                    c.gameObject.DestroyComponent(c);
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        // Instantiate's deep copy. Fields are copied as Unity serializes them: scripts' public and [SerializeField]
        // fields, all fields of Unity's own classes, never readonly, [NonSerialized] or delegate fields. Lists,
        // arrays, structs and [Serializable] classes are copied; UnityEngine.Object references into the cloned tree
        // point at the copies, other references stay shared. Fields that are not copied keep the value the
        // constructor gave them.
        private static class Cloner
        {
            private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();
            private static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

            internal static Transform TransformOf(Object obj) => obj switch
            {
                GameObject go => go.transform,
                Component c => c.transform,
                _ => null,
            };

            // With a position the copy is placed there in world space, otherwise it keeps the original's local
            // values under parent. Awake runs at the end if the copy is active.
            internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject source = original as GameObject ?? (original as Component)?.gameObject;
                if (source is null)
                {
                    var copy = (Object)New(original.GetType());
                    map[original] = copy;
                    CopyFields(original, copy, map);
                    copy.name = original.name + "(Clone)";
                    return (T)copy;
                }

                GameObject root = CloneTree(source, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component component) CopyFields(component, pair.Value, map);
                root.name = source.name + "(Clone)";
                if (parent != null) root.transform.Attach(parent);
                if (position.HasValue)
                {
                    root.transform.position = position.Value;
                    root.transform.rotation = rotation.Value;
                }
                root.RefreshTree();
                return (T)map[original];
            }

            // The objects and their components, linked as in the original; fields are copied afterwards, once every
            // copy exists to be pointed at.
            private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
            {
                GameObject copy = GameObject.CreateBare(source.name, source.activeSelf);
                copy.layer = source.layer;
                copy.hideFlags = source.hideFlags;
                map[source] = copy;
                foreach (Component component in source.Components)
                {
                    var copied = (Component)New(component.GetType());
                    copy.Attach(copied);
                    map[component] = copied;
                }
                foreach (Transform child in source.transform.Children)
                    CloneTree(child.gameObject, map).transform.Attach(copy.transform);
                return copy;
            }

            private static object New(Type type)
            {
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                    return Activator.CreateInstance(type, true);
                object created = RuntimeHelpers.GetUninitializedObject(type);
                if (created is Object obj) obj.Register();
                return created;
            }

            private static void CopyFields(object from, object to, Dictionary<object, object> map)
            {
                foreach (FieldInfo field in SerializedFields(from.GetType()))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
            }

            private static object CopyValue(object value, Dictionary<object, object> map)
            {
                if (value == null) return null;
                if (value is Object obj) return map.TryGetValue(obj, out object mapped) ? mapped : obj;
                Type type = value.GetType();
                if (value is string || IsPlain(type)) return value;
                if (type.IsValueType)
                {
                    // value is a boxed copy already; only the references inside it need copying.
                    foreach (FieldInfo field in SerializedFields(type))
                        field.SetValue(value, CopyValue(field.GetValue(value), map));
                    return value;
                }
                if (map.TryGetValue(value, out object done)) return done;
                if (value is Array array)
                {
                    Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                    map[value] = copy;
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                }
                if (value is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(type);
                    map[value] = copy;
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
                object instance = New(type);
                map[value] = instance;
                CopyFields(value, instance, map);
                return instance;
            }

            private static List<FieldInfo> SerializedFields(Type type)
            {
                if (s_fields.TryGetValue(type, out List<FieldInfo> fields)) return fields;
                fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerialized(field)) fields.Add(field);
                s_fields[type] = fields;
                return fields;
            }

            private static bool IsSerialized(FieldInfo field)
            {
                if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
                // Unity's own classes keep their state in private fields; scripts serialize public and
                // [SerializeField] fields only.
                string ns = field.DeclaringType.Namespace ?? "";
                bool engine = ns == "UnityEngine" || ns.StartsWith("UnityEngine.") || ns == "TMPro";
                if (!engine && !field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) return false;
                return IsSerializable(field.FieldType);
            }

            private static bool IsSerializable(Type type)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
                if (typeof(Object).IsAssignableFrom(type)) return true;
                if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0]);
                // Dictionaries, sets, delegates and other library types are not serialized.
                if (typeof(Delegate).IsAssignableFrom(type) || (type.Namespace ?? "").StartsWith("System")) return false;
                // Structs are copied by value in any case; classes need [Serializable].
                return type.IsValueType || (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false));
            }

            // Primitives, enums and structs made only of those (Vector3, Color, ...) need no deep copy.
            private static bool IsPlain(Type type)
            {
                if (type.IsPrimitive || type.IsEnum) return true;
                if (!type.IsValueType) return false;
                if (s_plain.TryGetValue(type, out bool plain)) return plain;
                plain = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => IsPlain(f.FieldType));
                s_plain[type] = plain;
                return plain;
            }
        }
    }
}
