// Stand-in for Unity engine (UnityEngine core): UnityEngine.DefaultExecutionOrder, with only the members the mod uses.

namespace UnityEngine
{
    // Lower orders run first (Awake on Instantiate/activation, and every frame).
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }
}
