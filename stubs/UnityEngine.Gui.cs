/*
 * Stand-in for the Unity engine's immediate-mode GUI: GUI.Label, GUI.DrawTexture with GUI.color,
 * GUIStyle, GUIContent and the white texture. Nothing is rendered. Every label and fill of the
 * current frame is kept in GUI.painted (rect in real pixels, text, colour), so the host's side can
 * read what the plugin drew and where.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize = 13;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        // Without real glyphs the size follows the text's length: an average glyph is about half
        // as wide as the font is high, and a line a little higher than the font.
        public Vector2 CalcSize(GUIContent content)
        {
            int n = content != null && content.text != null ? content.text.Length : 0;
            return new Vector2(n * fontSize * 0.5f, fontSize * 1.3f);
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    // One label (text set) or fill (text null) as painted.
    public struct Painted
    {
        public Rect rect;
        public string text;
        public Color color;
    }

    public static class GUI
    {
        public static Color color = Color.white;

        private static readonly List<Painted> _painted = new List<Painted>();
        private static int _frame = -1;

        // Host side: what this frame has painted so far, empty before its first paint.
        public static IList<Painted> painted => _frame == Time.frameCount ? _painted : new List<Painted>();

        public static void Label(Rect position, string text, GUIStyle style)
            => Keep(position, text ?? "", style != null ? style.normal.textColor : color);

        public static void DrawTexture(Rect position, Texture2D image) => Keep(position, null, color);

        private static void Keep(Rect rect, string text, Color c)
        {
            // A new frame starts a new list.
            if (_frame != Time.frameCount) { _painted.Clear(); _frame = Time.frameCount; }
            _painted.Add(new Painted { rect = rect, text = text, color = c });
        }
    }
}
