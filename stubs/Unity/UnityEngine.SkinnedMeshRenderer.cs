// Stand-in for Unity engine (UnityEngine core): UnityEngine.SkinnedMeshRenderer, with only the members the mod uses.

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        // Public so that Instantiate copies them (bones inside the copied tree point to the copies).
        public Transform[] m_Bones = new Transform[0];
        public Mesh m_Mesh;

        // bones[i] goes with the mesh's bindposes[i] and the bone indices of its weights.
        public Transform[] bones
        {
            get => m_Bones != null ? (Transform[])m_Bones.Clone() : new Transform[0];
            set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        // The stand-in doesn't animate, so the skeleton is taken to be in its bind pose: the
        // baked mesh is a copy of the shared mesh's geometry.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (m_Mesh != null) m_Mesh.CopyGeometryTo(mesh);
            else new Mesh().CopyGeometryTo(mesh);
        }
    }
}
