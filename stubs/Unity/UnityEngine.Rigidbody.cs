// Stand-in for Unity engine (UnityEngine core): UnityEngine.Rigidbody, with only the members the mod uses.

namespace UnityEngine
{
    // No simulation runs: the body's position is its object's, and the velocity is kept for whoever moves it.
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 linearVelocity { get; set; }
    }
}
