// Stand-in for Unity engine (UnityEngine core): UnityEngine.RectOffset, with only the members the mod uses.

namespace UnityEngine
{
    // Padding on each side of a rectangle, in pixels.
    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }
}
