// Stand-in of the Unity engine (not Unity): the immediate-mode GUI, its events and the
// keyboard. Nothing is drawn: every text a GUI call shows is kept as the frame's screen text,
// keys and clicks come from the start program's input lines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly Queue<KeyCode> pending = new Queue<KeyCode>();
        internal static KeyCode frameKey;

        /// Queues a key press for the next frame (one key a frame).
        internal static void Press(KeyCode k) { lock (pending) pending.Enqueue(k); }
        internal static void BeginFrame()
        {
            lock (pending) frameKey = pending.Count > 0 ? pending.Dequeue() : KeyCode.None;
            if (frameKey != KeyCode.None) down.Add(frameKey);
        }
        internal static void EndFrame() { down.Clear(); }

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// Answers exactly as GetKeyDown does: true only in the one frame that handles a queued
        /// key. Unity's GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return down.Contains(key); }
        public static bool anyKeyDown { get { return down.Count > 0; } }
        /// <summary>
        /// Always false, whatever the button, so no mouse press is ever seen here. Unity reports
        /// real presses.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return false; }
        /// <summary>
        /// Always 0, and the axis name is ignored. Unity returns the axis's current value and
        /// raises an error for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) { return 0f; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; } = new Vector2(-1000f, -1000f);
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool alt { get; set; }
        public bool control { get; set; }
        public char character { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        /// <summary>
        /// The size argument is ignored and only the name is kept. Unity builds the font at the
        /// given size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font { name = fontname }; }
        public Material material { get; } = new Material(Shader.Find("GUI/Text Shader"));
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public Font font;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; font = other.font; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }

        float Size { get { return fontSize > 0 ? fontSize : 13f; } }

        /// The height the text takes when wrapped at the given width, from an average glyph width.
        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Math.Max(1f, width / (Size * 0.5f));
            int lines = 0;
            foreach (var para in (content.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(para.Length / perLine)) : 1;
            return lines * Size * 1.3f;
        }
        /// <summary>
        /// The width is the longest line's character count times half the font size, with no
        /// padding added. Unity measures the real glyphs and includes the style's padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * Size * 0.5f, lines.Length * Size * 1.3f);
        }
    }

    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public static GUIContent none { get { return new GUIContent(""); } }
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle toggle = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        /// <summary>
        /// Nothing in this stub reads the depth. Unity uses it to order the OnGUI drawing of
        /// different scripts.
        /// </summary>
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // What the frame showed, and the start program's pending click and typing.
        internal static List<string> screen = new List<string>();
        static List<string> drawing;
        static readonly List<KeyValuePair<Rect, string>> labels = new List<KeyValuePair<Rect, string>>();
        internal static string click, typed;
        static int clickNth, clickSkip, slideNth, sliders;
        static float slideTo;

        /// The next frame's click: "TEXT", or "TEXT #N" for the N-th control showing TEXT.
        internal static void Click(string text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text, @"^(.*) #(\d+)$");
            click = m.Success ? m.Groups[1].Value : text;
            clickNth = m.Success ? int.Parse(m.Groups[2].Value) - 1 : 0;
        }

        /// The next frame's slider move: "N VALUE", the N-th slider drawn (from 1) takes VALUE.
        internal static bool Slide(string text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text, @"^(\d+) (\S+)$");
            if (!m.Success || !float.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out slideTo)) return false;
            slideNth = int.Parse(m.Groups[1].Value);
            return true;
        }
        static string nextName, focusName;
        static int controlId;

        internal static void Frame(List<Behaviour> guis)
        {
            foreach (var pass in new[] { EventType.Layout, EventType.KeyDown, EventType.Repaint })
            {
                if (pass == EventType.KeyDown && Input.frameKey == KeyCode.None) continue;
                Event.current = new Event { type = pass, keyCode = pass == EventType.KeyDown ? Input.frameKey : KeyCode.None };
                drawing = pass == EventType.Repaint ? new List<string>() : null;
                labels.Clear();
                clickSkip = clickNth;
                controlId = sliders = 0;
                color = Color.white; enabled = true; matrix = Matrix4x4.identity;
                foreach (var b in guis)
                {
                    if (!Object.Alive(b) || !b.isActiveAndEnabled) continue;
                    Headless.Send(b, "OnGUI");
                }
                if (drawing != null) screen = drawing;
            }
            Event.current = new Event();
            click = null; typed = null; slideNth = 0;
        }

        static void Show(string s, Rect r)
        {
            if (string.IsNullOrEmpty(s)) return;
            labels.Add(new KeyValuePair<Rect, string>(r, s));
            // A text drawn again at once (a shadow or an outline under it) reads once.
            if (drawing != null && (drawing.Count == 0 || drawing[drawing.Count - 1] != s)) drawing.Add(s);
        }

        static bool Clicked(Rect r, string text)
        {
            if (click == null || !enabled) return false;
            // A button's text, or its first line where it has several, is what the click names.
            bool hit = text == click || (text != null && text.Split('\n')[0] == click);
            // A button with no text of its own is hit by clicking a text drawn inside it.
            if (!hit && string.IsNullOrEmpty(text)) hit = labels.Any(l => l.Value == click && r.Contains(l.Key.center));
            if (hit && clickSkip > 0) { clickSkip--; return false; }
            if (hit) click = null;
            return hit;
        }

        public static void Label(Rect position, string text) { Show(text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Show(text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Show(content.text, position); }
        public static void Box(Rect position, string text) { Show(text, position); }
        public static void Box(Rect position, GUIContent content) { Show(content.text, position); }

        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        /// <summary>
        /// Returns true when a queued click names this text, not on a mouse release inside the
        /// rectangle as in Unity. The style and the rectangle play no part in drawing.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            if (drawing != null && !string.IsNullOrEmpty(content.text)) drawing.Add("[" + content.text + "]");
            return Clicked(position, content.text);
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (drawing != null) drawing.Add((value ? "[x] " : "[ ] ") + content.text);
            return Clicked(position, content.text) ? !value : value;
        }

        public static string TextField(Rect position, string text, int maxLength) { return TextField(position, text, maxLength, skin.label); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ++controlId;
            string name = nextName; nextName = null;
            if (typed != null && (focusName == null || focusName == name))
            {
                text = (text ?? "") + typed;
                if (text.Length > maxLength) text = text.Substring(0, maxLength);
                typed = null;
                GUIUtility.keyboardControl = id;
            }
            if (drawing != null) drawing.Add("<" + text + ">");
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // Nothing is drawn and no dragging happens. The given value comes back unless a queued
            // move names this slider. Unity returns the value the user dragged to.
            return ++sliders == slideNth ? Mathf.Clamp(slideTo, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue)) : value;
        }

        public static void SetNextControlName(string name) { nextName = name; }
        public static void FocusControl(string name)
        {
            focusName = name;
            if (name == null) GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Draws nothing. Unity draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        /// <summary>
        /// Returns the scroll position unchanged and ignores both rectangles. Unity returns the
        /// position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Label(string text, GUIStyle style) { GUI.Label(new Rect(), text, style); }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720. Unity reports the current window or screen size.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
        // On in every mode but a window; turning it on or off sets the mode.
        public static bool fullScreen
        {
            get { return fullScreenMode != FullScreenMode.Windowed; }
            set { fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
