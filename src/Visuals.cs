// The Visuals class: shared visual helpers. DotSprite (a soft
// round disc) and Line (a straight line, textured with an own
// rope drawing when there is one) are made here once; Art(name)
// picks up a PNG dropped into the textures folder next to the
// DLL (or next to the DLL itself) and returns null when there
// is no such file.
using System.Collections.Generic;
using UnityEngine;
namespace UCHClasses
{
    // Shared little visuals: a soft round dot, and a rope line
    // between two points.
    internal static class Visuals
    {
        /// <summary>
        /// Built once on first use and then shared by every dot, so all dots point at the same
        /// texture.
        /// </summary>
        private static Sprite dot;
        private static Material lineMaterial;
        /// <summary>
        /// Set only when a rope drawing was found while the shared material was made; from then on
        /// every line uses the drawing's look.
        /// </summary>
        private static bool ropeDrawn;
        /// <summary>
        /// Holds null results as well, so a missing file is looked for only once and not again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> art
            = new Dictionary<string, Sprite>();
        private static Sprite DotSprite()
        {
            if (dot == null)
            {
                Texture2D texture = new Texture2D(32, 32,
                    TextureFormat.RGBA32, false);
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // Distance from the centre in radii: 0 at (16,16), 1 on the edge, for
                        // example 8 pixels away gives 0.5.
                        float distance = Vector2.Distance(
                            new Vector2(x, y), new Vector2(16f, 16f)) / 16f;
                        // Fully opaque out to 0.85 of the radius, then fading to 0 at the edge; at
                        // 0.925 the opacity is (1 - 0.925) / 0.15 = 0.5.
                        float opacity = distance < 0.85f ? 1f
                            : distance < 1f ? (1f - distance) / 0.15f
                            : 0f;
                        texture.SetPixel(x, y,
                            new Color(1f, 1f, 1f, opacity));
                    }
                }
                // Apply uploads the SetPixel changes; without it the sprite would show the texture
                // as it was before.
                texture.Apply();
                // 32 pixels per unit makes the disc one world unit wide, so the transform scale in
                // Dot equals its diameter.
                dot = Sprite.Create(texture,
                    new Rect(0f, 0f, 32f, 32f),
                    new Vector2(0.5f, 0.5f), 32f);
            }
            return dot;
        }
        // Make a straight line (the grapple rope) between two points:
        // the own rope drawing where there is one,
        // plain color otherwise.
        internal static LineRenderer Line(Character like,
            Color color, float width)
        {
            GameObject lineObject = new GameObject("UCHClasses_Line");
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            // The material is made once and shared by every line, so the rope lookup happens only
            // the first time.
            if (lineMaterial == null)
            {
                lineMaterial = new Material(Shader.Find("Sprites/Default"));
                Sprite ropeSprite = Art("rope");
                if (ropeSprite != null)
                {
                    lineMaterial.mainTexture = ropeSprite.texture;
                    ropeDrawn = true;
                }
            }
            line.material = lineMaterial;
            // With a rope drawing the caller's color and width are overridden, so the drawing
            // shows in its own colors and at a fixed width.
            if (ropeDrawn)
            {
                color = Color.white;
                width = 0.3f;
                line.textureMode = LineTextureMode.Stretch;
            }
            line.startColor = line.endColor = color;
            line.startWidth = line.endWidth = width;
            line.positionCount = 2;
            line.useWorldSpace = true;
            // Copying the character's layer and placing the line one step below its sprite draws
            // the rope just behind that character.
            SpriteRenderer skin = like != null
                ? like.GetComponentInChildren<SpriteRenderer>() : null;
            if (skin != null)
            {
                lineObject.layer = skin.gameObject.layer;
                line.sortingLayerID = skin.sortingLayerID;
                line.sortingOrder = skin.sortingOrder - 1;
            }
            return line;
        }
        // Load an own drawing from the textures folder next
        // to the DLL, for example textures/rope.png; returns
        // null when there is nothing so the built-in one is used.
        // Cached, so each drawing is only loaded once.
        internal static Sprite Art(string name)
        {
            Sprite cached;
            if (art.TryGetValue(name, out cached)) return cached;
            Sprite result = null;
            try
            {
                // If the assembly location gives no directory, the current folder is searched
                // instead.
                string folder = System.IO.Path.GetDirectoryName(
                    typeof(Visuals).Assembly.Location) ?? ".";
                string file = System.IO.Path.Combine(
                    System.IO.Path.Combine(folder, "textures"), name + ".png");
                // The textures subfolder takes precedence; a file lying next to the DLL is only
                // used when the subfolder has none.
                if (!System.IO.File.Exists(file))
                    file = System.IO.Path.Combine(folder, name + ".png");
                if (System.IO.File.Exists(file))
                {
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // image it reads.
                    Texture2D texture = new Texture2D(2, 2,
                        TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture,
                        System.IO.File.ReadAllBytes(file)))
                    {
                        // Clamp keeps the edge pixels from repeating onto the opposite side when
                        // the sprite is stretched.
                        texture.wrapMode = TextureWrapMode.Clamp;
                        // Pixels per unit equal to the longer side make any drawing one world unit
                        // across, for example 64x32 becomes 1 x 0.5 units.
                        result = Sprite.Create(texture,
                            new Rect(0f, 0f, texture.width,
                                texture.height),
                            new Vector2(0.5f, 0.5f),
                            Mathf.Max(texture.width,
                                texture.height));
                        Plugin.Log.LogInfo("[Art] Own drawing loaded: "
                            + name + ".png (" + texture.width
                            + " x " + texture.height + ")");
                    }
                }
            }
            catch (System.Exception e)
            {
                // A broken or unreadable file only logs a warning; the null result is still cached
                // below.
                Plugin.Log.LogWarning("[Art] Could not load " + name
                    + ".png: " + e.Message);
            }
            // Written even when the result is null, so a failed or missing drawing is never tried
            // again.
            art[name] = result;
            return result;
        }
        // Make a soft round dot that follows the level (not the player).
        // artName: optional own drawing from the textures folder;
        // shown in white in its own colors, the soft disc otherwise.
        internal static GameObject Dot(Character like, Vector3 position,
            Color color, float diameter, string artName = null)
        {
            GameObject dotObject = new GameObject("UCHClasses_Dot");
            dotObject.transform.position = position;
            // Because the sprites are one unit wide, this scale makes the dot exactly diameter
            // world units across.
            dotObject.transform.localScale = new Vector3(diameter, diameter, 1f);
            SpriteRenderer renderer = dotObject.AddComponent<SpriteRenderer>();
            Sprite artSprite = artName != null ? Art(artName) : null;
            renderer.sprite = artSprite != null ? artSprite : DotSprite();
            // A custom drawing is tinted white so its own colors show; the white disc takes on the
            // requested color.
            renderer.color = artSprite != null ? Color.white : color;
            SpriteRenderer skin = like != null
                ? like.GetComponentInChildren<SpriteRenderer>() : null;
            if (skin != null)
            {
                dotObject.layer = skin.gameObject.layer;
                renderer.sortingLayerID = skin.sortingLayerID;
                renderer.sortingOrder = skin.sortingOrder - 1;
            }
            return dotObject;
        }
    }
}
