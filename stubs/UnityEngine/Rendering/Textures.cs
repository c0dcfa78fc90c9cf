// Stand-in for the Unity engine (UnityEngine): Texture, Texture2D (holding its pixels), RenderTexture and TextureFormat; nothing is drawn.
namespace UnityEngine
{
    public class Texture : Object
    {
        protected Texture()
        {
        }

        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels = new Color[0];

        private Texture2D()
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Points outside the texture are dropped here, while Unity clamps or repeats them by
            // the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height)
                pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0)
                return default(Color);
            // Always clamped here; Unity repeats by default.
            return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        /// <summary>Nothing goes to a graphics card: the pixels set are already held.</summary>
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public enum TextureFormat
    {
        RFloat = 18
    }
}
