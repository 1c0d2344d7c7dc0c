// Stand-in for Unity's immediate-mode GUI (IMGUI): what one OnGUI pass draws is kept as the screen, and a click
// that the host places is returned by the enabled button under it. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// The names and size are ignored and an empty Font comes back, unlike Unity, which builds
        /// a font from the named system fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new();
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public sealed class RectOffset
    {
        /// <summary>
        /// None of the four values is kept, whereas Unity's RectOffset stores them.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public RectOffset padding;
        public GUIStyleState normal = new();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText; padding = other.padding;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new(), button = new(), box = new();
    }

    public sealed class GUIContent
    {
        public static GUIContent none { get; } = new();
        public string text = "";
    }

    public static class GUI
    {
        public sealed class Element
        {
            public string kind, text;
            public Rect rect;
            public bool enabled;
        }

        public static readonly List<Element> Screen = new();
        public static Vector2? click;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new();

        private static void Draw(string kind, Rect rect, string text) => Screen.Add(new Element { kind = kind, rect = rect, text = text, enabled = enabled });

        public static void DrawTexture(Rect position, Texture image) => Draw("texture", position, $"alpha {color.a:0.##}");
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw("box", position, content.text);
        public static void Box(Rect position, string text, GUIStyle style) => Draw("box", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw("label", position, text);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Draw("button", position, text);
            if (!enabled || click is not Vector2 point || !position.Contains(point)) return false;
            click = null;
            return true;
        }
    }
}
