// Stand-in for TextMesh Pro (namespace TMPro). Plain: text components and input fields keep their string and settings. Nothing is
// laid out; a text's measured size is an estimate from its length and font size (half an em per character,
// 1.2 em per line), and its character info is empty.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, UpperCase = 16 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0 }
    [Flags] public enum TMP_VertexDataUpdateFlags { Vertices = 1, Colors32 = 16 }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset s_Default;
        /// <summary>The default font, a plain font asset.</summary>
        public static TMP_FontAsset defaultFontAsset => s_Default ??= CreateDefault();
        private static TMP_FontAsset CreateDefault() { var f = ScriptableObject.CreateInstance<TMP_FontAsset>(); f.name = "LiberationSans SDF"; return f; }
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontMaterial { get; set; } = new Material((Shader)null);
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>The estimated size of a string set in this text's font size.</summary>
        public Vector2 GetPreferredValues(string s)
        {
            string[] lines = (s ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        /// <summary>The estimated extent of the text in its own space, placed by its alignment in its rect.</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues();
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                int a = (int)alignment;
                float x = (a & 1) != 0 ? r.xMin + size.x / 2f : (a & 4) != 0 ? r.xMax - size.x / 2f : r.center.x;
                float y = (a & 256) != 0 ? r.yMax - size.y / 2f : (a & 1024) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
        public void ForceMeshUpdate() { }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    /// <summary>A field the player types into: it keeps what was typed.</summary>
    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
    }
}
