/*
 * Builds player-colored copies of sprite frames by recoloring selected pixels with the material's
 * shadow color, keeping one cached set per color.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BoplArsenal;

// Pixel art whose player colors come from the material's _ShadowColor
// shader property.
internal sealed class ExpansionArt
{
    internal Texture2D Sheet;
    internal Sprite[] Frames;
    /// <summary>
    /// Only the first BodyFrameCount frames are tinted; the rest of the cloned array still points
    /// at the shared original sprites.
    /// </summary>
    internal int BodyFrameCount = 4;
    internal Sprite Icon;
    internal bool FixedMaterial;
    internal bool TintButton;
    internal bool TintYellowBody;
    internal bool TintCyanBody;
    readonly Dictionary<Color32, Sprite[]> tinted = new Dictionary<Color32, Sprite[]>();

    internal Sprite[] ForPlayer(Material playerMaterial)
    {
        if (FixedMaterial) return Frames;
        Sprite[] cached;
        Color color = playerMaterial.GetColor("_ShadowColor");
        // Keyed by the 8-bit color, so shadow colors that round to the same bytes share one cached
        // set.
        Color32 key = color;
        if (tinted.TryGetValue(key, out cached)) return cached;

        cached = (Sprite[])Frames.Clone();
        for (int frame = 0; frame < BodyFrameCount; frame++)
        {
            Rect rect = Frames[frame].rect;
            // The sheet must be CPU-readable for GetPixels.
            Color[] pixels = Sheet.GetPixels(
                (int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Tint only the paint pixels; all other pixels keep
                // their own colors.
                bool paint = pixel.r > 0.65f && pixel.g > 0.6f && pixel.b < 0.45f;
                // By default strongly green pixels are body; TintButton uses yellow paint instead,
                // and the other flags add yellow or cyan pixels.
                bool body = TintButton ? paint : pixel.g > pixel.r + 0.35f && pixel.g > pixel.b + 0.35f;
                body |= TintYellowBody && paint;
                body |= TintCyanBody && pixel.g > 0.5f && pixel.b > 0.5f && pixel.r < 0.45f;
                if (!body) continue;
                // Keep the original shading as the brightness of the tint.
                float strength = TintButton ? Mathf.Max(pixel.r, pixel.g) : pixel.g;
                pixels[i] = new Color(
                    color.r * strength,
                    color.g * strength,
                    color.b * strength,
                    pixel.a);
            }
            Texture2D texture = new Texture2D((int)rect.width, (int)rect.height,
                TextureFormat.RGBA32, false);
            texture.SetPixels(pixels);
            // Uploads without mipmaps and frees the CPU copy, so these textures cannot be read
            // back.
            texture.Apply(false, true);
            texture.filterMode = FilterMode.Bilinear;
            cached[frame] = Sprite.Create(texture, new Rect(0, 0, rect.width, rect.height),
                new Vector2(0.5f, 0.5f), Frames[frame].pixelsPerUnit);
        }
        tinted.Add(key, cached);
        return cached;
    }
}
