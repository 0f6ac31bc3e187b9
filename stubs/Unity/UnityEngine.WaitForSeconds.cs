// Stand-in for Unity engine (UnityEngine core): UnityEngine.WaitForSeconds, with only the members the mod uses.

namespace UnityEngine
{
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
}
