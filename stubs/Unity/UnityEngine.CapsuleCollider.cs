// Stand-in for Unity engine (UnityEngine core): UnityEngine.CapsuleCollider, with only the members the mod uses.

namespace UnityEngine
{
    // Upright along the object's local y axis; height includes both caps.
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
    }
}
