// Stand-in for Unity engine (UnityEngine core): UnityEngine.Coroutine, with only the members the mod uses.

namespace UnityEngine
{
    // A running routine. Yielding null (or any other value) waits a frame, WaitForSeconds waits that long, a
    // Coroutine waits for it to end, an IEnumerator runs as a nested routine.
    public class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly int m_startFrame;
        internal bool m_done;
        private readonly Stack<IEnumerator> m_routines = new Stack<IEnumerator>();
        private float m_resumeAt;
        private Coroutine m_waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_startFrame = Time.frameCount;
            m_routines.Push(routine);
        }

        internal bool Waiting => Time.time < m_resumeAt || (m_waitingFor != null && !m_waitingFor.m_done);

        // Runs until the next yield; an exception ends the coroutine and is logged.
        internal void Resume()
        {
            m_resumeAt = 0f;
            m_waitingFor = null;
            while (m_routines.Count > 0)
            {
                IEnumerator routine = m_routines.Peek();
                bool more;
                try { more = routine.MoveNext(); }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                    m_done = true;
                    return;
                }
                if (!more)
                {
                    m_routines.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case WaitForSeconds wait:
                        m_resumeAt = Time.time + wait.m_seconds;
                        return;
                    case Coroutine other:
                        m_waitingFor = other;
                        return;
                    case IEnumerator nested:
                        m_routines.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            m_done = true;
        }
    }
}
