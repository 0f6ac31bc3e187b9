// Stand-in for Unity engine (UnityEngine core): UnityEngine.MonoBehaviour, with only the members the mod uses.

namespace UnityEngine
{
    // Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable and OnDestroy are found by name, as Unity
    // does (see EngineLoop).
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
        [NonSerialized] private bool m_onEnableCalled;
        [NonSerialized] private bool m_destroying;

        // Runs the routine now up to its first yield; EngineLoop.Step resumes it on later frames. Stops when the
        // object is destroyed or deactivated.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                EngineLoop.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutine.Resume();
            if (!coroutine.m_done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }

        // Awake once, when the object is first active; then OnEnable if enabled.
        internal void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                EngineLoop.Send(this, "Awake");
            }
            UpdateEnabledState();
        }

        // OnEnable when the behaviour becomes enabled on an active object, OnDisable when that ends.
        internal void UpdateEnabledState()
        {
            bool live = m_awoken && !m_destroying && !m_destroyed && enabled && gameObject.activeInHierarchy;
            if (live == m_onEnableCalled) return;
            m_onEnableCalled = live;
            EngineLoop.Send(this, live ? "OnEnable" : "OnDisable");
        }

        // OnDisable, then OnDestroy if Awake ever ran.
        internal void BeforeDestroy()
        {
            if (m_destroying) return;
            m_destroying = true;
            UpdateEnabledState();
            if (m_awoken) EngineLoop.Send(this, "OnDestroy");
        }
    }
}
