// Stand-in for Unity UI, EventSystems and Events: UnityEngine.Events.UnityEventBase, with only the members the mod uses.

namespace UnityEngine.Events
{
    // Listeners come two ways, as in Unity: persistent ones saved with the scene (a target object and the name of its
    // parameterless method), which Instantiate copies, and ones added from code, which copies don't get.
    [Serializable]
    public abstract class UnityEventBase
    {
        private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] private List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;

        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].m_MethodName;

        // Removes the listeners added from code; persistent ones stay.
        public void RemoveAllListeners() => m_Calls.Clear();

        // What the scene editor saves: the game stand-ins wire their own screens with this.
        internal void AddPersistentListener(Object target, string methodName)
            => m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });

        protected void AddCall(Delegate call) => m_Calls.Add(call);

        // Runs the persistent listeners (skipping destroyed targets) and returns a snapshot of the code-added ones,
        // so a listener may add or remove listeners.
        protected Delegate[] PrepareInvoke()
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
                if (call.m_Target != null) EngineLoop.Send(call.m_Target, call.m_MethodName);
            return m_Calls.ToArray();
        }

        [Serializable]
        private class PersistentCall
        {
            public Object m_Target;
            public string m_MethodName;
        }
    }
}
