// Stand-in for Unity engine (UnityEngine core): UnityEngine.LODGroup, with only the members the mod uses.

namespace UnityEngine
{
    public class LODGroup : Component
    {
        // Most detailed level first. Public so that Instantiate copies it.
        public LOD[] m_LODs = new LOD[0];

        public LOD[] GetLODs() => m_LODs != null ? (LOD[])m_LODs.Clone() : new LOD[0];
    }
}
