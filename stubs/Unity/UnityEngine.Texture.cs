// Stand-in for Unity engine (UnityEngine core): UnityEngine.Texture, with only the members the mod uses.

namespace UnityEngine
{
    public class Texture : UnityEngine.Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        // The texels, width per row, rows from the bottom up; stands in for the GPU copy.
        internal Color[] pixels;
    }
}
