using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace UCHClasses
{
    /// <summary>
    /// Finished panel graphics: a panel.png in a 'textures' folder next to the mod's .dll (or
    /// directly next to it), drawn with nine-slice scaling so any image size works. The corners
    /// scale with the panel width, the sides and the centre are stretched between them; if the
    /// panel is smaller than corner + corner, the corners shrink to half of it.
    ///
    /// The only important requirement of the image: the decoration is drawn on a fully
    /// TRANSPARENT background. An image without an alpha channel is still accepted, but its
    /// background is drawn around the decoration too.
    ///
    /// Optional panel.txt next to the image (all lines are optional):
    ///   border = 60        width/height of a corner in image pixels
    ///   padding = 22       distance between the border and the text
    ///   title_color        "#RRGGBB" of the title
    ///   header_color       color of the group lines above title, swap table, party and hint
    ///   text_color         color of the player rows (a player's own name overwrites it in its own color)
    ///   line_color         color of the dividing lines and the top line
    ///   hint_color         color of the last line
    /// Without panel.png everything is drawn with the built-in rounded panel.
    /// </summary>
    internal static class PanelSkin
    {
        /// <summary>
        /// Set before loading so a failed load is not retried on every draw.
        /// </summary>
        private static bool loaded;

        /// <summary>Corner size in image pixels.</summary>
        internal static float Border { get; private set; } = 60f;
        internal static float Padding { get; private set; } = 22f;

        internal static Texture2D Texture { get; private set; }
        internal static bool HasTexture { get { Load(); return Texture != null; } }

        internal static Color TitleColor { get; private set; } = new Color(1f, 0.82f, 0.25f);
        internal static Color HeaderColor { get; private set; } = new Color(0.75f, 0.78f, 0.9f);
        internal static Color TextColor { get; private set; } = Color.white;
        internal static Color LineColor { get; private set; } = new Color(0.95f, 0.95f, 0.9f);
        internal static Color HintColor { get; private set; } = new Color(0.65f, 0.65f, 0.7f);

        private static string Find(string file)
        {
            string dir = Path.GetDirectoryName(typeof(PanelSkin).Assembly.Location) ?? ".";
            // The 'textures' folder is checked first, then the folder of the .dll.
            string p = Path.Combine(Path.Combine(dir, "textures"), file);
            if (File.Exists(p)) return p;
            p = Path.Combine(dir, file);
            return File.Exists(p) ? p : null;
        }

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                string txt = Find("panel.txt");
                // Settings are read before the image, so they apply even without panel.png and the
                // log line below shows the parsed values.
                if (txt != null) ReadSettings(txt);

                string png = Find("panel.png");
                if (png == null)
                {
                    Plugin.LogVerbose("[Menu] No panel.png found, using the built-in panel");
                    return;
                }
                // The 2 x 2 size is only a placeholder; LoadImage resizes the texture to the
                // image.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!t.LoadImage(File.ReadAllBytes(png)))
                {
                    Plugin.Log.LogWarning("[Menu] panel.png could not be read, using the built-in panel");
                    return;
                }
                t.filterMode = FilterMode.Bilinear;
                // Clamp stops bilinear filtering at the outer edges from sampling the opposite
                // side of the image.
                t.wrapMode = TextureWrapMode.Clamp;
                Texture = t;
                Plugin.Log.LogInfo("[Menu] Custom panel loaded: " + t.width + " x " + t.height
                                   + ", border " + Border + ", padding " + Padding);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Menu] Could not load the custom panel: " + e.Message);
            }
        }

        private static void ReadSettings(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines starting with '#' or without '=' are skipped. Keys are case-sensitive, and
                // unknown keys are ignored.
                if (line.StartsWith("#") || eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "border": Border = Number(val, Border); break;
                    case "padding": Padding = Number(val, Padding); break;
                    case "title_color": TitleColor = Hex(val, TitleColor); break;
                    case "header_color": HeaderColor = Hex(val, HeaderColor); break;
                    case "text_color": TextColor = Hex(val, TextColor); break;
                    case "line_color": LineColor = Hex(val, LineColor); break;
                    case "hint_color": HintColor = Hex(val, HintColor); break;
                }
            }
        }

        private static float Number(string s, float fallback)
        {
            float v;
            // Invariant culture, so "60.5" parses the same on every system locale. An unreadable
            // value keeps the previous one.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        private static Color Hex(string s, Color fallback)
        {
            Color c;
            // The '#' is optional: "FFD040" and "#FFD040" give the same color.
            return ColorUtility.TryParseHtmlString(s.StartsWith("#") ? s : "#" + s, out c) ? c : fallback;
        }

        /// <summary>Draws the panel onto the given rectangle (nine-slice).</summary>
        internal static void Draw(Rect box)
        {
            // Only valid when HasTexture is true: t is used without a null check.
            Texture2D t = Texture;
            // Example: a 600 px wide panel with a 300 px image gives unit 2, so border 60 becomes
            // a 120 px corner.
            float unit = box.width / t.width; // screen pixels per image pixel
            // The corner is capped at half the width and half the height: a 200 px tall panel
            // limits it to 100.
            float cSize = Mathf.Min(Border * unit, box.width / 2f, box.height / 2f);
            // Border as a fraction of the image, e.g. 60 / 300 = 0.2. The cap of 0.5 keeps the two
            // corner regions from overlapping.
            float uSide = Mathf.Clamp(Border / t.width, 0f, 0.5f);
            float vSide = Mathf.Clamp(Border / t.height, 0f, 0.5f);

            // Rounded to whole pixels so neighbouring slices share edges without gaps or overlaps.
            float x0 = Mathf.Round(box.x), x1 = Mathf.Round(box.x + cSize),
                  x2 = Mathf.Round(box.xMax - cSize), x3 = Mathf.Round(box.xMax);
            float y0 = Mathf.Round(box.y), y1 = Mathf.Round(box.y + cSize),
                  y2 = Mathf.Round(box.yMax - cSize), y3 = Mathf.Round(box.yMax);
            float[] X = { x0, x1, x2, x3 };
            float[] Y = { y0, y1, y2, y3 };
            float[] U = { 0f, uSide, 1f - uSide, 1f };       // texture coords are bottom-left based
            // V runs from 1 down to 0 because GUI y grows downward while texture v grows upward.
            float[] V = { 1f, 1f - vSide, vSide, 0f };

            for (int row = 0; row < 3; row++)                // rows top to bottom
            {
                for (int col = 0; col < 3; col++)
                {
                    Rect dr = Rect.MinMaxRect(X[col], Y[row], X[col + 1], Y[row + 1]);
                    // When the corners take half the panel, the middle slices have no size and are
                    // skipped.
                    if (dr.width <= 0f || dr.height <= 0f) continue;
                    Rect sr = new Rect(U[col], V[row + 1], U[col + 1] - U[col], V[row] - V[row + 1]);
                    // Alpha blending lets the transparent background of the image show what lies
                    // behind it.
                    GUI.DrawTextureWithTexCoords(dr, t, sr, true);
                }
            }
        }
    }
}
