// Stand-in for Unity engine (UnityEngine core): UnityEngine.ParticleSystem, with only the members the mod uses.

namespace UnityEngine
{
    // Emits nothing; keeps which modules are on. The m_ fields are public so that Instantiate
    // copies them.
    public class ParticleSystem : Component
    {
        public bool m_EmissionEnabled = true;
        public bool m_CollisionEnabled;
        public bool m_TriggerEnabled;

        // The modules are views: setting enabled on a copy changes the particle system.
        public ParticleSystem.EmissionModule emission => new EmissionModule(this);
        public ParticleSystem.CollisionModule collision => new CollisionModule(this);
        public ParticleSystem.TriggerModule trigger => new TriggerModule(this);

        public struct CollisionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal CollisionModule(ParticleSystem system) { m_ParticleSystem = system; }

            public bool enabled
            {
                get => m_ParticleSystem != null && m_ParticleSystem.m_CollisionEnabled;
                set { if (m_ParticleSystem != null) m_ParticleSystem.m_CollisionEnabled = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem system) { m_ParticleSystem = system; }

            public bool enabled
            {
                get => m_ParticleSystem != null && m_ParticleSystem.m_EmissionEnabled;
                set { if (m_ParticleSystem != null) m_ParticleSystem.m_EmissionEnabled = value; }
            }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal TriggerModule(ParticleSystem system) { m_ParticleSystem = system; }

            public bool enabled
            {
                get => m_ParticleSystem != null && m_ParticleSystem.m_TriggerEnabled;
                set { if (m_ParticleSystem != null) m_ParticleSystem.m_TriggerEnabled = value; }
            }
        }
    }
}
