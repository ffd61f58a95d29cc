// A stand-in for the host, not the host: the engine's shaders, materials, property blocks, textures and sprites. Only the members the plug-in calls.
// Materials keep their values in dictionaries keyed by the stable property ids; textures keep their pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
        // The properties of the engine's and the text package's built-in shaders, with their defaults.
        static readonly Dictionary<string, (int queue, (string name, object value)[] props)> s_BuiltIn = new Dictionary<string, (int, (string, object)[])>
        {
            ["Standard"] = (2000, new (string, object)[] { ("_Color", Color.white), ("_MainTex", null), ("_MainTex_ST", new Vector4(1, 1, 0, 0)), ("_Cutoff", 0.5f), ("_Glossiness", 0.5f), ("_GlossMapScale", 1f), ("_Metallic", 0f), ("_MetallicGlossMap", null), ("_SpecularHighlights", 1f), ("_GlossyReflections", 1f), ("_BumpScale", 1f), ("_BumpMap", null), ("_OcclusionStrength", 1f), ("_OcclusionMap", null), ("_EmissionColor", Color.black), ("_EmissionMap", null), ("_DetailMask", null), ("_DetailAlbedoMap", null), ("_DetailNormalMap", null), ("_Mode", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f), ("_ZWrite", 1f) }),
            ["Sprites/Default"] = (3000, new (string, object)[] { ("_MainTex", null), ("_MainTex_ST", new Vector4(1, 1, 0, 0)), ("_Color", Color.white), ("_RendererColor", Color.white), ("_Flip", new Vector4(1, 1, 0, 0)), ("_AlphaTex", null), ("_EnableExternalAlpha", 0f) }),
            ["UI/Default"] = (3000, new (string, object)[] { ("_MainTex", null), ("_MainTex_ST", new Vector4(1, 1, 0, 0)), ("_Color", Color.white), ("_StencilComp", 8f), ("_Stencil", 0f), ("_StencilOp", 0f), ("_StencilWriteMask", 255f), ("_StencilReadMask", 255f), ("_ColorMask", 15f) }),
            ["TextMeshPro/Distance Field"] = (3000, new (string, object)[] { ("_FaceColor", Color.white), ("_FaceTex", null), ("_FaceDilate", 0f), ("_OutlineColor", Color.black), ("_OutlineWidth", 0f), ("_OutlineSoftness", 0f), ("_UnderlayColor", new Color(0, 0, 0, 0.5f)), ("_GlowColor", new Color(0, 1, 0, 0.5f)), ("_MainTex", null), ("_MainTex_ST", new Vector4(1, 1, 0, 0)), ("_GradientScale", 5f), ("_TextureWidth", 512f), ("_TextureHeight", 512f), ("_WeightNormal", 0f), ("_WeightBold", 0.5f), ("_ScaleRatioA", 1f), ("_ScaleRatioB", 1f), ("_ScaleRatioC", 1f) }),
        };
        internal readonly Dictionary<int, object> m_Defaults = new Dictionary<int, object>();
        internal readonly List<string> m_PropertyNames = new List<string>();

        Shader(string name)
        {
            this.name = name;
            if (s_BuiltIn.TryGetValue(name, out var def)) { renderQueue = def.queue; foreach (var (p, v) in def.props) { m_PropertyNames.Add(p); m_Defaults[PropertyToID(p)] = v is Color c ? (Vector4)c : v; } }
            else renderQueue = 2000;
        }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader(name);
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (name == null) return 0;
            lock (s_Ids) { if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1; return id; }
        }
        public int renderQueue { get; private set; }
        internal bool Declares(int id) => m_Defaults.ContainsKey(id);
    }

    // The values a material or a property block holds; colours are kept as Vector4, as the engine keeps them.
    internal sealed class PropertySheet
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal void Put(int id, object value) => m_Values[id] = value;
        internal bool Has(int id) => m_Values.ContainsKey(id);
        internal T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }

    public class Material : Object
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();
        internal HashSet<string> m_Keywords = new HashSet<string>(StringComparer.Ordinal);
        internal Dictionary<string, string> m_Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        int m_RenderQueue = -1;
        Shader m_Shader;

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader; name = source.name; CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue; m_Tags = new Dictionary<string, string>(source.m_Tags, StringComparer.Ordinal);
            enableInstancing = source.enableInstancing; globalIlluminationFlags = source.globalIlluminationFlags; doubleSidedGI = source.doubleSidedGI;
        }
        public Material(string contents) : this(Shader.Find("Standard")) { }
        internal static Material DefaultSprite => s_Sprite ? s_Sprite : s_Sprite = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        internal static Material DefaultLit => s_Lit ? s_Lit : s_Lit = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        internal static Material DefaultUI => s_UI ? s_UI : s_UI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        static Material s_Sprite, s_Lit, s_UI;

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // A property exists when the shader declares it or a value was set on this material.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => (m_Shader && m_Shader.Declares(nameID)) || m_Sheet.Has(nameID);
        T Value<T>(int id, T fallback) => m_Sheet.Has(id) ? m_Sheet.Get(id, fallback) : m_Shader && m_Shader.m_Defaults.TryGetValue(id, out var d) && d is T t ? t : fallback;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Sheet.Put(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Sheet.Put(nameID, (Vector4)value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Value(nameID, Vector4.zero);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.Put(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Put(nameID, new TextureSlot(value));
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) { var slot = Value<TextureSlot>(nameID, null); var t = slot?.texture; return t ? t : null; }
        public void SetTextureOffset(string name, Vector2 value) { var st = GetST(name); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public void SetTextureScale(string name, Vector2 value) { var st = GetST(name); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        Vector4 GetST(string name) { var id = Shader.PropertyToID(name + "_ST"); return HasProperty(id) ? Value(id, new Vector4(1, 1, 0, 0)) : new Vector4(1, 1, 0, 0); }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag); else m_Tags[tag] = val; }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Sheet.m_Values = new Dictionary<int, object>(mat.m_Sheet.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords, StringComparer.Ordinal);
        }

        // A texture reference held by a material; kept in a box so a null texture still counts as a set value.
        internal sealed class TextureSlot { public readonly Texture texture; public TextureSlot(Texture t) { texture = t; } }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertySheet m_Sheet = new PropertySheet();
        public bool isEmpty => m_Sheet.m_Values.Count == 0;
        public void Clear() => m_Sheet.m_Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_Sheet.m_Values) m_Sheet.m_Values[p.Key] = p.Value; }
        public void SetColor(string name, Color value) => m_Sheet.Put(Shader.PropertyToID(name), (Vector4)value);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public uint updateCount { get; internal set; }
    }

    // Pixels are kept per mip level, row by row from the bottom, as the engine addresses them.
    public sealed class Texture2D : Texture
    {
        Color[][] m_Mips;
        int m_Width, m_Height;
        bool m_Readable = true, m_HasMips;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D: invalid size {width}x{height}");
            format = textureFormat; m_HasMips = mipChain; this.linear = linear; name = "";
            Allocate(width, height, new Color(0.8f, 0.8f, 0.8f, 1f));
        }
        void Allocate(int w, int h, Color fill)
        {
            m_Width = w; m_Height = h;
            int count = m_HasMips ? (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) + 1 : 1;
            m_Mips = new Color[count][];
            for (int m = 0; m < count; m++) { var (mw, mh) = MipSize(m); m_Mips[m] = Enumerable.Repeat(fill, mw * mh).ToArray(); }
        }
        (int, int) MipSize(int mip) => (Math.Max(1, m_Width >> mip), Math.Max(1, m_Height >> mip));
        public TextureFormat format { get; private set; }
        public bool linear { get; }
        public override int width { get => m_Width; set => throw new InvalidOperationException("Texture2D.width cannot be set; use Reinitialize."); }
        public override int height { get => m_Height; set => throw new InvalidOperationException("Texture2D.height cannot be set; use Reinitialize."); }
        public override int mipmapCount => m_Mips.Length;
        public override bool isReadable => m_Readable;

        static Texture2D s_White, s_Black;
        static Texture2D Solid(ref Texture2D cache, string n, Color c)
        {
            if (cache) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            cache.SetPixels(Enumerable.Repeat(c, 16).ToArray()); cache.Apply();
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Solid(ref s_Black, "UnityBlack", new Color(0, 0, 0, 0));

        void Readable() { if (!m_Readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
        bool EightBit => format is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.RGB24 or TextureFormat.BGRA32 or TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.RG16;
        Color Store(Color c)
        {
            if (EightBit) c = (Color)(Color32)c;
            if (format == TextureFormat.RGB24) c.a = 1f;
            return c;
        }
        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);
        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            Readable(); var (w, h) = MipSize(mipLevel);
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            m_Mips[mipLevel][y * w + x] = Store(color);
        }
        public Color[] GetPixels(int miplevel) { Readable(); return (Color[])m_Mips[miplevel].Clone(); }
        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => GetPixels(miplevel).Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            Readable(); var (w, h) = MipSize(miplevel);
            if (colors == null || colors.Length != w * h) throw new ArgumentException($"Texture2D.SetPixels: {colors?.Length ?? 0} colours given for a {w}x{h} level");
            m_Mips[miplevel] = colors.Select(Store).ToArray();
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            Readable(); var (w, _) = MipSize(miplevel);
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_Mips[miplevel][(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels(colors?.Select(c => (Color)c).ToArray(), miplevel);
        // Apply uploads nothing; it rebuilds the mip levels from level 0 (2x2 box filter) when asked, and can drop the CPU copy.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Readable();
            if (updateMipmaps)
                for (int m = 1; m < m_Mips.Length; m++)
                {
                    var (pw, ph) = MipSize(m - 1); var (w, h) = MipSize(m); var src = m_Mips[m - 1]; var dst = new Color[w * h];
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Min(pw - 1, x * 2), x1 = Math.Min(pw - 1, x * 2 + 1), y0 = Math.Min(ph - 1, y * 2), y1 = Math.Min(ph - 1, y * 2 + 1);
                        dst[y * w + x] = Store((src[y0 * pw + x0] + src[y0 * pw + x1] + src[y1 * pw + x0] + src[y1 * pw + x1]) / 4f);
                    }
                    m_Mips[m] = dst;
                }
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, m_HasMips);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Readable(); this.format = format; m_HasMips = hasMipMap; Allocate(width, height, new Color(0, 0, 0, 0)); return true;
        }
        internal void Fill(int w, int h, Color[] pixels) { Allocate(w, h, Color.clear); m_Mips[0] = pixels.Select(Store).ToArray(); Apply(true, false); }
        internal void MarkUnreadable() => m_Readable = false;
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        // The rectangle must lie inside the texture; pivot is given as a fraction of the rectangle.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) { Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture."); return null; }
            return new Sprite { texture = texture, rect = rect, m_Pivot = pivot, pixelsPerUnit = pixelsPerUnit <= 0 ? 100f : pixelsPerUnit, border = border, meshType = meshType };
        }
        Vector2 m_Pivot;
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        public Bounds bounds { get { var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f); return new Bounds(new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f), size); } }
    }

    // Image decoding: PNG (8- and 16-bit, grey, grey+alpha, RGB, RGBA and palette, not interlaced) is read for real.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || !Png.TryDecode(data, out int w, out int h, out Color[] pixels)) return false;
            tex.Fill(w, h, pixels);
            if (markNonReadable) tex.MarkUnreadable();
            return true;
        }

        static class Png
        {
            static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            internal static bool TryDecode(byte[] d, out int width, out int height, out Color[] pixels)
            {
                width = height = 0; pixels = null;
                try
                {
                    if (d.Length < 8 || !d.Take(8).SequenceEqual(Signature)) return false;
                    int bitDepth = 0, colorType = 0, interlace = 0; byte[] palette = null, trns = null;
                    var idat = new MemoryStream();
                    for (int at = 8; at + 8 <= d.Length;)
                    {
                        int length = BE(d, at); string type = System.Text.Encoding.ASCII.GetString(d, at + 4, 4); int body = at + 8;
                        if (length < 0 || body + length > d.Length) return false;
                        if (type == "IHDR") { width = BE(d, body); height = BE(d, body + 4); bitDepth = d[body + 8]; colorType = d[body + 9]; interlace = d[body + 12]; }
                        else if (type == "PLTE") palette = d.Skip(body).Take(length).ToArray();
                        else if (type == "tRNS") trns = d.Skip(body).Take(length).ToArray();
                        else if (type == "IDAT") idat.Write(d, body, length);
                        else if (type == "IEND") break;
                        at = body + length + 4;
                    }
                    if (width <= 0 || height <= 0 || interlace != 0) return false;
                    int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                    if (channels == 0 || !(bitDepth is 1 or 2 or 4 or 8 or 16) || (colorType == 3 && palette == null)) return false;
                    int bitsPerPixel = channels * bitDepth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (width * bitsPerPixel + 7) / 8;
                    idat.Position = 0;
                    var raw = new MemoryStream();
                    using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                    var data = raw.ToArray();
                    if (data.Length < height * (stride + 1)) return false;
                    var prev = new byte[stride]; var cur = new byte[stride];
                    pixels = new Color[width * height];
                    for (int y = 0; y < height; y++)
                    {
                        int filter = data[y * (stride + 1)];
                        Array.Copy(data, y * (stride + 1) + 1, cur, 0, stride);
                        for (int i = 0; i < stride; i++)
                        {
                            int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                            cur[i] = (byte)(cur[i] + filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => throw new InvalidDataException("PNG filter") });
                        }
                        for (int x = 0; x < width; x++) pixels[(height - 1 - y) * width + x] = Pixel(cur, x, colorType, bitDepth, channels, palette, trns);
                        (prev, cur) = (cur, prev);
                    }
                    return true;
                }
                catch (Exception e) when (e is InvalidDataException || e is IOException || e is IndexOutOfRangeException || e is ArgumentException) { return false; }
            }
            static int BE(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
            static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
            // One sample as 0..1 (16-bit samples read as such; sub-byte samples scaled to their range).
            static float Sample(byte[] row, int index, int bitDepth, out int raw)
            {
                if (bitDepth == 16) { raw = (row[index * 2] << 8) | row[index * 2 + 1]; return raw / 65535f; }
                if (bitDepth == 8) { raw = row[index]; return raw / 255f; }
                int bit = index * bitDepth; raw = (row[bit / 8] >> (8 - bitDepth - bit % 8)) & ((1 << bitDepth) - 1);
                return raw / (float)((1 << bitDepth) - 1);
            }
            static Color Pixel(byte[] row, int x, int colorType, int bitDepth, int channels, byte[] palette, byte[] trns)
            {
                int i = x * channels;
                switch (colorType)
                {
                    case 0: { float g = Sample(row, i, bitDepth, out int r); bool clear = trns != null && trns.Length >= 2 && r == ((trns[0] << 8) | trns[1]); return new Color(g, g, g, clear ? 0f : 1f); }
                    case 2: { float r = Sample(row, i, bitDepth, out int rr), g = Sample(row, i + 1, bitDepth, out int gr), b = Sample(row, i + 2, bitDepth, out int br); bool clear = trns != null && trns.Length >= 6 && rr == ((trns[0] << 8) | trns[1]) && gr == ((trns[2] << 8) | trns[3]) && br == ((trns[4] << 8) | trns[5]); return new Color(r, g, b, clear ? 0f : 1f); }
                    case 3: { Sample(row, i, bitDepth, out int k); if (k * 3 + 2 >= palette.Length) throw new InvalidDataException("PNG palette index"); return new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); }
                    case 4: { float g = Sample(row, i, bitDepth, out _); return new Color(g, g, g, Sample(row, i + 1, bitDepth, out _)); }
                    default: return new Color(Sample(row, i, bitDepth, out _), Sample(row, i + 1, bitDepth, out _), Sample(row, i + 2, bitDepth, out _), Sample(row, i + 3, bitDepth, out _));
                }
            }
        }
    }
}
