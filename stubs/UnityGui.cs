// Stand-in for Unity's immediate-mode GUI and input (UnityEngine), UnityEngine.UI and TextMesh Pro (TMPro).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // A text drawn during a Repaint, with its rectangle in screen pixels (y down), cut to the groups around it.
        public struct DrawnText
        {
            public string Text;
            public Rect ScreenRect;
            // "label", "button" or "field".
            public string Kind;
            // The SetNextControlName name of a field or button, else null.
            public string Name;

            public override string ToString() =>
                Kind + " \"" + Text + "\" at (" + ScreenRect.x + ", " + ScreenRect.y + ", " + ScreenRect.width + ", " + ScreenRect.height + ")";
        }

        // What the last Repaint drew; emptied when the next Repaint begins.
        public static readonly List<DrawnText> Drawn = new List<DrawnText>();

        struct Clip
        {
            public Vector2 Offset;
            public Rect Screen;
            public Rect Position;
            public Rect View;
            public Vector2 Scroll;
            public int ScrollId;
        }

        static readonly List<Clip> clips = new List<Clip>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Dictionary<int, Vector2> wheelScroll = new Dictionary<int, Vector2>();
        static Matrix4x4 m = Identity(), inv = Identity();
        // Controls are numbered per kind (0 scroll view, 1 button, 2 text field), so a control of one
        // kind drawn in only some events does not shift the numbers of the others.
        static readonly int[] lastId = new int[3];
        static int hot, keyboard;
        static string nextName;

        public static Matrix4x4 matrix
        {
            get => m;
            set { m = value; inv = value.inverse; }
        }

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        static Matrix4x4 Identity() => Matrix4x4.Scale(new Vector3(1f, 1f, 1f));

        // Each event starts from a clean state, as every OnGUI pass does.
        internal static void BeginEvent(Event e)
        {
            Array.Clear(lastId);
            nextName = null;
            names.Clear();
            clips.Clear();
            matrix = Identity();
            color = Color.white;
            if (e == null) return;
            if (e.rawType == EventType.Repaint) Drawn.Clear();
            if (e.rawType == EventType.MouseDown) hot = 0;
        }

        internal static void ResetState()
        {
            hot = keyboard = 0;
            wheelScroll.Clear();
        }

        static int NextId(int kind)
        {
            int id = ++lastId[kind] * 3 + kind;
            if (nextName != null)
            {
                names[id] = nextName;
                nextName = null;
            }
            return id;
        }

        static Vector2 Offset => clips.Count > 0 ? clips[clips.Count - 1].Offset : new Vector2(0f, 0f);
        static Rect ClipRect => clips.Count > 0 ? clips[clips.Count - 1].Screen : new Rect(0f, 0f, Screen.width, Screen.height);

        // The screen box of a rect in the current coordinates: offsets first, then the corners through the matrix.
        static Rect ToScreen(Rect r)
        {
            var o = Offset;
            float x0 = r.x + o.x, y0 = r.y + o.y, x1 = r.xMax + o.x, y1 = r.yMax + o.y;
            var a = m.MultiplyPoint3x4(new Vector3(x0, y0, 0f));
            var b = m.MultiplyPoint3x4(new Vector3(x1, y0, 0f));
            var c = m.MultiplyPoint3x4(new Vector3(x0, y1, 0f));
            var d = m.MultiplyPoint3x4(new Vector3(x1, y1, 0f));
            float minX = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), maxX = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float minY = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), maxY = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var p = inv.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            var o = Offset;
            return new Vector2(p.x - o.x, p.y - o.y);
        }

        // Inside the rect and inside the visible part of the groups around it.
        static bool Hit(Rect r, Event e)
        {
            var c = ClipRect;
            var s = e.screenMouse;
            return r.Contains(e.mousePosition) && s.x >= c.x && s.x < c.xMax && s.y >= c.y && s.y < c.yMax;
        }

        static void Record(string text, Rect r, string kind, string name)
        {
            if (text == null || text.Length == 0 && kind != "field") return;
            var s = Intersect(ToScreen(r), ClipRect);
            if (s.width <= 0f || s.height <= 0f) return;
            Drawn.Add(new DrawnText { Text = text, ScreenRect = s, Kind = kind, Name = name });
        }

        static bool Repainting(Event e) => e != null && e.type == EventType.Repaint;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Repainting(Event.current)) Record(text, position, "label", null);
        }

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the chosen part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void BeginGroup(Rect position) => Push(position, new Vector2(position.x, position.y), default, default, 0);

        public static void EndGroup()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
        }

        static void Push(Rect position, Vector2 shift, Rect view, Vector2 scroll, int scrollId)
        {
            var o = Offset;
            var screen = Intersect(ToScreen(position), ClipRect);
            clips.Add(new Clip { Offset = new Vector2(o.x + shift.x, o.y + shift.y), Screen = screen, Position = position, View = view, Scroll = scroll, ScrollId = scrollId });
        }

        static Vector2 ClampScroll(Vector2 s, Rect position, Rect view) => new Vector2(
            Math.Clamp(s.x, 0f, Math.Max(0f, view.width - position.width)),
            Math.Clamp(s.y, 0f, Math.Max(0f, view.height - position.height)));

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            int id = NextId(0);
            if (wheelScroll.TryGetValue(id, out var wheeled))
            {
                scrollPosition = wheeled;
                wheelScroll.Remove(id);
            }
            scrollPosition = ClampScroll(scrollPosition, position, viewRect);
            var shift = new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            Push(position, shift, viewRect, scrollPosition, id);
            return scrollPosition;
        }

        // The wheel over the view moves it 20 pixels per unit of delta; the next BeginScrollView returns the new place.
        public static void EndScrollView()
        {
            if (clips.Count == 0) return;
            var c = clips[clips.Count - 1];
            clips.RemoveAt(clips.Count - 1);
            var e = Event.current;
            if (c.ScrollId == 0 || e == null || e.type != EventType.ScrollWheel || !Hit(c.Position, e)) return;
            var s = new Vector2(c.Scroll.x + e.delta.x * 20f, c.Scroll.y + e.delta.y * 20f);
            wheelScroll[c.ScrollId] = ClampScroll(s, c.Position, c.View);
            e.Use();
        }

        // True on the mouse-up that ends a press which began on this button, with the pointer still on it.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId(1);
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(position, e))
                    {
                        hot = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (hot == id)
                    {
                        hot = 0;
                        e.Use();
                        return Hit(position, e);
                    }
                    break;
                case EventType.Repaint:
                    names.TryGetValue(id, out var name);
                    Record(content?.text, position, "button", name);
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, false);

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, true);

        // A click inside takes keyboard focus; while focused, typed characters are appended and backspace removes the last.
        static string Edit(Rect position, string text, int maxLength, bool multiline)
        {
            int id = NextId(2);
            text ??= "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            var e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Hit(position, e))
                    {
                        hot = keyboard = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (hot == id)
                    {
                        hot = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (keyboard != id) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character == '\n' ? multiline : e.character >= ' ')
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    names.TryGetValue(id, out var name);
                    Record(text, position, "field", name);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static string GetNameOfFocusedControl() => names.TryGetValue(keyboard, out var n) ? n : "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            focused = new GUIStyleState(other.focused);
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        // An estimate: characters 0.55 of the font size wide (0.6 bold), lines 1.2 of it tall, words wrapped at the width.
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : 13;
            float cw = size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
            float inner = width - padding.left - padding.right;
            int lines = 0;
            foreach (var para in (content?.text ?? "").Split('\n'))
                lines += wordWrap && inner > 0f ? Lines(para, cw, inner) : 1;
            return lines * size * 1.2f + padding.top + padding.bottom;
        }

        static int Lines(string para, float cw, float inner)
        {
            int n = 1;
            float x = 0f;
            foreach (var word in para.Split(' '))
            {
                float w = word.Length * cw;
                if (x > 0f && x + cw + w > inner)
                {
                    n++;
                    x = 0f;
                }
                x += (x > 0f ? cw : 0f) + w;
                // A word longer than the line breaks across lines.
                while (x > inner && x > cw)
                {
                    n++;
                    x -= inner;
                }
            }
            return n;
        }
    }

    public class GUIStyleState
    {
        public GUIStyleState() { }

        internal GUIStyleState(GUIStyleState other)
        {
            textColor = other.textColor;
            background = other.background;
        }

        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; set; }
    }

    /// <summary>
    /// Holds only three styles, where Unity's GUISkin also has button, box, toggle, window,
    /// scrollbar and other styles.
    /// </summary>
    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle textField { get; } = new GUIStyle { padding = new RectOffset(3, 3, 1, 2) };
        public GUIStyle textArea { get; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 1, 2) };
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain stored string that starts empty in this stub, unlike Unity, where it reads and
        /// writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class RectOffset
    {
        /// <summary>
        /// Unity exposes left, right, top and bottom as public settable properties and has a
        /// parameterless constructor; this stub fixes them at construction and hides them from
        /// outside code.
        /// </summary>
        internal readonly int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        static Event cur;
        bool used;

        internal Event(EventType type) { rawType = type; }

        public static Event current
        {
            get => cur;
            set
            {
                cur = value;
                GUI.BeginEvent(value);
            }
        }

        public EventType rawType { get; }
        public EventType type => used ? EventType.Used : rawType;
        public int button { get; internal set; }
        // Where the pointer is on the screen, y down; mousePosition gives it in the current group's coordinates.
        internal Vector2 screenMouse;
        public Vector2 mousePosition => GUI.ToLocal(screenMouse);
        public Vector2 delta { get; internal set; }
        public bool shift { get; internal set; }
        public bool control { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        public void Use() => used = true;

        // The frame loop sends each of these to every OnGUI, with Event.current set to it.
        internal static IEnumerable<Event> FrameEvents() => Input.FrameEvents();
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        enum Act { Press, Hold, Release, Type, Down, Move, Up }

        struct Queued
        {
            public Act Act;
            public KeyCode Key;
            public Vector2 Point;
            public string Text;
        }

        static readonly List<Queued> queue = new List<Queued>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        static readonly List<Event> events = new List<Event>();
        static float queuedScroll;
        static Vector2 mouse;
        static Vector2 scroll;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        // Screen pixels with y from the bottom.
        public static Vector3 mousePosition => new Vector3(mouse.x, Screen.height - mouse.y, 0f);
        public static Vector2 mouseScrollDelta => scroll;

        // Host side: input for the next frame. Points are in GUI coordinates (pixels, y from the top).
        public static void Press(KeyCode key) => queue.Add(new Queued { Act = Act.Press, Key = key });
        public static void Hold(KeyCode key) => queue.Add(new Queued { Act = Act.Hold, Key = key });
        public static void Release(KeyCode key) => queue.Add(new Queued { Act = Act.Release, Key = key });
        public static void TypeText(string text) => queue.Add(new Queued { Act = Act.Type, Text = text });
        public static void MouseDown(Vector2 guiPoint, int button = 0) => queue.Add(new Queued { Act = Act.Down, Point = guiPoint, Key = KeyCode.Mouse0 + button });
        public static void MouseMove(Vector2 guiPoint) => queue.Add(new Queued { Act = Act.Move, Point = guiPoint });
        public static void MouseUp(Vector2 guiPoint, int button = 0) => queue.Add(new Queued { Act = Act.Up, Point = guiPoint, Key = KeyCode.Mouse0 + button });
        public static void Scroll(float delta) => queuedScroll += delta;

        public static void Click(Vector2 guiPoint, int button = 0)
        {
            MouseDown(guiPoint, button);
            MouseUp(guiPoint, button);
        }

        public static void Reset()
        {
            queue.Clear();
            held.Clear();
            down.Clear();
            releaseNext.Clear();
            events.Clear();
            queuedScroll = 0f;
            mouse = scroll = new Vector2(0f, 0f);
            GUI.ResetState();
        }

        // Called by the frame loop at the start of each frame: the input queued for it becomes current.
        internal static void BeginFrame()
        {
            down.Clear();
            events.Clear();
            foreach (var k in releaseNext) held.Remove(k);
            releaseNext.Clear();
            var todo = queue.ToArray();
            queue.Clear();
            foreach (var q in todo)
            {
                switch (q.Act)
                {
                    case Act.Press:
                        GoDown(q.Key);
                        releaseNext.Add(q.Key);
                        if (!IsMouse(q.Key)) events.Add(Make(EventType.KeyDown, q.Key));
                        break;
                    case Act.Hold:
                        if (GoDown(q.Key) && !IsMouse(q.Key)) events.Add(Make(EventType.KeyDown, q.Key));
                        break;
                    case Act.Release:
                        held.Remove(q.Key);
                        break;
                    case Act.Type:
                        foreach (char c in q.Text ?? "")
                        {
                            var key = KeyFor(c);
                            if (key != KeyCode.None && GoDown(key)) releaseNext.Add(key);
                            var e = Make(EventType.KeyDown, key);
                            e.character = c == '\b' ? '\0' : c;
                            events.Add(e);
                        }
                        break;
                    case Act.Down:
                        mouse = q.Point;
                        GoDown(q.Key);
                        events.Add(Make(EventType.MouseDown, q.Key));
                        break;
                    case Act.Move:
                        var delta = new Vector2(q.Point.x - mouse.x, q.Point.y - mouse.y);
                        mouse = q.Point;
                        for (var b = KeyCode.Mouse0; b <= KeyCode.Mouse6; b++)
                        {
                            if (!held.Contains(b)) continue;
                            var drag = Make(EventType.MouseDrag, b);
                            drag.delta = delta;
                            events.Add(drag);
                            break;
                        }
                        break;
                    case Act.Up:
                        mouse = q.Point;
                        held.Remove(q.Key);
                        events.Add(Make(EventType.MouseUp, q.Key));
                        break;
                }
            }
            scroll = new Vector2(0f, queuedScroll);
            queuedScroll = 0f;
            if (scroll.y != 0f)
            {
                // The event's delta points the other way, 3 per wheel notch: wheel up (positive) gives y -3.
                var e = Make(EventType.ScrollWheel, KeyCode.None);
                e.delta = new Vector2(0f, -3f * scroll.y);
                events.Add(e);
            }
        }

        internal static IEnumerable<Event> FrameEvents()
        {
            foreach (var e in events.ToArray()) yield return e;
            yield return Make(EventType.Repaint, KeyCode.None);
        }

        static bool GoDown(KeyCode key)
        {
            if (!held.Add(key)) return false;
            down.Add(key);
            return true;
        }

        static bool IsMouse(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

        static Event Make(EventType type, KeyCode key)
        {
            bool mouseKey = IsMouse(key);
            return new Event(type)
            {
                screenMouse = mouse,
                button = mouseKey ? key - KeyCode.Mouse0 : 0,
                keyCode = mouseKey ? KeyCode.None : key,
                shift = held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift),
                control = held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl),
            };
        }

        static KeyCode KeyFor(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            return c switch
            {
                ' ' => KeyCode.Space,
                '\b' => KeyCode.Backspace,
                '\n' => KeyCode.Return,
                _ => KeyCode.None,
            };
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity gives Screen.width and Screen.height as read-only values from the real window;
        /// this stub lets them be set and starts at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored in this stub, unlike Unity, where setting it shows or hides the system
        /// cursor and lockState locks or confines it.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    // No renderer: the immediate-mode drawing calls do nothing.
    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

namespace UnityEngine.UI
{
    // src/ imports this namespace and uses none of it.
    public class Graphic : UnityEngine.MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    /// <summary>
    /// Has a single member here, while TMP's TextAlignmentOptions also has left, right, top, bottom
    /// and other alignments.
    /// </summary>
    public enum TextAlignmentOptions { Center = 514 }
}
