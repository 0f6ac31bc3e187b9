// Stand-in for Unity engine (UnityEngine core): UnityEngine.SphereCollider, with only the members the mod uses.

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
    }
}
