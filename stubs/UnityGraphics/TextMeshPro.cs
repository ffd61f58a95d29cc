// A stand-in for the host, not the host: the TextMesh Pro text components and their text info. Only the members the plug-in calls.
// The text is stored; ForceMeshUpdate lays it out plainly (every glyph a quad of fixed proportions, lines split on newlines and,
// with word wrapping, at the rect width) so the text info (its mesh data included) and the preferred size follow the text's length.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, MidlineLeft = 4097 }

    public struct VertexGradient
    {
        /// <summary>
        /// The four corner colours are dropped, unlike TextMesh Pro, which stores them; the layout
        /// below never tints vertices.
        /// </summary>
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { }
    }

    public class TMP_Asset : ScriptableObject { public Material material; }
    public class TMP_FontAsset : TMP_Asset
    {
        // A font asset with its distance-field material, as the package creates them.
        public static TMP_FontAsset StandInCreate(string name)
        {
            var f = CreateInstance<TMP_FontAsset>(); f.name = name;
            f.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return f;
        }
    }
    public static class TMP_Settings
    {
        static TMP_FontAsset s_Default;
        public static TMP_FontAsset defaultFontAsset => s_Default ? s_Default : s_Default = TMP_FontAsset.StandInCreate("LiberationSans SDF");
    }

    public struct Extents { public Vector2 min, max; public Extents(Vector2 min, Vector2 max) { this.min = min; this.max = max; } }
    public struct TMP_CharacterInfo
    {
        public int lineNumber, vertexIndex, materialReferenceIndex;
        public bool isVisible;
    }
    public struct TMP_LineInfo
    {
        public float ascender, descender;
        public Extents lineExtents;
    }
    public struct TMP_MeshInfo
    {
        public Vector3[] vertices, normals; public Vector4[] tangents; public Vector2[] uvs0, uvs2;
    }
    [Serializable] public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        TMP_FontAsset m_Font; Material m_FontMaterial;
        TMP_TextInfo m_Info;
        Mesh m_Mesh;
        public event Action<TMP_TextInfo> OnPreRenderText;

        public string text { get => m_Text; set { if (m_Text == (value ?? "")) return; m_Text = value ?? ""; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get => m_Font; set { if (m_Font == value) return; m_Font = value; m_FontMaterial = value ? value.material : null; havePropertiesChanged = true; } }
        public virtual Material fontSharedMaterial { get => m_FontMaterial; set { m_FontMaterial = value; havePropertiesChanged = true; } }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public override Color color { get => base.color; set { base.color = value; havePropertiesChanged = true; } }
        public float fontSize { get => m_Size; set { m_Size = value; havePropertiesChanged = true; } }
        float m_Size = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        /// <summary>
        /// The auto-sizing flag and limits are only stored, so the layout always uses fontSize,
        /// whereas TextMesh Pro fits the size between fontSizeMin and fontSizeMax when
        /// enableAutoSizing is on.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get => m_Alignment; set { m_Alignment = value; havePropertiesChanged = true; } }
        TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// Starts off here, where TextMesh Pro starts with rich text on. Either way, the layout
        /// below treats tags as ordinary characters, while the package parses them out.
        /// </summary>
        public bool richText { get; set; }
        public bool enableWordWrapping { get => m_Wrap; set { m_Wrap = value; havePropertiesChanged = true; } }
        bool m_Wrap = true;
        public VertexGradient colorGradient { get; set; }
        public bool enableVertexGradient { get; set; }
        public bool havePropertiesChanged { get; set; } = true;
        public TMP_TextInfo textInfo => m_Info ??= new TMP_TextInfo();
        public Mesh mesh => m_Mesh;
        public float preferredHeight => GetPreferredValues().y;

        // Glyph proportions: each character advances 0.55 of the size and a line is 1.2 sizes high (ascender 0.8, descender -0.25).
        protected virtual float UnitsPerPoint => 1f;
        float Size => m_Size * UnitsPerPoint;
        float Advance => Size * 0.55f;
        float LineHeight => Size * 1.2f;

        // Splits the text into lines: at newlines, and at spaces where a line would pass the width (word wrapping on).
        List<(int start, int length)> Lines(string value, float width)
        {
            var lines = new List<(int, int)>(); int start = 0;
            for (int i = 0; i <= value.Length; i++)
            {
                if (i < value.Length && value[i] != '\n') continue;
                int s = start, end = i;
                while (m_Wrap && width > 0f && (end - s) * Advance > width)
                {
                    int fit = Math.Max(1, (int)(width / Advance)), cut = -1;
                    for (int j = Math.Min(s + fit, end - 1); j > s; j--) if (value[j] == ' ') { cut = j; break; }
                    if (cut > s) { lines.Add((s, cut - s)); s = cut + 1; }
                    else { lines.Add((s, fit)); s += fit; }
                }
                lines.Add((s, end - s)); start = i + 1;
            }
            return lines;
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(m_Text, rectTransform && m_Wrap ? rectTransform.rect.width : 0f, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            text ??= ""; if (text.Length == 0) return Vector2.zero;
            var lines = Lines(text, float.IsInfinity(width) ? 0f : width);
            return new Vector2(lines.Max(l => l.length) * Advance, lines.Count * LineHeight);
        }

        // Lays the text out into the text info and the generated mesh, then raises OnPreRenderText, as the package does.
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            var value = m_Text; var rt = rectTransform; var box = rt ? rt.rect : new Rect(0, 0, 0, 0);
            var lines = Lines(value, box.width);
            var info = textInfo;
            info.characterInfo = new TMP_CharacterInfo[value.Length]; info.lineInfo = new TMP_LineInfo[lines.Count];
            var verts = new List<Vector3>(); var uvs = new List<Vector2>();
            int h = (int)m_Alignment & 0xFF, v = (int)m_Alignment & 0xFF00;
            float total = lines.Count * LineHeight;
            float top = v == 256 ? box.yMax : v == 1024 ? box.yMin + total : box.center.y + total / 2f;
            for (int l = 0; l < lines.Count; l++)
            {
                var (start, length) = lines[l]; float width = length * Advance;
                float left = (h & 2) != 0 ? box.center.x - width / 2f : (h & 4) != 0 ? box.xMax - width : box.xMin;
                float baseLine = top - l * LineHeight - Size * 0.8f, asc = baseLine + Size * 0.8f, desc = baseLine - Size * 0.25f;
                for (int k = 0; k < length; k++)
                {
                    int i = start + k; bool shown = !char.IsWhiteSpace(value[i]);
                    float x0 = left + k * Advance, x1 = x0 + Advance;
                    info.characterInfo[i] = new TMP_CharacterInfo { lineNumber = l, isVisible = shown, vertexIndex = verts.Count };
                    if (!shown) continue;
                    verts.Add(new Vector3(x0, desc)); verts.Add(new Vector3(x0, asc)); verts.Add(new Vector3(x1, asc)); verts.Add(new Vector3(x1, desc));
                    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(1, 0));
                }
                info.lineInfo[l] = new TMP_LineInfo { ascender = asc, descender = desc, lineExtents = new Extents(new Vector2(left, desc), new Vector2(left + width, asc)) };
            }
            // Newlines between lines keep their own (invisible) entries.
            for (int i = 0; i < value.Length; i++) if (value[i] == '\n') info.characterInfo[i] = new TMP_CharacterInfo { lineNumber = Math.Max(0, lines.FindLastIndex(x => x.start <= i)), vertexIndex = verts.Count };
            info.characterCount = value.Length;
            if (!m_Mesh) m_Mesh = new Mesh { name = "TextMeshPro Mesh" };
            info.meshInfo = new[] { new TMP_MeshInfo { vertices = verts.ToArray(), normals = Enumerable.Repeat(Vector3.back, verts.Count).ToArray(), tangents = Enumerable.Repeat(new Vector4(-1, 0, 0, 1), verts.Count).ToArray(), uvs0 = uvs.ToArray(), uvs2 = Enumerable.Repeat(new Vector2(0, 1), verts.Count).ToArray() } };
            havePropertiesChanged = false;
            OnPreRenderText?.Invoke(info);
            // The mesh handed on holds no vertices here, because the laid-out geometry lives only
            // in textInfo.meshInfo; TextMesh Pro uploads that geometry into the mesh before
            // handing it over.
            UpdateGeometry(m_Mesh, 0);
        }
        // Hands a mesh to whatever shows this text (the canvas renderer, or the mesh filter for world text).
        public virtual void UpdateGeometry(Mesh mesh, int index) { }
        /// <summary>
        /// Empty here; TextMesh Pro recomputes the padding its material needs.
        /// </summary>
        public virtual void UpdateMeshPadding() { }

        protected virtual void Awake() { if (!m_Font) font = TMP_Settings.defaultFontAsset; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public override void UpdateGeometry(Mesh mesh, int index) { var cr = canvasRenderer; if (cr) cr.SetMesh(mesh); }
    }

    [RequireComponent(typeof(MeshRenderer)), RequireComponent(typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        protected override float UnitsPerPoint => 0.1f;
        public Renderer renderer => GetComponent<MeshRenderer>();
        public MeshFilter meshFilter => GetComponent<MeshFilter>();
        public override Material fontSharedMaterial { get => base.fontSharedMaterial; set { base.fontSharedMaterial = value; if (renderer) renderer.sharedMaterial = value; } }
        public override void UpdateGeometry(Mesh mesh, int index) { var f = meshFilter; if (f) f.sharedMesh = mesh; }
        // World text starts with the package's 20 x 5 text container.
        protected override void Awake() { if (rectTransform && rectTransform.sizeDelta == new Vector2(100f, 100f)) rectTransform.sizeDelta = new Vector2(20f, 5f); base.Awake(); if (renderer) renderer.sharedMaterial = fontSharedMaterial; }
    }

    public class TMP_InputField : Selectable
    {
    }
}
