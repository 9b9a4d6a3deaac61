// Stand-in for the engine's images (Texture2D, Sprite, ImageConversion, Material): sizes and regions are kept; there is no renderer, so no pixels are drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }
        public TextureFormat format { get; }
        /// <summary>False once the CPU copy was given up (LoadImage with markNonReadable).</summary>
        public bool isReadable { get; internal set; } = true;
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static partial class ImageConversion
    {
        static readonly byte[] s_png = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Loads a PNG into the texture (which takes the image's size). False when the data is not a PNG image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // A PNG starts with its signature and then the IHDR chunk: length, "IHDR", width, height (big-endian).
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < s_png.Length; i++) if (data[i] != s_png[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top border in pixels (nine-slice).</summary>
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public partial class Material : Object
    {
        public Material() { }
        public Material(Material source) { name = source?.name ?? ""; }
    }
}
