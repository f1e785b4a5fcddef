// Stand-in for Unity's immediate-mode GUI (GUI, GUIContent, GUIStyle, GUIStyleState, Font, FontStyle):
// nothing is drawn; each call is recorded (kind, rect, text; a label also its text colour) for the host, and text is measured with a
// fixed advance per character.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
    public static class GUI
    {
        internal static List<Drawn> drawn = new List<Drawn>();
        // Text the host typed (Host.Type); the next TextArea returns it.
        internal static string typed;

        private static void Record(string kind, Rect rect, string text)
        {
            drawn.Add(new Drawn { Kind = kind, Rect = rect, Text = text });
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", position, text); drawn[drawn.Count - 1].Color = style.normal.textColor; }

        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("Label", position, content.text); drawn[drawn.Count - 1].Color = style.normal.textColor; }

        public static void Box(Rect position, string text) { Record("Box", position, text); }

        public static string TextArea(Rect position, string text)
        {
            if (typed != null)
            {
                text = typed;
                typed = null;
            }
            Record("TextArea", position, text);
            return text;
        }

        public static string TextField(Rect position, string text)
        {
            Record("TextField", position, text);
            return text;
        }
    }

    public class GUIContent
    {
        internal string text;

        public GUIContent(string text) { this.text = text; }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public class Font : Object
    {
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor;
    }

    [Serializable]
    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public RectOffset margin = new RectOffset();
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        // Every character advances half the font size; a line is 1.2 font sizes high. Size 0 is the default 13.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            string[] lines = (content.text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * 0.5f * size, lines.Length * 1.2f * size);
        }
    }
}
