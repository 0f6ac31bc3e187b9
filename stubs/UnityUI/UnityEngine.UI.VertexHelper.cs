// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.VertexHelper, with only the members the mod uses.

namespace UnityEngine.UI
{
    // The mesh a Graphic builds in OnPopulateMesh: vertices and triangles (index triples).
    public class VertexHelper
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector4> m_Uv0s = new List<Vector4>();
        private readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;

        public void Clear()
        {
            m_Positions.Clear();
            m_Colors.Clear();
            m_Uv0s.Clear();
            m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0s.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }
    }
}
