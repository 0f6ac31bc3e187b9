// Stand-in for Unity engine (UnityEngine core): UnityEngine.Graphics, with only the members the mod uses.

namespace UnityEngine
{
    public static class Graphics
    {
        // Copies source into dest, stretched to dest's size by taking the nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || source.pixels == null || dest == null || dest.pixels == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }
}
