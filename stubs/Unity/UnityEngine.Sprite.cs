// Stand-in for Unity engine (UnityEngine core): UnityEngine.Sprite, with only the members the mod uses.

namespace UnityEngine
{
    public class Sprite : UnityEngine.Object
    {
        public Rect rect { get; set; }
        public float pixelsPerUnit { get; set; }
        public Texture2D texture { get; set; }

        // The area rect of texture; the pivot only matters for drawing, which the stand-in doesn't do.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { name = "", texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}
