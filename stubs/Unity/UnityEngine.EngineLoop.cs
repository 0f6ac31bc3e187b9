// Stand-in for Unity engine (UnityEngine core): the player loop that runs every frame. The host drives it one frame
// at a time with Step.

using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Every MonoBehaviour on a GameObject, in the order they were added.
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // What Unity would log as errors: exceptions thrown by Awake, Update, coroutines and the like (the loop
        // goes on, as in Unity), and refused calls. Each is also written to standard error.
        public static readonly List<string> Errors = new List<string>();

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        // One frame: time moves on by dt; pending Start (an IEnumerator Start becomes a coroutine); FixedUpdate;
        // Update; coroutines; LateUpdate; then what Destroy was given goes. Only enabled behaviours on active
        // objects run, in [DefaultExecutionOrder] order.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.m_started || !Runs(behaviour)) continue;
                behaviour.m_started = true;
                if (Send(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            SendToStarted("FixedUpdate");
            SendToStarted("Update");
            ResumeCoroutines();
            SendToStarted("LateUpdate");
            Object.DestroyPending();
        }

        private static List<MonoBehaviour> Running() => Behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ToList();

        private static bool Runs(MonoBehaviour behaviour) => behaviour != null && behaviour.m_awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        private static void SendToStarted(string message)
        {
            foreach (MonoBehaviour behaviour in Running())
                if (behaviour.m_started && Runs(behaviour)) Send(behaviour, message);
        }

        // Coroutines started this frame already ran up to their first yield.
        private static void ResumeCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                if (coroutine.m_done) continue;
                if (coroutine.m_owner == null || !coroutine.m_owner.gameObject.activeInHierarchy) coroutine.m_done = true;
                else if (coroutine.m_startFrame != Time.frameCount && !coroutine.Waiting) coroutine.Resume();
            }
            Coroutines.RemoveAll(c => c.m_done);
        }

        // Calls the parameterless method of that name, private or public, declared on the target's class or a base
        // class (the most derived one). Returns what it returned; an exception is logged, not thrown.
        internal static object Send(object target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_messages[(type, message)] = method;
            return method;
        }

        internal static int ExecutionOrder(Type type)
        {
            if (s_order.TryGetValue(type, out int order)) return order;
            order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            s_order[type] = order;
            return order;
        }

        internal static void LogException(Exception e) => LogError(e.ToString());

        internal static void LogError(string text)
        {
            Errors.Add(text);
            System.Console.Error.WriteLine("[Error  :  Unity] " + text);
        }
    }
}
