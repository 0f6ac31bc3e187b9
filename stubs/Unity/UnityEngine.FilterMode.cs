// Stand-in for Unity engine (UnityEngine core): UnityEngine.FilterMode, with only the members the mod uses.

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
}
