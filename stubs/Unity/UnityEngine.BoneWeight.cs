// Stand-in for Unity engine (UnityEngine core): UnityEngine.BoneWeight, with only the members the mod uses.

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }
}
