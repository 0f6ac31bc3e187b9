// Stand-in for Unity engine (UnityEngine core): UnityEngine.QueryTriggerInteraction, with only the members the mod uses.

namespace UnityEngine
{
    // Physics queries without this argument include trigger colliders.
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }
}
