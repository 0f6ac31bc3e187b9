// Stand-in for Unity engine (UnityEngine core): UnityEngine.TextAnchor, with only the members the mod uses.

namespace UnityEngine
{
    // Rows of three: upper, middle, lower; each left, centre, right.
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
