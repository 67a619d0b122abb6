// Stand-in for Unity's textures: Texture, Texture2D (a real Color32 pixel buffer, PNG/JPG through StbImageSharp and
// StbImageWriteSharp, row 0 at the bottom as in Unity), ImageConversion, RenderTexture (a pixel buffer nothing draws into),
// Graphics.Blit, Sprite and their enums.
using System;
using System.IO;
using ReadResult = StbImageSharp.ImageResult;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, RG16 = 62, R8 = 63,
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGBFloat = 11, RFloat = 14, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        /// <summary>
        /// wrapModeU and wrapModeV both read and write the single wrapMode, so setting one axis
        /// changes both, unlike Unity, which keeps them apart.
        /// </summary>
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);
        protected Texture() { s_Loose.Add(this); }

        // Shared by Texture2D and RenderTexture: nearest sample of a buffer stored bottom row first.
        internal static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
        {
            var dst = new Color32[dw * dh];
            if (src == null || sw <= 0 || sh <= 0) return dst;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++) dst[y * dw + x] = src[sy * sw + Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw))];
            }
            return dst;
        }
        internal virtual Color32[] ReadBuffer() => null;
        internal virtual void WriteBuffer(Color32[] px) { }
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// Every format keeps its pixels as 8-bit Color32, so colours set on a half or float format
        /// lose precision here, unlike Unity.
        /// </summary>
        Color32[] m_Pixels;
        bool m_Readable = true;
        public TextureFormat format { get; private set; }
        public override bool isReadable => m_Readable;
        public override int width { get => m_Width; set => throw new UnityException("Texture2D.width can't be set; use Reinitialize"); }
        public override int height { get => m_Height; set => throw new UnityException("Texture2D.height can't be set; use Reinitialize"); }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: mipmapCount stays 1 and the miplevel overloads read and
        /// write the full image, unlike Unity, which keeps smaller levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size can't be negative");
            Alloc(width, height, textureFormat);
        }
        void Alloc(int w, int h, TextureFormat f)
        {
            m_Width = w; m_Height = h; format = f;
            m_Pixels = new Color32[w * h];
        }

        void CheckReadable()
        {
            if (!m_Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }
        internal override Color32[] ReadBuffer() => m_Pixels;
        internal override void WriteBuffer(Color32[] px) => Array.Copy(px, m_Pixels, Math.Min(px.Length, m_Pixels.Length));

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, false);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Alloc(width, height, format); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            x = Wrap(x, m_Width); y = Wrap(y, m_Height);
            return m_Pixels[y * m_Width + x];
        }
        int Wrap(int v, int n)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(v, 0, n - 1);
            if (wrapMode == TextureWrapMode.Mirror) { int p = ((v % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
            if (wrapMode == TextureWrapMode.MirrorOnce) return Math.Clamp(Math.Abs(v), 0, n - 1);
            return ((v % n) + n) % n;
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }
        public Color[] GetPixels() => GetPixels(0, 0, m_Width, m_Height);
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_Pixels[(y + j) * m_Width + x + i];
            return r;
        }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])m_Pixels.Clone(); }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) Array.Copy(colors, j * blockWidth, m_Pixels, (y + j) * m_Width + x, blockWidth);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only makeNoLongerReadable has an effect: pixel writes are already live here, and no
        /// mipmaps are built.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_Readable = false; }

        static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 or TextureFormat.R16 or TextureFormat.RG16 => 2,
            _ => 4,
        };
        /// <summary>
        /// Compressed, half and float formats come out as 8-bit channels here, rather than Unity's
        /// block-compressed or floating-point data.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            int bpp = BytesPerPixel(format);
            var d = new byte[m_Pixels.Length * bpp];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                Color32 c = m_Pixels[i]; int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.Alpha8: d[o] = c.a; break;
                    case TextureFormat.R8: d[o] = c.r; break;
                    case TextureFormat.RG16: d[o] = c.r; d[o + 1] = c.g; break;
                    case TextureFormat.RGB24: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: d[o] = c.a; d[o + 1] = c.r; d[o + 2] = c.g; d[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: d[o] = c.b; d[o + 1] = c.g; d[o + 2] = c.r; d[o + 3] = c.a; break;
                    default: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; if (bpp > 3) d[o + 3] = c.a; break;
                }
            }
            return d;
        }
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel(format);
            if (data == null || data.Length < m_Pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                int o = i * bpp;
                m_Pixels[i] = format switch
                {
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    TextureFormat.R8 => new Color32(data[o], 0, 0, 255),
                    TextureFormat.RG16 => new Color32(data[o], data[o + 1], 0, 255),
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], bpp > 3 ? data[o + 3] : (byte)255),
                };
            }
        }

        // Unity reads from the active RenderTexture (or the screen, which nothing draws into here).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            Color32[] src = rt != null ? rt.ReadBuffer() : null;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j, sx = x0 + i, sy = y0 + j;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = src != null && sx >= 0 && sy >= 0 && sx < sw && sy < sh ? src[sy * sw + sx] : new Color32(0, 0, 0, 255);
                }
        }

        // ---- image files ----
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            ReadResult img;
            try { img = ReadResult.FromMemory(data, ReadComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            Alloc(img.Width, img.Height, jpg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            for (int y = 0; y < m_Height; y++)
            {
                int srcRow = (m_Height - 1 - y) * m_Width * 4;
                for (int x = 0; x < m_Width; x++)
                {
                    int o = srcRow + x * 4;
                    m_Pixels[y * m_Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            }
            m_Readable = !markNonReadable;
            return true;
        }
        byte[] TopDownRgba()
        {
            CheckReadable();
            var d = new byte[m_Width * m_Height * 4];
            for (int y = 0; y < m_Height; y++)
            {
                int row = (m_Height - 1 - y) * m_Width * 4;
                for (int x = 0; x < m_Width; x++)
                {
                    Color32 c = m_Pixels[y * m_Width + x]; int o = row + x * 4;
                    d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; d[o + 3] = c.a;
                }
            }
            return d;
        }
        public byte[] EncodeToPNG()
        {
            if (m_Width == 0 || m_Height == 0) return null;
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDownRgba(), m_Width, m_Height, WriteComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public byte[] EncodeToJPG() => EncodeToJPG(75);
        public byte[] EncodeToJPG(int quality)
        {
            if (m_Width == 0 || m_Height == 0) return null;
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownRgba(), m_Width, m_Height, WriteComponents.RedGreenBlueAlpha, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
        public static byte[] EncodeToPNG(Texture2D tex) => tex.EncodeToPNG();
        public static byte[] EncodeToJPG(Texture2D tex) => tex.EncodeToJPG();
        public static byte[] EncodeToJPG(Texture2D tex, int quality) => tex.EncodeToJPG(quality);
    }

    public partial class RenderTexture : Texture
    {
        Color32[] m_Buffer;
        bool m_Created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; } = RenderTextureFormat.Default;
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public override int width { get => m_Width; set { m_Width = value; m_Buffer = null; } }
        public override int height { get => m_Height; set { m_Height = value; m_Buffer = null; } }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { m_Width = width; m_Height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }

        /// <summary>
        /// Create only sets a flag; the buffer is made on first read and starts as transparent
        /// black, and no camera or shader ever draws into it.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public bool IsCreated() => m_Created;
        public void Release() { m_Created = false; m_Buffer = null; }
        public void DiscardContents() { }

        internal override Color32[] ReadBuffer() => m_Buffer ?? (m_Buffer = new Color32[Math.Max(0, m_Width * m_Height)]);
        internal override void WriteBuffer(Color32[] px) { m_Created = true; Array.Copy(px, ReadBuffer(), Math.Min(px.Length, ReadBuffer().Length)); }
        internal void Fill(Color32 c) { Color32[] b = ReadBuffer(); for (int i = 0; i < b.Length; i++) b[i] = c; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        /// <summary>
        /// Each call makes a new texture: unlike Unity, there is no pool, and ReleaseTemporary only
        /// empties it and clears active rather than handing it back for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); if (active == temp) active = null; } }
    }

    public static class Graphics
    {
        // Copies pixels (scaled to fit) when both sides hold a pixel buffer; there is no shader to run.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture target = dest;
            Color32[] src = source != null ? source.ReadBuffer() : null;
            if (src == null || (source is Texture2D t2 && !t2.isReadable)) return;
            // A null dest does nothing here, whereas Unity draws to the screen; and unlike Unity,
            // Blit leaves RenderTexture.active as it was.
            if (target == null) return;
            target.WriteBuffer(Texture.Resample(src, source.width, source.height, target.width, target.height));
        }
        /// <summary>
        /// The material and its shader are ignored, so the result is the same as without one.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public Texture2D associatedAlphaSplitTexture => null;
        Sprite() { s_Loose.Add(this); }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default(Vector4), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default(Vector4), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, default(Vector4), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default(Vector4), false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        /// <summary>
        /// extrude, meshType and generateFallbackPhysicsShape are ignored, as no sprite mesh or
        /// physics shape is made here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
            };
        }
    }
}
