// Stand-in for UnityEngine.Texture2D, a type of the Unity engine: an image whose pixels are really kept.
namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        // Row 0 is the bottom row.
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            System.Array.Copy(colors, _pixels, _pixels.Length);
        }

        // Raw RGBA bytes, four to a pixel, bottom row first.
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        // Uploads to the graphics card, which the stand-in has none of: the pixels stay as set.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }
}
