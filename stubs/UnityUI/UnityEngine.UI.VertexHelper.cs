// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.VertexHelper, with only the members the mod uses.

namespace UnityEngine.UI
{
    // The mesh a Graphic builds in OnPopulateMesh. Nothing is drawn here (see Graphic), so nothing is kept.
    public class VertexHelper
    {
        public void Clear() { }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { }

        public void AddTriangle(int idx0, int idx1, int idx2) { }
    }
}
