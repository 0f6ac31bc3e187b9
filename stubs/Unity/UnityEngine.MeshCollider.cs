// Stand-in for Unity engine (UnityEngine core): UnityEngine.MeshCollider, with only the members the mod uses.

namespace UnityEngine
{
    // Queries treat it as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
}
