/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIStyle, GUIContent,
 * GUISkin, Event). It is not a renderer: layout groups simply stack their controls one after the
 * other, and on each Repaint event every label, button and field is recorded in GUI.Drawn with its
 * text and its rect on screen (window offset included). Buttons answer a MouseDown event inside
 * their rect, and a text field takes the text the host typed, so the host program can click and
 * type by the text it sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, Repaint, Layout, Used }

    public class Event
    {
        private static Event _current = new Event { type = EventType.Layout };
        public EventType type;
        public Vector2 mousePosition = new Vector2(-1f, -1f);
        public int button;

        /// <summary>Set by the host for each GUI pass; a new pass starts with empty layout groups.</summary>
        public static Event current
        {
            get => _current;
            set { _current = value; GUILayout.Reset(); }
        }

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            border = other.border; padding = other.padding; margin = other.margin;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        /// <summary>
        /// Draws nothing and records nothing in this stub, whereas Unity paints the style's
        /// background into the rect.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

        /// <summary>Records the content's text like any other control drawn this frame.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("control", content.text, position);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>One control drawn on the last Repaint: its kind, text, rect on screen and whether it was enabled.</summary>
    public sealed class DrawnControl
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() => $"{Kind} \"{Text}\" {Rect}{(Enabled ? "" : " disabled")}";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Controls recorded on Repaint events since the host last cleared the list.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();
        /// <summary>Text the host typed; the next text field drawn takes it.</summary>
        public static string TypedText;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        private static Vector2 _offset;

        internal static void Record(string kind, string text, Rect local)
        {
            if (Event.current.type != EventType.Repaint || (string.IsNullOrEmpty(text) && kind != "field")) return;
            Drawn.Add(new DrawnControl { Kind = kind, Text = text, Enabled = enabled,
                Rect = new Rect(local.x + _offset.x, local.y + _offset.y, local.width, local.height) });
        }

        internal static bool Clicked(Rect rect)
        {
            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 0 || !enabled || !rect.Contains(ev.mousePosition)) return false;
            ev.Use();
            return true;
        }

        /// <summary>
        /// Unlike Unity, the title text is neither drawn nor recorded, and the rect returned is
        /// always the clientRect passed in, since nothing can drag the window.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Event ev = Event.current;
            Vector2 saved = _offset;
            _offset = new Vector2(saved.x + clientRect.x, saved.y + clientRect.y);
            ev.mousePosition = new Vector2(ev.mousePosition.x - clientRect.x, ev.mousePosition.y - clientRect.y);
            GUILayout.PushArea(new Rect(style.padding.left, style.padding.top,
                clientRect.width - style.padding.left - style.padding.right, clientRect.height));
            try { func(id); }
            finally
            {
                GUILayout.PopArea();
                ev.mousePosition = new Vector2(ev.mousePosition.x + clientRect.x, ev.mousePosition.y + clientRect.y);
                _offset = saved;
            }
            return clientRect;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity a window that calls this can be moved by dragging
        /// inside the given rect.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", content.text, position);
        /// <summary>
        /// Draws nothing and records nothing here, unlike Unity, which draws the texture into the
        /// rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", text, position);
            return Clicked(position);
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUILayout
    {
        private sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width, Cursor, Extent, PadH, PadV, FixedHeight = -1f;
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();

        internal static void Reset() => Groups.Clear();

        private static Group Top
        {
            get
            {
                if (Groups.Count == 0) Groups.Push(new Group { Width = Screen.width });
                return Groups.Peek();
            }
        }

        private static float? Option(GUILayoutOption[] options, string kind) =>
            options?.LastOrDefault(o => o.Kind == kind)?.Value;

        /// <summary>Places the next element after the previous one in the current group.</summary>
        internal static Rect Reserve(float width, float height, GUILayoutOption[] options)
        {
            Group g = Top;
            float w = Option(options, "width") ?? (!g.Horizontal && Option(options, "expandWidth") == 1f ? g.Width : width);
            float h = Option(options, "height") ?? height;
            Rect r = g.Horizontal ? new Rect(g.X + g.Cursor, g.Y, w, h) : new Rect(g.X, g.Y + g.Cursor, w, h);
            Advance(g, g.Horizontal ? w : h, g.Horizontal ? h : w);
            return r;
        }

        private static void Advance(Group g, float along, float across)
        {
            g.Cursor += along;
            g.Extent = Math.Max(g.Extent, across);
        }

        internal static void PushArea(Rect area) => Groups.Push(new Group { X = area.x, Y = area.y, Width = area.width });
        internal static void PopArea() { if (Groups.Count > 0) Groups.Pop(); }

        private static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            Group parent = Top;
            RectOffset pad = style?.padding ?? new RectOffset();
            float width = Option(options, "width") ?? (parent.Horizontal ? parent.Width - parent.Cursor : parent.Width);
            Groups.Push(new Group
            {
                Horizontal = horizontal,
                X = (parent.Horizontal ? parent.X + parent.Cursor : parent.X) + pad.left,
                Y = (parent.Horizontal ? parent.Y : parent.Y + parent.Cursor) + pad.top,
                Width = width - pad.left - pad.right,
                PadH = pad.left + pad.right,
                PadV = pad.top + pad.bottom,
                FixedHeight = Option(options, "height") ?? -1f,
            });
        }

        private static void End()
        {
            Group g = Groups.Pop();
            float height = g.FixedHeight >= 0f ? g.FixedHeight : (g.Horizontal ? g.Extent : g.Cursor) + g.PadV;
            Group parent = Top;
            float width = (g.Horizontal ? g.Cursor : parent.Horizontal ? g.Extent : g.Width) + g.PadH;
            Advance(parent, parent.Horizontal ? width : height, parent.Horizontal ? height : width);
        }

        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void EndVertical() => End();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void EndHorizontal() => End();

        /// <summary>
        /// There is no scrolling or clipping here: the view is a plain vertical group and the
        /// position comes back unchanged, while Unity updates it from scrollbar input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            Begin(false, style, options);
            return scrollPosition;
        }

        public static void EndScrollView() => End();
        public static void BeginArea(Rect screenRect) => PushArea(screenRect);
        public static void EndArea() => PopArea();

        public static void Space(float pixels) => Advance(Top, pixels, 0f);
        /// <summary>
        /// Takes a fixed 8 pixels here, while Unity's flexible space grows to fill whatever room
        /// the group has left.
        /// </summary>
        public static void FlexibleSpace() => Space(8f);

        /// <summary>
        /// A fixed width per character that ignores font and style, where Unity measures the text
        /// with the style's font; for example, "Join" gives 16 + 8 × 4 = 48.
        /// </summary>
        private static float TextWidth(string text) => 16f + 8f * (text?.Length ?? 0);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Record("label", text, Reserve(TextWidth(text), 22f, options));

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Reserve(TextWidth(text), 22f, options);
            GUI.Record("button", text, r);
            return GUI.Clicked(r);
        }

        /// <summary>
        /// Ignores keyboard events and focus: the field keeps its text until the host sets
        /// GUI.TypedText, which is cut to maxLength and used only once.
        /// </summary>
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUI.TypedText != null)
            {
                text = GUI.TypedText.Length > maxLength ? GUI.TypedText.Substring(0, maxLength) : GUI.TypedText;
                GUI.TypedText = null;
            }
            GUI.Record("field", text, Reserve(TextWidth(text), 22f, options));
            return text;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);
        /// <summary>
        /// Stored but never read by Reserve, so unlike Unity it changes nothing; ExpandWidth
        /// likewise acts only inside vertical groups.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUILayout.Reserve(width, height, options);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUILayout.Reserve(16f + 8f * content.text.Length, 22f, options);
    }
}
