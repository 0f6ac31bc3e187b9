// Stand-in for Unity engine (UnityEngine core): UnityEngine.Collider, with only the members the mod uses.

namespace UnityEngine
{
    // Physics queries test enabled colliders on active objects, in world space (see Physics).
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The Rigidbody on this object or the nearest parent that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Rigidbody>() is Rigidbody body) return body;
                return null;
            }
        }
    }
}
