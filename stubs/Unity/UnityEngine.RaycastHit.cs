// Stand-in for Unity engine (UnityEngine core): UnityEngine.RaycastHit, with only the members the mod uses.

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }
}
