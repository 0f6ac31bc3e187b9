// Stand-in for Unity engine (UnityEngine core): UnityEngine.PrimitiveType, with only the members the mod uses.

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
}
