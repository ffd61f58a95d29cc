// A stand-in for the host, not the host: the engine's shaders, materials, property blocks, textures and sprites. Only the members the plug-in calls.
// Materials keep their values in dictionaries keyed by the property names; textures keep their pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0 }

    // A shader is its name; the stand-in's shaders take any property.
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
        Shader(string name) { this.name = name; }
        public static Shader Find(string name)
        {
            // Any name gives a shader here, made on first request and cached by name, unlike
            // Unity, where Shader.Find returns null when no shader of that name is found.
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.Ordinal);
        Shader m_Shader;

        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source) { m_Shader = source.m_Shader; name = source.name; m_Values = new Dictionary<string, object>(source.m_Values, StringComparer.Ordinal); }
        internal static Material DefaultSprite => s_Sprite ? s_Sprite : s_Sprite = new Material(Shader.Find("Sprites/Default"));
        internal static Material DefaultLit => s_Lit ? s_Lit : s_Lit = new Material(Shader.Find("Standard"));
        internal static Material DefaultUI => s_UI ? s_UI : s_UI = new Material(Shader.Find("UI/Default"));
        static Material s_Sprite, s_Lit, s_UI;

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Always true in this stub, whatever the shader, unlike Unity, which returns false when
        /// the material's shader has no property of that name.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out var v) && v is Texture t && t ? t : null;
        public void SetTextureOffset(string name, Vector2 value) => m_Values[name + "_Offset"] = value;
        public void SetTextureScale(string name, Vector2 value) => m_Values[name + "_Scale"] = value;

        // Keywords and tags only choose shader variants, and nothing is drawn: they are not kept.
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string val) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        public bool isEmpty => m_Colors.Count == 0;
        public void Clear() => m_Colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_Colors) m_Colors[p.Key] = p.Value; }
        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    // The first level's pixels are kept, row by row from the bottom; the other mip levels are counted, not kept (nothing reads them).
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        readonly bool m_HasMips;
        /// <summary>
        /// The texture format is ignored here; only the pixel array and its size are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_HasMips = mipChain; name = ""; Fill(width, height, new Color[width * height]); }
        public int mipmapCount => m_HasMips ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;

        static Texture2D s_White, s_Black;
        static Texture2D Solid(ref Texture2D cache, Color c)
        {
            if (!cache) { cache = new Texture2D(1, 1, TextureFormat.RGBA32, false); cache.SetPixel(0, 0, c); }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, Color.white);
        public static Texture2D blackTexture => Solid(ref s_Black, new Color(0, 0, 0, 0));

        public void SetPixel(int x, int y, Color color) => m_Pixels[y * width + x] = color;
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        /// <summary>
        /// The array's length is not checked against width times height, and the size is left
        /// unchanged, unlike Unity, where an array too small for the mip level throws.
        /// </summary>
        void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) m_Pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels(colors.Select(c => (Color)c).ToArray(), miplevel);
        // Apply uploads the pixels for drawing, and nothing is drawn here.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal void Fill(int w, int h, Color[] pixels) { width = w; height = h; m_Pixels = pixels; }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        /// <summary>
        /// Both overloads ignore every argument and return an empty sprite, unlike Unity, whose
        /// sprite keeps its texture, rect, pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => new Sprite();
    }

    // Image decoding: PNG of 8-bit RGBA, not interlaced (the kind the plug-in ships), is read for real.
    public static class ImageConversion
    {
        /// <summary>
        /// Fails for any image but an 8-bit RGBA, non-interlaced PNG, unlike Unity, which also
        /// decodes JPG and other PNG kinds; markNonReadable is ignored, so the texture stays
        /// readable.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color[] pixels)) return false;
            tex.Fill(w, h, pixels);
            return true;
        }

        static class Png
        {
            static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            internal static bool TryDecode(byte[] d, out int width, out int height, out Color[] pixels)
            {
                width = height = 0; pixels = null;
                if (d.Length < 8 || !d.Take(8).SequenceEqual(Signature)) return false;
                int bitDepth = 0, colorType = 0, interlace = 0;
                var idat = new MemoryStream();
                for (int at = 8; at + 8 <= d.Length;)
                {
                    int length = BE(d, at); string type = System.Text.Encoding.ASCII.GetString(d, at + 4, 4); int body = at + 8;
                    if (type == "IHDR") { width = BE(d, body); height = BE(d, body + 4); bitDepth = d[body + 8]; colorType = d[body + 9]; interlace = d[body + 12]; }
                    else if (type == "IDAT") idat.Write(d, body, length);
                    else if (type == "IEND") break;
                    at = body + length + 4;
                }
                if (bitDepth != 8 || colorType != 6 || interlace != 0) return false;
                int stride = width * 4;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var data = raw.ToArray();
                var prev = new byte[stride]; var cur = new byte[stride];
                pixels = new Color[width * height];
                for (int y = 0; y < height; y++)
                {
                    int filter = data[y * (stride + 1)];
                    Array.Copy(data, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= 4 ? cur[i - 4] : 0, b = prev[i], c = i >= 4 ? prev[i - 4] : 0;
                        cur[i] = (byte)(cur[i] + filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, _ => Paeth(a, b, c) });
                    }
                    for (int x = 0; x < width; x++) pixels[(height - 1 - y) * width + x] = new Color32(cur[x * 4], cur[x * 4 + 1], cur[x * 4 + 2], cur[x * 4 + 3]);
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            static int BE(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
            static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }
        }
    }
}
