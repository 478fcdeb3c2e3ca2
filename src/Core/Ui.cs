/*
 * Shared IMGUI helpers for the navigation menu, the HUD and the overview panel. Layout is done in
 * virtual units, 1080 to the screen's height, and painted at real pixels: Fill, Border, Lbl and
 * Line take virtual rects and points and multiply them by PxScale, which PrepareDraw sets once a
 * frame together with the font sizes of the shared styles (in real pixels). Also here: the mouse
 * in virtual units, the cursor state, the game's on-screen tip, distance and speed text, and the
 * projection of universe positions to GUI pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EveNavD.Core
{
    public static class Ui
    {
        // Real pixels per virtual unit for the current draw.
        public static float PxScale = 1f;
        // Time.frameCount of the last left click taken by a GUI.
        public static int LastClickFrame;
        // True while a panel holds the pointer; set by the plugin that owns the panel.
        public static Func<bool> PointerBlock;

        private const float VirtualHeight = 1080f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Declared before the styles, whose initializers register their font size at scale 1.
        private static readonly Dictionary<GUIStyle, int> _baseFont = new Dictionary<GUIStyle, int>();

        public static readonly GUIStyle StyleTitle = Style(16, TextAnchor.MiddleLeft, new Color(0.90f, 0.96f, 1f, 1f));
        public static readonly GUIStyle StyleLabel = Style(13, TextAnchor.MiddleLeft, new Color(0.80f, 0.88f, 0.95f, 1f));
        public static readonly GUIStyle StyleLabelRight = Style(13, TextAnchor.MiddleRight, new Color(0.80f, 0.88f, 0.95f, 1f));
        public static readonly GUIStyle StyleLabelActive = Style(13, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.45f, 1f));
        public static readonly GUIStyle StyleItem = Style(14, TextAnchor.MiddleLeft, new Color(0.85f, 0.92f, 1f, 1f));
        public static readonly GUIStyle StyleItemHover = Style(14, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 1f));
        public static readonly GUIStyle StyleItemDisabled = Style(14, TextAnchor.MiddleLeft, new Color(0.50f, 0.55f, 0.60f, 0.80f));
        public static readonly GUIStyle StyleHint = Style(11, TextAnchor.MiddleCenter, new Color(0.65f, 0.75f, 0.85f, 0.85f));
        public static readonly GUIStyle StyleHintLeft = Style(11, TextAnchor.MiddleLeft, new Color(0.65f, 0.75f, 0.85f, 0.85f));
        public static readonly GUIStyle StyleHintRight = Style(11, TextAnchor.MiddleRight, new Color(0.65f, 0.75f, 0.85f, 0.85f));
        public static readonly GUIStyle StyleInput = Style(16, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 1f));

        private static GUIStyle Style(int fontSize, TextAnchor alignment, Color color)
        {
            var s = new GUIStyle { fontSize = fontSize, alignment = alignment };
            s.normal.textColor = color;
            _baseFont[s] = fontSize;
            return s;
        }

        // Real pixels per virtual unit on this screen, e.g. 2 on a 2160-pixel-high screen.
        public static float CurrentScale() => Screen.height / VirtualHeight;

        public static void PrepareDraw(float scale)
        {
            PxScale = scale;
            // Fonts are sized in real pixels, so they grow with the screen as the rects do.
            foreach (KeyValuePair<GUIStyle, int> kv in _baseFont)
                kv.Key.fontSize = Math.Max(1, (int)Math.Round(kv.Value * scale));
        }

        // The mouse in GUI coordinates (y down), in virtual units.
        public static Vector2 MouseToVirtual(float scale)
            => new Vector2(Input.mousePosition.x / scale, (Screen.height - Input.mousePosition.y) / scale);

        public static bool CursorFree => Cursor.lockState != CursorLockMode.Locked;

        public static void Tip(string s) => UIRealtimeTip.Popup(s);

        private static Rect ToPx(Rect r) => new Rect(r.x * PxScale, r.y * PxScale, r.width * PxScale, r.height * PxScale);

        public static void Fill(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(ToPx(r), Texture2D.whiteTexture);
            GUI.color = old;
        }

        // A one-unit frame drawn inside the rect.
        public static void Border(Rect r, Color c)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), c);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
            Fill(new Rect(r.x, r.y, 1f, r.height), c);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
        }

        public static void Lbl(Rect r, string text, GUIStyle style) => GUI.Label(ToPx(r), text, style);

        // IMGUI has no thin lines at an angle, so a line is a row of squares as wide as the line,
        // one per width of its length.
        public static void Line(Vector2 a, Vector2 b, Color c, float thick)
        {
            Vector2 d = b - a;
            int n = Math.Max(1, (int)Math.Ceiling(d.magnitude / thick));
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = a + d * ((float)i / n);
                Fill(new Rect(p.x - thick * 0.5f, p.y - thick * 0.5f, thick, thick), c);
            }
        }

        public static string FmtDist(double u)
        {
            if (Math.Abs(u) < 1000d) return u.ToString("0", Inv) + " m";
            return (u / 1000d).ToString("0.0", Inv) + " km";
        }

        public static string FmtSpeed(double s) => FmtDist(s) + "/s";

        // Preset labels: 250 m, 1 km, 100 km; a range nudged off the presets keeps its decimals,
        // e.g. 1.25 km.
        public static string FmtPreset(double u)
        {
            if (u < 1000d) return u.ToString("0", Inv) + " m";
            return (u / 1000d).ToString("0.##", Inv) + " km";
        }

        // An average glyph is a little over half as wide as the font is high.
        public static float EstimateTextWidth(string s, float fontSize) => (s != null ? s.Length : 0) * fontSize * 0.55f;

        // Universe position to GUI pixels (y down) as the game's camera sees it: into the
        // floating-origin frame, then through the camera. pixRadius is the apparent radius of a
        // body of uRadius there; false for a point behind the camera.
        public static bool ProjectUPos(VectorLF3 upos, double uRadius, Camera cam, float halfFovTan, float screenH,
            out Vector2 guiPoint, out float pixRadius)
        {
            guiPoint = Vector2.zero;
            pixRadius = 0f;
            GameData data = GameMain.data;
            if (data == null || cam == null) return false;
            VectorLF3 rel = Maths.QInvRotateLF(data.relativeRot, upos - data.relativePos);
            Vector3 sp = cam.WorldToScreenPoint(new Vector3((float)rel.x, (float)rel.y, (float)rel.z));
            if (sp.z <= 0f) return false;
            guiPoint = new Vector2(sp.x, screenH - sp.y);
            pixRadius = (float)(uRadius / (sp.z * halfFovTan) * screenH * 0.5);
            return true;
        }
    }
}
