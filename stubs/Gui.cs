/*
 * Stand-in for Unity's immediate-mode GUI (IMGUI), written for this add-on. It is not Unity.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public partial class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Layout;
        public KeyCode keyCode;
        public char character;
        public void Use() { type = EventType.Used; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public partial class GUIStyle
    {
        public static GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public float fixedWidth, fixedHeight;
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public TextAnchor alignment;
        public bool wordWrap, stretchWidth = true, stretchHeight, richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            normal = o.normal; hover = o.hover; active = o.active; focused = o.focused; onNormal = o.onNormal; onHover = o.onHover;
            onActive = o.onActive; onFocused = o.onFocused; padding = o.padding; margin = o.margin; border = o.border; overflow = o.overflow;
            fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight; fontSize = o.fontSize; fontStyle = o.fontStyle; font = o.font;
            alignment = o.alignment; wordWrap = o.wordWrap; stretchWidth = o.stretchWidth; stretchHeight = o.stretchHeight; richText = o.richText;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle(), textField = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(),
            verticalScrollbar = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle(), window = new GUIStyle(), box = new GUIStyle();
        public Font font = new Font();
    }

    public partial class GUIContent
    {
        public static GUIContent none = new GUIContent();
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public partial class GUILayoutOption
    {
        internal string kind; internal float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static partial class GUIUtility
    {
        public static string systemCopyBuffer = "";
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        internal static string nextName, focused;
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focused ?? ""; }
        public static void FocusControl(string name) { focused = name; }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DragWindow(Rect r) { }
        public static void Label(Rect r, string text, GUIStyle style) { }
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) { return new Rect(0, 0, w, h); }
        public static Rect GetLastRect() { return new Rect(0, 0, 1, 1); }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption("w", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("h", h); }
        public static GUILayoutOption ExpandWidth(bool e) { return new GUILayoutOption("x", e ? 1 : 0); }
        public static void Label(string text, params GUILayoutOption[] o) { }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { }
        public static bool Button(string text, params GUILayoutOption[] o) { return false; }
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) { return false; }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) { return value; }
        public static bool Toggle(bool value, string text, GUIStyle s, params GUILayoutOption[] o) { return value; }
        public static string TextField(string text, params GUILayoutOption[] o) { return text; }
        public static string TextField(string text, GUIStyle s, params GUILayoutOption[] o) { return text; }
        public static float HorizontalSlider(float v, float min, float max, params GUILayoutOption[] o) { return v; }
        public static float HorizontalSlider(float v, float min, float max, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] o) { return v; }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) { return pos; }
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg, params GUILayoutOption[] o) { return pos; }
        public static void EndScrollView() { }
        public static void Space(float px) { }
        public static void FlexibleSpace() { }
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return r; }
    }
}
