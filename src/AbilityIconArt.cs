/*
 * Cuts ability icons out of packed texture sheets and turns them into sprites matched to a
 * reference sprite, caching each result so every sheet region is sliced only once. Get reads cells
 * from a 4x4 sheet; ForExpansion sends newer kinds to a 2x2 sheet, glue and fan to their own
 * images, and the rest to Get.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplArsenal
{
    internal static class AbilityIconArt
    {
        /// <summary>
        /// Keys 0..15 are 4x4 cells; 100 plus the kind marks icons from the 2x2 sheet.
        /// </summary>
        private static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        private static Texture2D sheet;
        private static Texture2D newPowers;
        private static Sprite fanIcon;
        private static Sprite glueIcon;

        internal static Sprite Get(int cell, Sprite reference)
        {
            Sprite cached;
            if (icons.TryGetValue(cell, out cached)) return cached;
            if (sheet == null) sheet = Plugin.LoadTexture("ability-icons-sheet.png");
            // Cells are numbered row by row from the top-left, while GetPixels counts rows from
            // the bottom: cell 6 is column 2 of the second row from the top, so y = 2 * height.
            int width = sheet.width / 4;
            int height = sheet.height / 4;
            Texture2D icon = new Texture2D(width, height, TextureFormat.RGBA32, false);
            icon.SetPixels(sheet.GetPixels(
                cell % 4 * width,
                (3 - cell / 4) * height,
                width,
                height));
            icon.Apply();
            cached = Plugin.CreateIcon(icon, reference, 0.62f);
            // The intermediate texture is destroyed once CreateIcon has returned.
            Object.Destroy(icon);
            icons.Add(cell, cached);
            return cached;
        }

        internal static Sprite ForExpansion(ExpansionKind kind, Sprite reference)
        {
            // Kinds from Cake on come from a 2x2 sheet, numbered from its top-left corner.
            if (kind >= ExpansionKind.Cake)
            {
                int key = 100 + (int)kind;
                Sprite cached;
                if (icons.TryGetValue(key, out cached)) return cached;
                if (newPowers == null) newPowers = Plugin.LoadTexture("new-power-icons.png");
                // Cake is power 0 (top-left); the next kind is power 1 (top-right), and power 2
                // starts the bottom row.
                int power = (int)kind - (int)ExpansionKind.Cake;
                int width = newPowers.width / 2;
                int height = newPowers.height / 2;
                Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.SetPixels(newPowers.GetPixels(
                    power % 2 * width,
                    (1 - power / 2) * height,
                    width,
                    height));
                texture.Apply();
                cached = Plugin.CreateIcon(texture, reference, 0.66f);
                Object.Destroy(texture);
                icons.Add(key, cached);
                return cached;
            }
            if (kind == ExpansionKind.Glue)
            {
                if (glueIcon == null)
                {
                    Texture2D texture = Plugin.LoadTexture("glue-icon.png");
                    glueIcon = Plugin.CreateIcon(texture, reference, 0.68f);
                    Object.Destroy(texture);
                }
                return glueIcon;
            }
            if (kind == ExpansionKind.Fan)
            {
                if (fanIcon == null)
                {
                    Texture2D texture = Plugin.LoadTexture("fan-icon.png");
                    fanIcon = Plugin.CreateIcon(texture, reference, 0.75f);
                    Object.Destroy(texture);
                }
                return fanIcon;
            }
            // Remaining kinds start at cell 4, the second row of the 4x4 sheet.
            return Get(4 + (int)kind, reference);
        }
    }
}
