/*
 * Stand-in for Unity's immediate-mode GUI (IMGUI), written for this add-on. It is not Unity.
 * Every GUILayout/GUI call of an OnGUI pass records a control in a tree of groups, so the host can
 * print the window as text; during the input pass a pending player action (click, type, slide)
 * is matched by text and answered the way Unity's controls answer a real click or key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public partial class Event
    {
        /// <summary>
        /// Event.current here is never null, even outside OnGUI, where Unity gives null; the host
        /// replaces it with a new event at each GUI pass.
        /// </summary>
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
            // The copy shares its GUIStyleState and RectOffset objects with the original, so
            // setting copy.normal.textColor also changes the original; Unity's copy constructor
            // gives the new style its own states and offsets.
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
        static string copy = "";
        public static string systemCopyBuffer
        {
            get { return copy; }
            // Setting the buffer only stores the text and prints a line count to the log, while
            // Unity writes it to the system clipboard.
            set { copy = value ?? ""; Debug.Printer("[clipboard] " + copy.Split('\n').Length + " line(s) copied"); }
        }
    }

    /// <summary>One recorded control or group; the host prints the tree of the last Repaint.</summary>
    internal class Ctl
    {
        public string kind, text;     // label, button, toggle, field, slider, image, vertical, horizontal
        public bool off, on;
        public Rect rect;
        public List<Ctl> kids = new List<Ctl>();

        internal bool Has(string t) { return (kind == "button" || kind == "toggle") && text == t || kids.Any(k => k.Has(t)); }

        bool Flat { get { return kids.All(c => c.kind != "horizontal" && (c.kind != "vertical" || c.Flat)); } }

        public List<string> Lines()
        {
            string t = text ?? "";
            switch (kind)
            {
                case "label": return t.Length == 0 ? new List<string>() : t.Split('\n').ToList();
                case "button": return new List<string> { off ? "[~" + t + "~]" : "[" + t + "]" };
                case "toggle": return new List<string> { (on ? "[x] " : "[ ] ") + t + (off ? " ~" : "") };
                case "field": return new List<string> { "{" + t + "}" };
                case "slider": case "image": return new List<string> { "<" + t + ">" };
                case "vertical": return kids.SelectMany(k => k.Lines()).ToList();
            }
            // A horizontal group keeps one line for its simple cells (a small vertical group
            // becomes one cell); a big nested group breaks the line and is printed as a block.
            var res = new List<string>();
            string line = null;
            foreach (var k in kids)
            {
                var l = k.Lines();
                if (l.Count == 0) continue;
                bool cell = l.Count == 1 || (k.kind == "vertical" && k.Flat);
                if (cell) { line = line == null ? string.Join(" ", l) : line + "  " + string.Join(" ", l); continue; }
                if (line != null) res.Add(line);
                line = null;
                res.AddRange(l);
            }
            if (line != null) res.Add(line);
            return res;
        }
    }

    /// <summary>The player's pending action for the input pass, matched by control text.</summary>
    internal class GuiAction
    {
        public string kind, text, value;  // click / type / slide
        public int n = 1, seen;
        public bool armed, done, exact;
        public string error;
    }

    internal static class Imgui
    {
        internal static Ctl root;
        internal static Ctl lastScreen, last;
        internal static readonly Stack<Ctl> open = new Stack<Ctl>();
        internal static GuiAction act;
        internal static Rect windowRect;
        internal static float windowAlpha;
        internal static bool dragged;

        internal static bool Acting { get { return act != null && !act.done && Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint; } }

        internal static void BeginPass(EventType t)
        {
            Event.current = new Event { type = t };
            root = new Ctl { kind = "vertical" };
            windowRect = new Rect();
            open.Clear();
            open.Push(root);
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
        }

        internal static void EndPass(EventType t) { if (t == EventType.Repaint) lastScreen = root; }

        static float Opt(GUILayoutOption[] o, string kind, float def)
        {
            if (o != null) foreach (var x in o) if (x.kind == kind) return x.value;
            return def;
        }

        internal static Ctl Add(string kind, string text, GUIStyle s, GUILayoutOption[] o)
        {
            int lines = (text ?? "").Split('\n').Length;
            float h = Opt(o, "h", s != null && s.fixedHeight > 0 ? s.fixedHeight : 20 * lines);
            float w = Opt(o, "w", s != null && s.fixedWidth > 0 ? s.fixedWidth : 8 + 7 * (text ?? "").Length);
            var c = new Ctl { kind = kind, text = text, off = !GUI.enabled, rect = new Rect(0, 0, w, h) };
            open.Peek().kids.Add(c);
            last = c;
            return c;
        }

        internal static void Begin(string kind, GUILayoutOption[] o)
        {
            var g = Add(kind, null, null, o);
            g.rect = new Rect(0, 0, Opt(o, "w", 0), Opt(o, "h", 0));
            open.Push(g);
        }

        internal static void End()
        {
            var g = open.Count > 1 ? open.Pop() : open.Peek();
            float w = 0, h = 0;
            foreach (var k in g.kids)
            {
                if (g.kind == "horizontal") { w += k.rect.width; h = Math.Max(h, k.rect.height); }
                else { h += k.rect.height; w = Math.Max(w, k.rect.width); }
            }
            g.rect = new Rect(0, 0, g.rect.width > 0 ? g.rect.width : w, g.rect.height > 0 ? g.rect.height : h);
            last = g;
        }

        /// <summary>Counts controls matching the action (by whole text when one on screen has it); true when this one is the Nth.</summary>
        internal static bool Hit(Ctl c)
        {
            string t = c.text ?? "";
            if (!Acting || act.kind != "click" || !(act.exact ? t == act.text : t.StartsWith(act.text, StringComparison.Ordinal)) || ++act.seen != act.n) return false;
            act.done = true;
            if (c.off) { act.error = "\"" + c.text + "\" is disabled"; return false; }
            return true;
        }

        /// <summary>A label starting with the action's text arms a type/slide for the next field or slider.</summary>
        internal static void Label(string text)
        {
            if (Acting && act.kind != "click" && text != null && text.StartsWith(act.text, StringComparison.Ordinal) && ++act.seen == act.n) act.armed = true;
        }

        internal static bool Fill(Ctl c, string kind)
        {
            if (!Acting || !act.armed || act.kind != kind) return false;
            act.done = true;
            if (c.off) { act.error = "the " + (kind == "type" ? "field" : "slider") + " after \"" + act.text + "\" is disabled"; return false; }
            return true;
        }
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
        public static void DrawTexture(Rect r, Texture t) { Imgui.Add("image", "image " + r.width + "x" + r.height, null, null).rect = r; }
        /// <summary>
        /// The rect r is ignored: any pending drag action counts as a drag of this window, while
        /// Unity moves a window only when the press starts inside r.
        /// </summary>
        public static void DragWindow(Rect r) { if (Imgui.Acting && Imgui.act.kind == "drag") Imgui.act.done = Imgui.dragged = true; }
        public static void Label(Rect r, string text, GUIStyle style)
        {
            Imgui.Add("label", text + " @" + r.x.ToString("0") + "," + r.y.ToString("0"), style, null);
        }
    }

    public static partial class GUILayoutUtility
    {
        /// <summary>
        /// Gives a rect at 0,0 of exactly w by h, ignores the options and records no control, while
        /// Unity reserves that space in the layout and returns its real position.
        /// </summary>
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) { return new Rect(0, 0, w, h); }
        public static Rect GetLastRect()
        {
            return Event.current.type == EventType.Layout || Imgui.last == null ? new Rect(0, 0, 1, 1) : Imgui.last.rect;
        }
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption("w", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("h", h); }
        /// <summary>
        /// The option is stored, but Opt is never asked for "x", so it changes no size here; in
        /// Unity it decides whether the control stretches.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool e) { return new GUILayoutOption("x", e ? 1 : 0); }
        public static void Label(string text, params GUILayoutOption[] o) { Label(text, null, o); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { Imgui.Add("label", text, s, o); Imgui.Label(text); }
        public static bool Button(string text, params GUILayoutOption[] o) { return Button(text, null, o); }
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) { return Imgui.Hit(Imgui.Add("button", text, s, o)); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) { return Toggle(value, text, null, o); }
        public static bool Toggle(bool value, string text, GUIStyle s, params GUILayoutOption[] o)
        {
            var c = Imgui.Add("toggle", text, s, o);
            c.on = value;
            return Imgui.Hit(c) ? !value : value;
        }
        public static string TextField(string text, params GUILayoutOption[] o) { return TextField(text, null, o); }
        public static string TextField(string text, GUIStyle s, params GUILayoutOption[] o)
        {
            var c = Imgui.Add("field", text, s, o);
            string name = GUI.nextName;
            GUI.nextName = null;
            if (!Imgui.Fill(c, "type")) return text;
            // Typing into a field gives it the keyboard focus, as a click into it would.
            GUI.focused = name;
            return Imgui.act.value;
        }
        public static float HorizontalSlider(float v, float min, float max, params GUILayoutOption[] o)
        {
            var c = Imgui.Add("slider", v.ToString("0.###", CultureInfo.InvariantCulture), null, o);
            return Imgui.Fill(c, "slide") ? Mathf.Clamp(float.Parse(Imgui.act.value, CultureInfo.InvariantCulture), min, max) : v;
        }
        /// <summary>
        /// The slider and thumb styles are ignored; Unity draws the slider with them.
        /// </summary>
        public static float HorizontalSlider(float v, float min, float max, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] o) { return HorizontalSlider(v, min, max, o); }
        public static void BeginHorizontal(params GUILayoutOption[] o) { Imgui.Begin("horizontal", o); }
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) { Imgui.Begin("horizontal", o); }
        public static void EndHorizontal() { Imgui.End(); }
        public static void BeginVertical(params GUILayoutOption[] o) { Imgui.Begin("vertical", o); }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { Imgui.Begin("vertical", o); }
        public static void EndVertical() { Imgui.End(); }
        /// <summary>
        /// The scroll position comes back unchanged and the content is neither clipped nor
        /// scrolled, while Unity returns the position as the player scrolled it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) { Imgui.Begin("vertical", o); return pos; }
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg, params GUILayoutOption[] o) { return BeginScrollView(pos, o); }
        public static void EndScrollView() { Imgui.End(); }
        /// <summary>
        /// Space and FlexibleSpace add nothing to the tree here, while Unity inserts fixed or
        /// flexible space into the layout.
        /// </summary>
        public static void Space(float px) { }
        public static void FlexibleSpace() { }

        /// <summary>
        /// Runs the window function inside; the window fits its content (never below the height
        /// asked) and moves by a drag (in screen pixels) when the function calls DragWindow.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, GUIContent c, GUIStyle s, params GUILayoutOption[] o)
        {
            Imgui.dragged = false;
            Imgui.Begin("vertical", null);
            int depth = Imgui.open.Count;
            // The window function runs at once, inside this call and inside any group still open
            // around it, while Unity calls window functions later in the pass, after the OnGUI
            // that asked for the window returns.
            f(id);
            if (Imgui.open.Count != depth)
            {
                // Unbalanced Begin/End calls: as in Unity, the window's layout is invalid and nothing in it is drawn.
                Debug.LogError("GUI Error: Invalid GUILayout state in the window. Verify that all layout Begin/End calls match");
                while (Imgui.open.Count > depth) Imgui.open.Pop();
                Imgui.open.Peek().kids.Clear();
            }
            Imgui.End();
            var content = Imgui.last.rect;
            float k = GUI.matrix.m00 > 0 ? GUI.matrix.m00 : 1;
            r = new Rect(r.x, r.y, r.width > 0 ? r.width : content.width, Math.Max(r.height, content.height + 16));
            if (Imgui.dragged)
            {
                var d = Imgui.act.value.Split(',');
                r.x += float.Parse(d[0], CultureInfo.InvariantCulture) / k;
                r.y += float.Parse(d[1], CultureInfo.InvariantCulture) / k;
            }
            Imgui.last.rect = r;
            var bg = s != null ? s.normal.background : null;
            Imgui.windowAlpha = bg != null ? bg.GetPixel(bg.width / 2, bg.height / 2).a : 1;
            Imgui.windowRect = new Rect(r.x * k, r.y * k, r.width * k, r.height * k);
            return r;
        }
    }
}
