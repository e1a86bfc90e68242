/*
 * Draws the marker arrow sprite from a 64 by 64 distance field on the first read of Sprite, and
 * returns that same cached sprite to every marker afterwards.
 */
using UnityEngine;

namespace BondedCompanion.UI
{
    /// <summary>
    /// The arrow above a companion: a triangle with a dark rim around a light body.
    /// </summary>
    /// <remarks>
    /// Drawn in code rather than loaded from an asset bundle. The sprite is grey, so the
    /// Image's colour tints it.
    /// </remarks>
    internal static class MarkerArrow
    {
        /// <summary>
        /// The cached sprite, created by the Sprite getter on first use.
        /// </summary>
        private static Sprite s_sprite;

        public static Sprite Sprite
        {
            get
            {
                if (s_sprite == null)
                {
                    s_sprite = Make();
                }
                return s_sprite;
            }
        }

        /// <summary>
        /// Draws a triangle with a flat top and its point below from a distance field that is
        /// positive inside; g scales the slanted sides to a true edge distance so the outline
        /// keeps the same width all the way around.
        /// </summary>
        private static Sprite Make()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Color[] pixels = new Color[size * size];
            float g = 1f / Mathf.Sqrt(1f + 0.6153846f * 0.6153846f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to the range -1 to 1, so x = 0 gives about -0.98
                    // and x = 63 about 0.98. Texture row 0 is the bottom, so v grows upward.
                    float u = (x + .5f) / size * 2f - 1f;
                    float v = (y + .5f) / size * 2f - 1f;
                    // The slanted sides meet at v = -0.75, which is the point; at the top edge, v
                    // = 0.55, the half-width is 0.6153846 × 1.3 = 0.8.
                    float sdf = Mathf.Min(0.55f - v,  // flat top edge
                        (0.6153846f * (v + 0.75f) - Mathf.Abs(u)) * g); // the two slanted sides
                    // Coverage with a soft outer edge; the shade runs from dark at the rim to light inside.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.07f, -.021f, sdf));
                    // The fill ramps from the shape's edge to 0.042 inside it, so the dark rim
                    // spans sdf values from about -0.07 to 0.042 and the body is full white.
                    float fill = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .042f, sdf));
                    float l = Mathf.Lerp(.12f, 1f, fill);
                    pixels[y * size + x] = new Color(l, l, l, a);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f), 100f);
            // The sprite and its texture are both flagged, so unused-asset unloading leaves them
            // in place while the cached reference is held.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
