// Stand-in for Unity engine (UnityEngine core): UnityEngine.BoxCollider, with only the members the mod uses.

namespace UnityEngine
{
    // A box of size around center, in the object's local space.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }
}
