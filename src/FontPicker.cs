using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UCHClasses
{
    /// <summary>
    /// Picks the font for the class sheet: the game's own font. The names of all fonts used by the
    /// game's menus are written to the BepInEx log once, and the config value Font can be the
    /// exact name of one of them -- or 'auto' (default) for the font the game uses most, or
    /// 'default' for Unity's plain system font.
    /// </summary>
    internal static class FontPicker
    {
        /// <summary>
        /// Caches the choice so the scan over all Text objects runs only once, unless no font was
        /// found yet.
        /// </summary>
        private static bool done;
        private static Font font;

        internal static Font Get()
        {
            if (done) return font;
            done = true;

            string wanted = Plugin.FontName.Value.Trim();
            if (wanted.ToLowerInvariant() == "default")
            {
                // "default" returns null and leaves done set, so the game's fonts are never
                // scanned.
                return null;
            }

            try
            {
                Dictionary<Font, int> used = new Dictionary<Font, int>();
                foreach (Text t in Resources.FindObjectsOfTypeAll<Text>())
                {
                    if (t != null && t.font != null && t.font.dynamic)
                    {
                        int n;
                        // For a font not seen before n stays 0, so its first use counts 1.
                        used.TryGetValue(t.font, out n);
                        used[t.font] = n + 1;
                    }
                }
                if (used.Count == 0)
                {
                    Plugin.LogVerbose("[Menu] No game font found, using the default font");
                    done = false; // try again later: the game's menu may not be loaded yet
                    return null;
                }
                Plugin.LogVerbose("[Menu] Fonts used by the game: " + string.Join(", ",
                    used.OrderByDescending(u => u.Value).Select(u => u.Key.name + " (" + u.Value + ")").ToArray()));

                if (wanted.Length > 0 && wanted.ToLowerInvariant() != "auto")
                {
                    // The name must match exactly, case included.
                    font = used.Keys.FirstOrDefault(f => f.name == wanted);
                    if (font == null)
                    {
                        Plugin.Log.LogWarning("[Menu] Font '" + wanted + "' not found, using the game's main font instead");
                    }
                }
                if (font == null)
                {
                    // The most used font wins. For a tie the order is stable, so the first one met
                    // in the dictionary is kept.
                    font = used.OrderByDescending(u => u.Value).First().Key;
                }
                Plugin.Log.LogInfo("[Menu] Panel font: " + font.name);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Menu] Could not pick a game font: " + e.Message);
                // After an exception done stays set, so there is no further attempt.
                font = null;
            }
            return font;
        }
    }
}
