// Stand-in for Unity engine (UnityEngine core): UnityEngine.Mesh, with only the members the mod uses.

namespace UnityEngine
{
    // A readable mesh kept in plain arrays. Getters hand out copies, as Unity's do.
    public class Mesh : UnityEngine.Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        // One index list per submesh, three indices per triangle.
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
            name = "";
        }

        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }

        public uint GetIndexCount(int submesh) => (uint)GetTriangles(submesh).Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        // Reading gives every submesh's indices one after the other; assigning makes a single
        // submesh and recalculates the bounds.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0];
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        // Growing adds empty submeshes; shrinking drops the last ones.
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public IndexFormat indexFormat { get; set; }

        // An index past the last submesh gives no triangles (Unity logs an error).
        public int[] GetTriangles(int submesh)
            => submesh >= 0 && submesh < m_SubMeshes.Count ? (int[])m_SubMeshes[submesh].Clone() : new int[0];

        // Replaces one existing submesh and recalculates the bounds; an index past the last
        // submesh changes nothing (Unity logs an error).
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) return;
            m_SubMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            RecalculateBounds();
        }

        // The box around all vertices; no vertices gives an empty box at the origin.
        public void RecalculateBounds()
        {
            var box = new Bounds();
            if (m_Vertices.Length > 0)
            {
                Vector3 min = m_Vertices[0], max = m_Vertices[0];
                foreach (Vector3 v in m_Vertices)
                {
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
                box.SetMinMax(min, max);
            }
            bounds = box;
        }

        // Each vertex gets the normalised sum of its triangles' face normals, weighted by area.
        // Clockwise triangles face the viewer, as in Unity.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if (a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        // Fills target with this mesh's vertices, normals, uvs, submeshes and bounds (what a bake
        // produces: no bone weights or bind poses).
        internal void CopyGeometryTo(Mesh target)
        {
            target.m_Vertices = (Vector3[])m_Vertices.Clone();
            target.m_Normals = (Vector3[])m_Normals.Clone();
            target.m_UV = (Vector2[])m_UV.Clone();
            target.m_BoneWeights = new BoneWeight[0];
            target.m_Bindposes = new Matrix4x4[0];
            target.m_SubMeshes = m_SubMeshes.ConvertAll(sub => (int[])sub.Clone());
            target.indexFormat = indexFormat;
            target.bounds = bounds;
        }
    }
}
