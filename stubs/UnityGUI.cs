// Stand-in for Unity's immediate-mode GUI (not the real engine): GUI, GUILayout, GUILayoutUtility, GUIStyle, GUISkin.
// Nothing is rendered; what is drawn is RECORDED as text lines in GUI.Drawn (cleared by StandIn.Step), and
// GUILayout.Button returns true only for a click taken from GUI's click list, which nothing fills here. Also the text enums FontStyle,
// TextAnchor, HorizontalWrapMode, VerticalWrapMode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8,
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0, Overflow = 1,
    }

    public enum VerticalWrapMode
    {
        Truncate = 0, Overflow = 1,
    }

    public static class GUI
    {
        private static readonly List<string> Clicks = new List<string>();

        /// <summary>
        /// Stand-in only: what OnGUI drew since the last StandIn.Step, in order. Labels as their text, buttons as
        /// "[text]" ("[text] (disabled)" while GUI.enabled is false).
        /// </summary>
        public static readonly List<string> Drawn = new List<string>();

        public static bool enabled { get; set; } = true;

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        internal static void Record(string line) => Drawn.Add(line ?? "");

        internal static bool TakeClick(string text)
        {
            var i = Clicks.FindIndex(c => string.Equals(c, (text ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0 || !enabled) return false;
            Clicks.RemoveAt(i);
            return true;
        }

        internal static void NextFrame()
        {
            Drawn.Clear();
            Clicks.Clear();
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        /// <summary>Records "[text]"; true only for a click in GUI's click list (and GUI.enabled).</summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(GUI.enabled ? $"[{text}]" : $"[{text}] (disabled)");
            return GUI.TakeClick(text);
        }

        public static void Space(float pixels) { }

        public static void FlexibleSpace() { }

        public static void BeginArea(Rect screenRect) { }

        public static void EndArea() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }

        public static void BeginVertical(params GUILayoutOption[] options) { }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        public static void EndVertical() { }

        /// <summary>Returns the scroll position it was given (nothing scrolls).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>Copies other (states and offsets too), so changing the copy leaves other alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            border = Copy(other.border);
            margin = Copy(other.margin);
            padding = Copy(other.padding);
        }

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }
}
