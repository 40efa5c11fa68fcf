/*
 * Builds the browser's dark wood and gold look once: colour constants feed textures drawn pixel by
 * pixel (rounded boxes, circles and a solid strip), and those textures become the backgrounds of
 * shared GUIStyles exposed as static properties. EnsureInitialized has to run before any style or
 * texture property is read, because they all stay null until then. Several styles copy
 * GUI.skin.label, so it must be called from inside an OnGUI pass. The rounded textures are small
 * and rely on each style's border RectOffset, so Unity stretches only their middles and the
 * corners keep their shape. DrawPillToggle combines the toggle textures with layout and mouse
 * events to make a themed switch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LobbyBrowser
{
    /// <summary>
    /// Dark Oak and gold visual theme.
    /// Builds GUIStyles and textures lazily, so Unity's IMGUI must be ready before first use.
    /// </summary>
    internal static class OakTheme
    {
        /// <summary>
        /// Colours are given as 0–255 channels and converted by Hex, with alpha last, so the window
        /// background is slightly translucent (248) and the inner section more so (235).
        /// </summary>
        public static readonly Color BgDarkOak = Hex(30, 25, 21, 248);
        public static readonly Color BgInner = Hex(20, 17, 14, 235);
        public static readonly Color BgControl = Hex(43, 36, 30, 255);
        public static readonly Color BgControlHover = Hex(58, 48, 39, 255);
        public static readonly Color BgControlActive = Hex(34, 28, 23, 255);

        /// <summary>
        /// BorderGold outlines the window and any hovered, pressed or selected control;
        /// BorderSubtle outlines resting controls and section boxes.
        /// </summary>
        public static readonly Color BorderGold = Hex(197, 155, 67, 255);
        public static readonly Color BorderSubtle = Hex(70, 58, 46, 255);

        public static readonly Color TextPrimary = Hex(243, 236, 225, 255);
        public static readonly Color TextGold = Hex(229, 193, 106, 255);
        public static readonly Color TextMuted = Hex(168, 156, 142, 255);

        /// <summary>
        /// These shades back the join button's normal, hover and pressed states, and EmeraldNormal
        /// also fills the toggle track when it is on.
        /// </summary>
        public static readonly Color EmeraldNormal = Hex(46, 139, 87, 255);
        public static readonly Color EmeraldHover = Hex(55, 164, 103, 255);
        public static readonly Color EmeraldActive = Hex(35, 109, 67, 255);

        public static readonly Color TabActiveFill = Hex(59, 46, 26, 255);

        /// <summary>
        /// Raised at the start of EnsureInitialized, so every later call returns at once and the
        /// textures are built a single time.
        /// </summary>
        private static bool _initialized;
        private static readonly List<Texture2D> Textures = new List<Texture2D>();

        /// <summary>
        /// All styles stay null until EnsureInitialized has run.
        /// </summary>
        public static GUIStyle WindowStyle { get; private set; }
        public static GUIStyle BannerStyle { get; private set; }
        public static GUIStyle SectionBoxStyle { get; private set; }
        public static GUIStyle RowCardStyle { get; private set; }
        public static GUIStyle TitleStyle { get; private set; }
        public static GUIStyle BadgeStyle { get; private set; }
        public static GUIStyle MutedLabelStyle { get; private set; }
        public static GUIStyle NameLabelStyle { get; private set; }
        public static GUIStyle StatusRightStyle { get; private set; }
        public static GUIStyle TabNormalStyle { get; private set; }
        public static GUIStyle TabSelectedStyle { get; private set; }
        public static GUIStyle ControlBtnStyle { get; private set; }
        public static GUIStyle CloseBtnStyle { get; private set; }
        public static GUIStyle JoinBtnStyle { get; private set; }
        public static GUIStyle ToggleTextStyle { get; private set; }
        public static GUIStyle AvatarInitialStyle { get; private set; }
        public static GUIStyle SubStatusStyle { get; private set; }

        /// <summary>
        /// Textures exposed for direct drawing with GUI.DrawTexture, as DrawPillToggle does with
        /// the toggle ones.
        /// </summary>
        public static Texture2D GoldDividerTex { get; private set; }
        public static Texture2D ShadowTex { get; private set; }
        public static Texture2D AvatarBgTex { get; private set; }
        public static Texture2D ToggleOnTex { get; private set; }
        public static Texture2D ToggleOffTex { get; private set; }
        public static Texture2D ToggleKnobTex { get; private set; }
        public static Texture2D OnlineDotTex { get; private set; }
        public static Texture2D OfflineDotTex { get; private set; }

        public static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            // Each rounded texture keeps its curved corner inside the unstretched slice of its
            // style's border: the window texture is 24×24 with radius 7 and a 2-pixel outline,
            // matched with the 8-pixel borderRect.
            Texture2D bannerTex = MakeRoundedTex(24, 24, 7, BgDarkOak, BorderGold, 2);
            Texture2D sectionTex = MakeRoundedTex(20, 20, 5, BgInner, BorderSubtle, 1);
            Texture2D cardTex = MakeRoundedTex(18, 18, 5, BgControl, BorderSubtle, 1);
            // btnNormalTex, btnHoverTex and btnActiveTex are shared by the tab, control and close
            // button styles.
            Texture2D btnNormalTex = MakeRoundedTex(18, 18, 5, BgControl, BorderSubtle, 1);
            Texture2D btnHoverTex = MakeRoundedTex(18, 18, 5, BgControlHover, BorderGold, 1);
            Texture2D btnActiveTex = MakeRoundedTex(18, 18, 5, BgControlActive, BorderGold, 1);
            Texture2D tabActiveTex = MakeRoundedTex(18, 18, 5, TabActiveFill, BorderGold, 1);
            Texture2D badgeTex = MakeRoundedTex(16, 16, 4, TabActiveFill, BorderGold, 1);
            // Each emerald outline is a lighter tint of its fill, except the pressed state, which
            // is outlined with the normal fill colour.
            Texture2D emerNormalTex = MakeRoundedTex(18, 18, 5, EmeraldNormal, Hex(78, 198, 130, 255), 1);
            Texture2D emerHoverTex = MakeRoundedTex(18, 18, 5, EmeraldHover, Hex(109, 223, 156, 255), 1);
            Texture2D emerActiveTex = MakeRoundedTex(18, 18, 5, EmeraldActive, EmeraldNormal, 1);

            // The gold at alpha 140/255 on a 2×2 solid texture, so a stretched rectangle of any
            // size shows a flat, translucent line.
            GoldDividerTex = MakeSolidTex(new Color(BorderGold.r, BorderGold.g, BorderGold.b, 140f / 255f));
            // A 3-pixel rim at alpha 40 surrounds a darker alpha-120 body, which gives the shadow
            // a softer edge.
            ShadowTex = MakeRoundedTex(32, 32, 10, new Color(0f, 0f, 0f, 120f / 255f),
                new Color(0f, 0f, 0f, 40f / 255f), 3);
            // A 34-pixel disc with a 2-pixel gold ring.
            AvatarBgTex = MakeBorderedCircleTex(34, TabActiveFill, BorderGold, 2f);

            // The track textures are exactly the 42×22 rectangle that DrawPillToggle reserves, and
            // radius 10 against the 11-pixel half height makes the ends nearly semicircular.
            ToggleOnTex = MakeRoundedTex(42, 22, 10, EmeraldNormal, Hex(82, 196, 132, 255), 1);
            ToggleOffTex = MakeRoundedTex(42, 22, 10, Hex(45, 38, 32, 255), BorderSubtle, 1);
            // The 16-pixel knob fits the 16×16 rect that DrawPillToggle draws it into.
            ToggleKnobTex = MakeCircleTex(16, TextPrimary);
            OnlineDotTex = MakeCircleTex(12, Hex(78, 212, 132, 255));
            OfflineDotTex = MakeCircleTex(12, TextMuted);

            // Nine-slice margins: borderRect goes with the 24-pixel window and banner texture, and
            // borderRectSmall with the 16–20 pixel textures whose radius is 4 or 5.
            RectOffset borderRect = new RectOffset(8, 8, 8, 8);
            RectOffset borderRectSmall = new RectOffset(6, 6, 6, 6);

            // The window and the banner share one texture and differ only in padding.
            WindowStyle = new GUIStyle
            {
                normal = { background = bannerTex, textColor = TextPrimary },
                border = borderRect,
                padding = new RectOffset(16, 16, 14, 14)
            };

            BannerStyle = new GUIStyle
            {
                normal = { background = bannerTex, textColor = TextPrimary },
                border = borderRect,
                padding = new RectOffset(14, 14, 8, 8)
            };

            SectionBoxStyle = new GUIStyle
            {
                normal = { background = sectionTex },
                border = borderRectSmall,
                padding = new RectOffset(10, 10, 8, 8)
            };

            RowCardStyle = new GUIStyle
            {
                normal = { background = cardTex },
                border = borderRectSmall,
                padding = new RectOffset(10, 10, 6, 6)
            };

            // Label styles copy GUI.skin.label to keep the skin's font and other settings, then
            // override size, alignment and colour; reading GUI.skin here is what ties
            // initialisation to OnGUI.
            TitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = TextGold }
            };

            BadgeStyle = new GUIStyle
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(5, 5, 5, 5),
                normal = { background = badgeTex, textColor = TextGold }
            };

            MutedLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = TextMuted }
            };

            NameLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = TextPrimary }
            };

            StatusRightStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = TextMuted }
            };

            // The selected tab uses tabActiveTex for both normal and hover, so hovering a selected
            // tab changes nothing, while pressing it still shows btnActiveTex.
            TabNormalStyle = MakeButtonStyle(btnNormalTex, btnHoverTex, btnActiveTex, borderRectSmall,
                TextMuted, 13, FontStyle.Bold);
            TabSelectedStyle = MakeButtonStyle(tabActiveTex, tabActiveTex, btnActiveTex, borderRectSmall,
                TextGold, 13, FontStyle.Bold);
            ControlBtnStyle = MakeButtonStyle(btnNormalTex, btnHoverTex, btnActiveTex, borderRectSmall,
                TextPrimary, 13, FontStyle.Bold);
            // Differs from ControlBtnStyle only in its gold text.
            CloseBtnStyle = MakeButtonStyle(btnNormalTex, btnHoverTex, btnActiveTex, borderRectSmall,
                TextGold, 13, FontStyle.Bold);
            JoinBtnStyle = MakeButtonStyle(emerNormalTex, emerHoverTex, emerActiveTex, borderRectSmall,
                TextPrimary, 13, FontStyle.Bold);

            // Styles the clickable toggle label: it looks like a plain label and its text turns
            // gold on hover. IMGUI ignores a state that has no background, so hover gets a
            // transparent one.
            ToggleTextStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = TextPrimary },
                hover = { background = MakeSolidTex(new Color(0f, 0f, 0f, 0f)), textColor = TextGold }
            };

            AvatarInitialStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = TextGold }
            };

            SubStatusStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = TextMuted }
            };
        }

        /// <summary>
        /// Draws a pill toggle (alternative to Unity's checkbox that follows the theme style).
        /// Returns the new value if the user clicked it.
        /// </summary>
        public static bool DrawPillToggle(bool value, string label)
        {
            // The pill and its label share one horizontal row, so both stay aligned at 22 pixels
            // high.
            GUILayout.BeginHorizontal();
            // During the Layout event this rect is not final, but it is used only for drawing and
            // hit testing, which happen on later events.
            Rect pillRect = GUILayoutUtility.GetRect(42f, 22f,
                GUILayout.Width(42f), GUILayout.Height(22f));

            GUI.DrawTexture(pillRect, value ? ToggleOnTex : ToggleOffTex);
            // When off, the knob sits 3 pixels in from the left; when on, x+22 leaves 42−22−16 = 4
            // pixels on the right. Vertically it sits 3 pixels from the top and bottom of the
            // 22-pixel track.
            float knobX = value ? pillRect.x + 22f : pillRect.x + 3f;
            GUI.DrawTexture(new Rect(knobX, pillRect.y + 3f, 16f, 16f), ToggleKnobTex);

            GUILayout.Space(10f);
            // The label is a button in label style, so clicking the text also flips the value.
            bool labelClicked = GUILayout.Button(label, ToggleTextStyle,
                GUILayout.ExpandWidth(true), GUILayout.Height(22f));
            GUILayout.EndHorizontal();

            // DrawTexture does not react to input, so a click on the pill is detected by hand from
            // the mouse-down position. Consuming the event stops other controls from also handling
            // that click.
            bool pillClicked = Event.current.type == EventType.MouseDown && pillRect.Contains(Event.current.mousePosition);
            if (pillClicked)
            {
                Event.current.Use();
            }

            // Either kind of click returns the inverted value; otherwise the input comes back
            // unchanged, so callers assign the result back on every pass.
            return (pillClicked || labelClicked) ? !value : value;
        }

        private static GUIStyle MakeButtonStyle(Texture2D normal, Texture2D hover, Texture2D active,
            RectOffset border, Color textColor, int fontSize, FontStyle fontStyle)
        {
            // Text colour is the same in all three states, so only the background texture signals
            // hover and press; a GUIStyle built from scratch like this has no padding.
            return new GUIStyle
            {
                fontSize = fontSize,
                fontStyle = fontStyle,
                alignment = TextAnchor.MiddleCenter,
                border = border,
                normal = { background = normal, textColor = textColor },
                hover = { background = hover, textColor = textColor },
                active = { background = active, textColor = textColor }
            };
        }

        /// <summary>
        /// Maps 0–255 byte channels to Unity's 0–1 floats, for example 197 → about 0.773.
        /// </summary>
        private static Color Hex(byte r, byte g, byte b, byte a)
            => new Color(r / 255f, g / 255f, b / 255f, a / 255f);

        private static Texture2D MakeSolidTex(Color color)
        {
            // Point filtering and clamping keep the four identical pixels from blending with
            // anything, so stretching the texture gives one flat colour.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point
            };
            tex.SetPixels(new[] { color, color, color, color });
            tex.Apply();
            Textures.Add(tex);
            return tex;
        }

        private static Texture2D MakeRoundedTex(int width, int height, int radius,
            Color fill, Color border, int borderWidth)
        {
            // Clamping stops bilinear sampling at one edge from picking up pixels from the
            // opposite edge.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            Color clear = new Color(0f, 0f, 0f, 0f);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Distances are measured at pixel centres.
                    float dist = RoundedBoxSignedDistance(x + 0.5f, y + 0.5f, width, height, radius);

                    Color c;
                    // Pixels up to half a pixel outside the shape still get the border colour. On
                    // an 18×18 texture with radius 5 and border 1, pixel (0,0) gives about 1.36
                    // and is clear, (0,9) gives −0.5 and is border, and (1,9) gives −1.5 and is
                    // fill, so the straight edges get a one-pixel outline.
                    if (dist > 0.5f)
                    {
                        c = clear;
                    }
                    else if (dist > -borderWidth)
                    {
                        c = border;
                    }
                    else
                    {
                        c = fill;
                    }

                    tex.SetPixel(x, y, c);
                }
            }

            // Apply uploads the SetPixel changes to the GPU; without it the new pixels would not
            // be drawn.
            tex.Apply();
            Textures.Add(tex);
            return tex;
        }

        private static Texture2D MakeCircleTex(int size, Color color)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            float center = size / 2f;
            // The radius is one pixel less than half the size. For size 12 the centre is 6 and the
            // radius 5, so pixel (0,6) at distance 5.5 is clear while (1,5) at about 4.53 is
            // coloured; edges are hard, with no antialiasing.
            float radius = center - 1f;
            Color clear = new Color(0f, 0f, 0f, 0f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) - center;
                    float dy = (y + 0.5f) - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    tex.SetPixel(x, y, dist <= radius ? color : clear);
                }
            }

            tex.Apply();
            Textures.Add(tex);
            return tex;
        }

        private static Texture2D MakeBorderedCircleTex(int size, Color fill, Color border, float borderWidth)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            float center = size / 2f;
            // For size 34 with width 2, the outer radius is 16.5 and the inner one 14.5. Along the
            // middle row, pixel 0 (about 16.51) is clear, pixels 1 and 2 (about 15.51 and 14.51)
            // form the ring, and pixel 3 starts the fill.
            float outerRadius = center - 0.5f;
            float innerRadius = outerRadius - borderWidth;
            Color clear = new Color(0f, 0f, 0f, 0f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) - center;
                    float dy = (y + 0.5f) - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    Color c;
                    if (dist > outerRadius)
                    {
                        c = clear;
                    }
                    else if (dist > innerRadius)
                    {
                        c = border;
                    }
                    else
                    {
                        c = fill;
                    }

                    tex.SetPixel(x, y, c);
                }
            }

            tex.Apply();
            Textures.Add(tex);
            return tex;
        }

        /// <summary>
        /// Signed distance from a point to the rounded rectangle covering width×height: negative
        /// inside, zero on the outline, positive outside. The box is shrunk by radius on every
        /// side, the distance to that inner box is taken, and radius is then subtracted, which
        /// rounds the corners.
        /// </summary>
        private static float RoundedBoxSignedDistance(float px, float py, float width, float height, float radius)
        {
            float halfW = width / 2f;
            float halfH = height / 2f;

            float dx = Mathf.Abs(px - halfW) - (halfW - radius);
            float dy = Mathf.Abs(py - halfH) - (halfH - radius);

            float outside = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) +
                Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f));
            // Adds the negative distance to the nearest inner-box edge only when the point lies
            // inside the inner box on both axes; otherwise it is zero and the outside term alone
            // counts.
            float inside = Mathf.Min(Mathf.Max(dx, dy), 0f);
            return outside + inside - radius;
        }
    }
}
