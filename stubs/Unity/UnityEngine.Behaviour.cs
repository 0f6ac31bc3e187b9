// Stand-in for Unity engine (UnityEngine core): UnityEngine.Behaviour, with only the members the mod uses.

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool m_enabled = true;

        // A MonoBehaviour gets OnEnable/OnDisable when this changes on an active object.
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour behaviour) behaviour.UpdateEnabledState();
            }
        }
    }
}
