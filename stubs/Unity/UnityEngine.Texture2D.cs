// Stand-in for Unity engine (UnityEngine core): UnityEngine.Texture2D, with only the members the mod uses.

namespace UnityEngine
{
    // Pixels live in one array, so Apply has nothing to upload.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        // A pixel outside the texture is ignored.
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        // colors holds width × height pixels, rows from the bottom up; a shorter array throws.
        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        // Copies the source rectangle of the active RenderTexture to destX, destY here. Pixels
        // outside either texture are skipped; with no active RenderTexture nothing is read.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null || from.pixels == null) return;
            int x0 = (int)source.xMin, y0 = (int)source.yMin;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
            }
        }
    }
}
