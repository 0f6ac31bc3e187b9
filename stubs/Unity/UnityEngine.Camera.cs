// Stand-in for Unity engine (UnityEngine core): UnityEngine.Camera, with only the members the mod uses.

namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }
}
