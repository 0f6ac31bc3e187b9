// Stand-in for Unity engine (UnityEngine core): UnityEngine.MeshRenderer, with only the members the mod uses.

namespace UnityEngine
{
    // Shows the mesh of the MeshFilter on the same object.
    public class MeshRenderer : Renderer
    {
    }
}
