// Stand-in for Unity engine (UnityEngine core): UnityEngine.Animator, with only the members the mod uses.

namespace UnityEngine
{
    // Plays nothing; keeps its playback speed. m_Speed is public so that Instantiate copies it.
    public class Animator : Behaviour
    {
        public float m_Speed = 1f;

        public float speed { get => m_Speed; set => m_Speed = value; }
    }
}
