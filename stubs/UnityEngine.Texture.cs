// Stand-in for the host engine's textures, render textures, sprites and image decoding: plain data holders
// that keep their size and sampling settings; LoadImage reads the real size from a PNG or JPEG header.
using System;

namespace UnityEngine {
    /// <summary>
    /// Texture and its subclasses only store what they are given, and only the image loader reads
    /// anything from input data.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RHalf = 15 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object {
        static Texture2D white;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" });
    }

    public class Texture2D : Texture {
        public TextureFormat format { get; private set; }
        public bool mipChain { get; private set; }
        public bool linear { get; private set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) {
            this.width = width; this.height = height; this.format = format; this.mipChain = mipChain; this.linear = linear;
        }
        public int mipmapCount => mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
        public bool isReadable { get; internal set; } = true;
        internal byte[] encoded;
    }

    public class RenderTexture : Texture {
        internal struct BlitRecord { public Texture source; public Material material; public int pass; }
        internal BlitRecord lastBlit;
        bool created;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTextureReadWrite readWrite { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public bool bindTextureMS { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
            this.width = width; this.height = height; this.depth = depth; this.format = format; this.readWrite = readWrite;
        }
        public bool Create() => created = width > 0 && height > 0;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    public class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) {
            if (!texture || rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public static class ImageConversion {
        // Reads the image size from a PNG IHDR chunk or a JPEG start-of-frame segment; pixels are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            // When the data is not a PNG or JPEG, this stub returns false and leaves the texture
            // unchanged, whereas Unity fills it with a placeholder error image.
            if (data == null || !(Png(data, out int w, out int h) || Jpeg(data, out w, out h)) || w <= 0 || h <= 0) return false;
            // This stub keeps the format passed to the constructor and stores the undecoded bytes,
            // whereas Unity decodes the pixels and switches the texture to an uncompressed format.
            tex.width = w; tex.height = h; tex.encoded = data; tex.isReadable = !markNonReadable;
            return true;
        }
        static int Be(byte[] d, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[i + k]; return v; }
        static bool Png(byte[] d, out int w, out int h) {
            w = h = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = Be(d, 16, 4); h = Be(d, 20, 4);
            return true;
        }
        static bool Jpeg(byte[] d, out int w, out int h) {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 4 <= d.Length) {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) { i += 2; continue; }
                int len = Be(d, i + 2, 2);
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof && i + 9 <= d.Length) { h = Be(d, i + 5, 2); w = Be(d, i + 7, 2); return true; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                i += 2 + len;
            }
            return false;
        }
    }
}
