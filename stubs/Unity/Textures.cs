// Stands in for the Unity engine: textures, sprites, image loading and the immediate-mode GUI (no drawing).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    /// <summary>A texture's size only; no pixels are kept, uploaded or drawn.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size into the texture (pixels are not decoded); false when the bytes are no PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also decodes JPG data; here such bytes give false and leave the
            // texture's size as it was.
            if (!PngSize(data, out int w, out int h))
                return false;
            tex.Resize(w, h);
            return true;
        }

        internal static bool PngSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24)
                return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i])
                    return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return width > 0 && height > 0;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept; Unity's sprite also holds the texture, rect and pivot,
        /// which this stub ignores.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { name = texture != null ? texture.name : "" };
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool richText;
        public bool wordWrap;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true };
    }

    /// <summary>Immediate-mode labels drawn in OnGUI; the engine stand-in only records their text.</summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        internal static List<string> lastFrame = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text))
                drawn.Add(text);
        }
    }
}
