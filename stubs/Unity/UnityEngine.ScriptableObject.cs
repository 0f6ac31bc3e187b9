// Stand-in for Unity engine (UnityEngine core): UnityEngine.ScriptableObject, with only the members the mod uses.

namespace UnityEngine
{
    public class ScriptableObject : UnityEngine.Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        // As in Unity, the new instance's Awake and OnEnable run before it is returned.
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(instance, "Awake");
            EngineLoop.Send(instance, "OnEnable");
            return instance;
        }
    }
}
