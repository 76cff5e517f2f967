// Stand-in for UnityEngine's Texture, Texture2D (a Color[] of width x height), ImageConversion.LoadImage (reads a
// PNG's or JPEG's size, refuses other bytes; pixels are not decoded) and Sprite as data.
namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        internal int w, h;
        internal Texture() { }
        public int width { get { return w; } }
        public int height { get { return h; } }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored and only the size is kept, whereas a
        /// Unity texture records its format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }

        internal void Resize(int width, int height) { w = width; h = height; pixels = new Color[width * height]; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        /// <summary>
        /// Any length is taken without checking it against width x height, which Unity checks.
        /// </summary>
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            var p = new Color[colors.Length];
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
            pixels = p;
        }
        public Color32[] GetPixels32()
        {
            var p = new Color32[pixels.Length];
            for (int i = 0; i < p.Length; i++) p[i] = pixels[i];
            return p;
        }

        // Nothing is uploaded anywhere.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG's IHDR chunk or a JPEG's SOF0/SOF2 frame header; any other bytes are refused.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!ImageSize(data, out int width, out int height)) return false;
            // Resize leaves every pixel at the default Color, so the texture has the image's size
            // but not its pixels, and markNonReadable is ignored.
            tex.Resize(width, height);
            return true;
        }

        static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null) return false;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length >= 24 && Starts(d, png) && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                width = BigEndian(d, 16, 4); height = BigEndian(d, 20, 4);
                return width > 0 && height > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 3 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                int length = BigEndian(d, i + 2, 2);
                if (marker == 0xC0 || marker == 0xC2)
                {
                    if (i + 8 >= d.Length) return false;
                    height = BigEndian(d, i + 5, 2); width = BigEndian(d, i + 7, 2);
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }

        static bool Starts(byte[] d, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++) if (d[i] != prefix[i]) return false;
            return true;
        }
        static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | d[at + i];
            return v;
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D tex;
        internal Rect rect;
        internal Vector2 pivot;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { tex = texture, rect = rect, pivot = pivot };
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // pixelsPerUnit, extrude, meshType and border are dropped here, unlike Unity, whose
            // sprite keeps them.
            return Create(texture, rect, pivot, pixelsPerUnit);
        }

        public Texture2D texture { get { return tex; } }
    }
}
