/*
 * Cuts ability icon sprites out of a 4x4 sheet and caches each by cell index. Expansion kinds take
 * cells from that sheet, except the fan, which gets its own texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplArsenal
{
    internal static class AbilityIconArt
    {
        private static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        private static Texture2D sheet;
        private static Sprite fanIcon;

        internal static Sprite Get(int cell, Sprite reference)
        {
            Sprite existing;
            if (icons.TryGetValue(cell, out existing)) return existing;
            if (sheet == null) sheet = Plugin.LoadTexture("ability-icons-sheet.png");
            int width = sheet.width / 4, height = sheet.height / 4;
            var itemTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Cells count row by row from the top, but GetPixels counts rows from the bottom,
            // hence 3 - cell / 4. Cell 6 reads column 2 and bottom row 2, which is the second row
            // from the top.
            itemTexture.SetPixels(sheet.GetPixels(cell % 4 * width, (3 - cell / 4) * height, width, height));
            itemTexture.Apply();
            var icon = Plugin.CreateIcon(itemTexture, reference, 0.62f);
            Object.Destroy(itemTexture);
            // The cache is keyed only by cell, so reference affects only the first sprite made for
            // each cell.
            icons.Add(cell, icon);
            return icon;
        }

        internal static Sprite ForExpansion(ExpansionKind kind, Sprite reference)
        {
            if (kind == ExpansionKind.Fan)
            {
                if (fanIcon == null)
                {
                    var texture = Plugin.LoadTexture("fan-icon.png");
                    fanIcon = Plugin.CreateIcon(texture, reference, 0.75f);
                    Object.Destroy(texture);
                }
                return fanIcon;
            }
            // Non-fan kinds start at cell 4, the second row of the sheet.
            return Get(4 + (int)kind, reference);
        }
    }
}
