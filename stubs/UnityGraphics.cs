// Stand-in for Unity's drawing: IMGUI (GUI, GUIStyle, Event), GL, textures, sprites, renderers,
// materials, fonts and the UI Text. No pixel is drawn: each frame keeps what was asked of it
// (GUI.Drawn: labels with their rectangles, textures, the GL triangle count) so a host can print it.
// Texture2D.LoadImage reads a PNG's signature and size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps IMGUI and GL calls as text lines in GUI.Drawn and a triangle count, both reset by
    /// BeginFrame, and keeps texture and sprite sizes without any pixel data.
    /// </summary>
    public enum EventType { Layout, Repaint }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineTextureMode { Stretch, Tile }

    public class Event
    {
        public EventType type;
        /// <summary>
        /// This is always a Repaint event here, while in Unity the current event changes during
        /// OnGUI, with Layout passes before Repaint.
        /// </summary>
        public static Event current { get; } = new Event { type = EventType.Repaint };
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>What the last frame drew, one line an item.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>The GL triangles of the last frame.</summary>
        public static int Triangles { get; internal set; }

        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame()
        {
            Drawn.Clear();
            Triangles = 0;
            color = Color.white;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            string font = style != null && style.font != null ? " font " + style.font.name : "";
            string ink = style != null ? " " + style.normal.textColor : "";
            Drawn.Add("label " + position + " \"" + text.Replace("\n", "\\n") + "\"" + font + ink);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            // Here scaleMode and alphaBlend are ignored, while Unity uses them to fit and blend
            // the image.
            Drawn.Add("texture " + image.width + "x" + image.height + " " + position + " " + color);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "texture {0}x{1} {2} uv ({3:F2}, {4:F2}, {5:F2}, {6:F2})",
                image.width, image.height, position, texCoords.x, texCoords.y, texCoords.width, texCoords.height));
        }
    }

    public static class GL
    {
        public const int TRIANGLES = 4;
        private static int vertices;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { vertices = 0; }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { vertices++; }
        public static void End() { GUI.Triangles += vertices / 3; vertices = 0; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// This always returns true here, while Unity returns false when the pass cannot be set.
        /// </summary>
        public bool SetPass(int pass) { return true; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h) { width = w; height = h; }

        /// <summary>
        /// SetPixel and Apply do nothing here, while Unity stores the colour and uploads it on
        /// Apply.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }

        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size of a PNG (from its header); anything else is refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity also loads JPG data, which this stub refuses.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Bounds bounds { get; private set; }
        public Vector2[] vertices { get; private set; }
        public Vector2[] uv { get; private set; }
        public ushort[] triangles { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            float w = rect.width / pixelsPerUnit, h = rect.height / pixelsPerUnit;
            float x0 = -pivot.x * w, y0 = -pivot.y * h;
            return new Sprite
            {
                texture = texture,
                bounds = new Bounds(new Vector3(x0 + w / 2f, y0 + h / 2f, 0f), new Vector3(w, h, 0f)),
                vertices = new[] { new Vector2(x0, y0), new Vector2(x0 + w, y0), new Vector2(x0, y0 + h), new Vector2(x0 + w, y0 + h) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                triangles = new ushort[] { 0, 2, 1, 2, 3, 1 },
            };
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder;
        public int sortingLayerID;
        public Material material;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public LineTextureMode textureMode;
        public Color startColor, endColor;
        public float startWidth, endWidth;
        public bool useWorldSpace;

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, value); }
        }

        public void SetPosition(int index, Vector3 position) { points[index] = position; }

        public Vector3 GetPosition(int index) { return points[index]; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    public class Font : Object
    {
        public bool dynamic;
        public Font(string name, bool dynamic) { this.name = name; this.dynamic = dynamic; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Engine.AllLive<T>().ToArray(); }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = Color.white;
            uint v;
            // Only #RRGGBB is accepted here, while Unity also takes #RGB, #RGBA, #RRGGBBAA and
            // colour names.
            if (html == null || !html.StartsWith("#") || html.Length != 7
                || !uint.TryParse(html.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            color = new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public Font font;
    }
}
