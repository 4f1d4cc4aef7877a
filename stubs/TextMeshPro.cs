// Stand-in for TextMeshPro (TMPro) and the bits of Unity's UI, TextCore and Rendering it sits on:
// texts keep what is set on them, font assets carry a distance field material. No glyphs are drawn.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Less = 2, LessEqual = 4, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH = 4117, SDFAA = 4169 }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextAlignmentOptions { Center = 514 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }
    }

    public class TMP_Text : Graphic
    {
        private TMP_FontAsset m_font;

        // Not inlined, so a caller (a test, or a mod's patch) can watch fonts being set.
        public TMP_FontAsset font
        {
            get => m_font;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_font = value;
        }

        public Material fontSharedMaterial { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : Object
    {
        internal TMP_FontAsset(string name)
        {
            this.name = name;
            material = new Material(ShaderUtilities.DistanceField) { name = name + " Material" };
        }

        public Material material { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        /// <summary>An asset for a font file; null when the file cannot be read.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            if (font == null || !File.Exists(font.m_path) || new FileInfo(font.m_path).Length == 0) return null;
            return new TMP_FontAsset(font.name);
        }
    }

    public static class TMP_Settings
    {
        /// <summary>
        /// Null in this stub until set from inside it; in TextMeshPro it comes from the project's
        /// TMP Settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; internal set; }
    }

    public static class ShaderUtilities
    {
        internal static readonly Shader DistanceField = Shader.Declare("TextMeshPro/Distance Field",
            ("_FaceColor", Color.white), ("_FaceDilate", 0f), ("_OutlineColor", Color.black), ("_OutlineWidth", 0f),
            ("_UnderlayColor", new Color(0f, 0f, 0f, 0.5f)), ("_UnderlayOffsetX", 0f), ("_UnderlayOffsetY", 0f),
            ("_UnderlayDilate", 0f), ("_UnderlaySoftness", 0f), ("_ScaleRatioA", 1f), ("_ScaleRatioC", 1f));

        public static int ID_FaceDilate;
        public static int ID_OutlineColor;
        public static int ID_OutlineWidth;
        public static int ID_UnderlayColor;
        public static int ID_UnderlayOffsetX;
        public static int ID_UnderlayOffsetY;
        public static int ID_UnderlayDilate;
        public static int ID_UnderlaySoftness;

        public static void GetShaderPropertyIDs()
        {
            ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
            ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
            ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
            ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        }

        /// <summary>Shrinks the face and the underlay so that a wider outline or glow still fits the padding.</summary>
        public static void UpdateShaderRatios(Material material)
        {
            // TextMeshPro also brings the font's gradient scale, the normal and bold weights and
            // the outline softness into these ratios; this stub uses only dilate, outline width
            // and the underlay's offset, dilate and softness.
            float edge = Mathf.Max(0f, material.GetFloat(ID_FaceDilate)) + material.GetFloat(ID_OutlineWidth);
            float underlay = Mathf.Max(Mathf.Abs(material.GetFloat(ID_UnderlayOffsetX)), Mathf.Abs(material.GetFloat(ID_UnderlayOffsetY)))
                + material.GetFloat(ID_UnderlayDilate) + material.GetFloat(ID_UnderlaySoftness);
            material.SetFloat(Shader.PropertyToID("_ScaleRatioA"), 1f / (1f + edge));
            material.SetFloat(Shader.PropertyToID("_ScaleRatioC"), 1f / (1f + underlay));
        }
    }
}
