/*
 * The shared UI kit of these mods. Ob holds the common colours, GUIStyles, generated textures and a
 * few drawing calls (a nine-slice panel, a tinted texture and a window title row with a close
 * button), so every mod window looks the same. Textures are drawn pixel by pixel and cached by their
 * parameters, so callers may ask for them on every frame. KeybindHub is the state of the shared
 * keybind popup, which other windows consult before they take keys or Escape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckModsShared
{
    internal static class Ob
    {
        public static readonly Color Text = new Color32(243, 236, 225, 255);
        public static readonly Color TextMuted = new Color32(168, 156, 142, 255);
        public static readonly Color Gold = new Color32(232, 178, 74, 255);
        public static readonly Color GoldBright = new Color32(255, 210, 120, 255);
        public static readonly Color Bg = new Color32(27, 23, 19, 248);
        public static readonly Color Panel = new Color32(43, 36, 30, 255);
        public static readonly Color Line = new Color32(70, 58, 46, 255);
        public static readonly Color Warn = new Color32(240, 140, 90, 255);

        private const float HeaderHeight = 72f;
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly GUIStyle NineSlice = new GUIStyle();

        public static readonly GUIStyle Window = Boxed(Outline(Bg, Gold), new RectOffset(0, 0, 0, 0));
        public static readonly GUIStyle Row = Boxed(Outline(Panel, Line), new RectOffset(12, 12, 10, 10));
        public static readonly GUIStyle Field = Boxed(Outline(new Color32(20, 17, 14, 255), Line), new RectOffset(12, 12, 10, 10), 18);
        public static readonly GUIStyle Button = Clickable(Panel, Line, Text, 14);
        public static readonly GUIStyle Primary = Clickable(new Color32(46, 139, 87, 255), new Color32(78, 198, 130, 255), Text, 15);
        public static readonly GUIStyle Ghost = Clickable(new Color(0f, 0f, 0f, 0f), Line, TextMuted, 14);
        public static readonly GUIStyle KeyCapActive = Clickable(new Color32(59, 46, 26, 255), Gold, GoldBright, 13);
        public static readonly GUIStyle Small = HudText(false, 11, TextAnchor.MiddleLeft, FontStyle.Bold);
        public static readonly GUIStyle Muted = HudText(false, 12, TextAnchor.MiddleLeft, FontStyle.Normal);
        public static readonly GUIStyle LabelStrong = HudText(true, 15, TextAnchor.MiddleLeft, FontStyle.Bold);
        public static readonly GUIStyle Status = new GUIStyle(HudText(true, 13, TextAnchor.MiddleLeft, FontStyle.Normal)) { normal = { textColor = GoldBright }, wordWrap = true };
        public static readonly GUIStyle Warning = new GUIStyle(HudText(false, 11, TextAnchor.MiddleLeft, FontStyle.Bold)) { normal = { textColor = Warn } };
        private static readonly GUIStyle Title = HudText(true, 20, TextAnchor.MiddleLeft, FontStyle.Bold);

        /// <summary>A text style for labels; strong text is bright, other text is muted.</summary>
        public static GUIStyle HudText(bool strong, int size, TextAnchor anchor, FontStyle fontStyle) =>
            new GUIStyle { fontSize = size, alignment = anchor, fontStyle = fontStyle, normal = { textColor = strong ? Text : TextMuted } };

        private static GUIStyle Boxed(Texture2D background, RectOffset padding, int fontSize = 0) =>
            new GUIStyle { normal = { background = background, textColor = Text }, border = new RectOffset(6, 6, 6, 6), padding = padding, fontSize = fontSize };

        private static GUIStyle Clickable(Color fill, Color border, Color text, int size) => new GUIStyle
        {
            fontSize = size,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(6, 6, 6, 6),
            normal = { background = Outline(fill, border), textColor = text },
            hover = { background = Outline(fill, Gold), textColor = GoldBright },
            active = { background = Outline(border, Gold), textColor = GoldBright }
        };

        /// <summary>A 16×16 box with corners of radius 4 and a one-pixel border, for nine-slice drawing.</summary>
        public static Texture2D Outline(Color fill, Color border) =>
            Paint("outline" + fill + border, 16, 16, (x, y) =>
            {
                float dx = Mathf.Max(Mathf.Abs(x - 8f) - 4f, 0f), dy = Mathf.Max(Mathf.Abs(y - 8f) - 4f, 0f);
                float edge = Mathf.Sqrt(dx * dx + dy * dy);
                return edge > 4f ? new Color(0f, 0f, 0f, 0f) : edge > 3f ? border : fill;
            });

        /// <summary>A vertical gradient from top to bottom, stretched over any rect.</summary>
        public static Texture2D Gradient(Color top, Color bottom) =>
            Paint("gradient" + top + bottom, 1, 32, (x, y) => Color.Lerp(bottom, top, y / 32f));

        /// <summary>
        /// A white 64×64 ring for tinting: its outer edge is at the texture's edge, it is thickness
        /// pixels wide, and both edges fade over softness pixels. A thickness past the radius gives a
        /// disc.
        /// </summary>
        public static Texture2D Ring(float softness, int thickness) =>
            Paint("ring" + softness + "/" + thickness, 64, 64, (x, y) =>
            {
                float d = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f));
                float outer = Mathf.Clamp01((31.5f - d) / softness + 0.5f);
                float inner = Mathf.Clamp01((d - (31.5f - thickness)) / softness + 0.5f);
                return new Color(1f, 1f, 1f, outer * inner);
            });

        private static Texture2D Paint(string key, int width, int height, Func<float, float, Color> shade)
        {
            if (Cache.TryGetValue(key, out Texture2D cached)) return cached;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    tex.SetPixel(x, y, shade(x + 0.5f, y + 0.5f));
            tex.Apply();
            Cache[key] = tex;
            return tex;
        }

        /// <summary>Draws the texture nine-sliced, keeping border pixels at each edge unstretched.</summary>
        public static void Panel9(Rect rect, Texture texture, int border = 6, float alpha = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            NineSlice.normal.background = texture as Texture2D;
            NineSlice.border = new RectOffset(border, border, border, border);
            Color old = GUI.color;
            GUI.color = new Color(old.r, old.g, old.b, old.a * alpha);
            NineSlice.Draw(rect, false, false, false, false);
            GUI.color = old;
        }

        public static void Tint(Rect rect, Texture texture, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, texture);
            GUI.color = old;
        }

        /// <summary>
        /// The window's title row: the title line, the window's name, any extra header controls and a
        /// close button, then a gold divider. Returns true when the close button was clicked.
        /// </summary>
        public static bool Header(string title, string subtitle, Action[] actions = null)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(HeaderHeight));
            GUILayout.Space(22f);
            GUILayout.BeginVertical();
            GUILayout.Space(12f);
            GUILayout.Label(title, Small, GUILayout.Height(16f));
            GUILayout.Label(subtitle, Title, GUILayout.Height(30f));
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            foreach (Action action in actions ?? new Action[0]) action();
            GUILayout.BeginVertical();
            GUILayout.Space(20f);
            bool close = GUILayout.Button("✕", Ghost, GUILayout.Width(32f), GUILayout.Height(32f));
            GUILayout.EndVertical();
            GUILayout.Space(18f);
            GUILayout.EndHorizontal();
            GUI.DrawTexture(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), Paint("divider", 2, 2, (x, y) => Gold));
            return close;
        }
    }

    /// <summary>
    /// The shared keybind popup's state. Nothing in this mod opens the popup, so it stays closed
    /// unless another mod of the kit opens it; while it is open it waits for a key.
    /// </summary>
    internal static class KeybindHub
    {
        public static bool IsOpen { get; private set; }

        public static bool IsCapturing() => IsOpen;

        /// <summary>Escape closes an open popup and is used up; with the popup closed it is left to others.</summary>
        public static bool TryConsumeEscape()
        {
            if (!IsOpen) return false;
            IsOpen = false;
            return true;
        }
    }
}
