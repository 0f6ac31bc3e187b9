// Stand-in for Unity engine (UnityEngine core): UnityEngine.Renderer, with only the members the mod uses.

namespace UnityEngine
{
    // Draws nothing; keeps its materials, shadow settings and property blocks. The m_ fields are
    // public so that Instantiate copies them; property blocks are not copied, as in Unity.
    public class Renderer : Component
    {
        public bool m_Enabled = true;
        public Material[] m_Materials = new Material[0];
        public bool m_ReceiveShadows = true;
        public ShadowCastingMode m_CastShadows;

        // Blocks for single material slots (GetPropertyBlock reads them back).
        private Dictionary<int, MaterialPropertyBlock> m_SlotBlocks;
        // Copies made by `materials`, which belong to this renderer.
        private HashSet<Material> m_Instances;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        // The first material slot; setting it replaces only that slot.
        public Material sharedMaterial
        {
            get => m_Materials != null && m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] mats = sharedMaterials;
                if (mats.Length == 0) mats = new Material[1];
                mats[0] = value;
                m_Materials = mats;
            }
        }

        public Material[] sharedMaterials
        {
            get => m_Materials != null ? (Material[])m_Materials.Clone() : new Material[0];
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Reading gives this renderer its own copy of each material (once, named "... (Instance)"),
        // so changes don't reach other renderers sharing the originals.
        public Material[] materials
        {
            get
            {
                m_Instances ??= new HashSet<Material>();
                Material[] mats = sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || m_Instances.Contains(mats[i])) continue;
                    var copy = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                    m_Instances.Add(copy);
                    mats[i] = copy;
                }
                m_Materials = mats;
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }

        // A renderer-wide block would only change how the renderer draws, and nothing is drawn here.
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

        // The renderer keeps a copy of the block's values for that slot; null clears them.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_SlotBlocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) { m_SlotBlocks.Remove(materialIndex); return; }
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            m_SlotBlocks[materialIndex] = block;
        }

        // The world-space box around the mesh (the MeshFilter's, or a skinned renderer's own);
        // without a mesh, an empty box at the object's position.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : gameObject.GetComponent<MeshFilter>() is MeshFilter filter && filter != null ? filter.sharedMesh : null;
                var box = new Bounds();
                if (mesh == null)
                {
                    box.center = transform.position;
                    return box;
                }
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                Vector3 min = local.min, max = local.max;
                Vector3 worldMin = Vector3.zero, worldMax = Vector3.zero;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = toWorld.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z));
                    worldMin = corner == 0 ? p : Vector3.Min(worldMin, p);
                    worldMax = corner == 0 ? p : Vector3.Max(worldMax, p);
                }
                box.SetMinMax(worldMin, worldMax);
                return box;
            }
        }

        // Fills properties with the block set for that material slot (empty if none).
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock block = null;
            m_SlotBlocks?.TryGetValue(materialIndex, out block);
            properties.CopyFrom(block);
        }
    }
}
