// Stand-in for Unity engine (UnityEngine core): UnityEngine.LOD, with only the members the mod uses.

namespace UnityEngine
{
    public struct LOD
    {
        public Renderer[] renderers;
    }
}
