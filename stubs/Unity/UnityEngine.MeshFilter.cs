// Stand-in for Unity engine (UnityEngine core): UnityEngine.MeshFilter, with only the members the mod uses.

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        // Public so that Instantiate copies it; the mesh itself stays shared.
        public Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }
}
