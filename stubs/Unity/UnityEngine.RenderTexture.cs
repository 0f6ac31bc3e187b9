// Stand-in for Unity engine (UnityEngine core): UnityEngine.RenderTexture, with only the members the mod uses.

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        // Where ReadPixels reads from.
        public static RenderTexture active { get; set; }

        // A fresh texture of that size, cleared to transparent black.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
            => new RenderTexture { name = "", width = width, height = height, pixels = new Color[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) { }
    }
}
