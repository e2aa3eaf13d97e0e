/*
 * Draws a directional fan as a pedestal sprite with a rotating head picked from eight views.
 * LoadArt must run first: it cuts the base image and a 4×2 sheet of heads, each cropped to its
 * opaque pixels. Attach puts the base sprite on the given renderer and adds a child renderer for
 * the head, and SetColor gives each fan a head set tinted to its blade colour, cached per colour.
 * Render then chooses the view and wobble from the direction and surface normal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplArsenal
{
    internal sealed class FanVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by all fans, so each colour is tinted and uploaded once; the textures stay cached
        /// for the rest of the session.
        /// </summary>
        private static readonly Dictionary<Color32, Sprite[]> coloredHeads = new Dictionary<Color32, Sprite[]>();
        private SpriteRenderer pedestal, head;
        private Sprite[] heads;

        internal int Facing { get; private set; }
        internal Color32 BladeColor { get; private set; }

        internal static void LoadArt()
        {
            Texture2D baseTexture = Plugin.LoadTexture("fan-base.png");
            Rect baseBounds = OpaqueBounds(baseTexture.GetPixels32(), baseTexture.width,
                new Rect(0, 0, baseTexture.width, baseTexture.height));
            // Pivot at top centre, with a pixels-per-unit that makes the cropped base 1.75 units
            // tall.
            ExpansionCatalog.FanBase = Sprite.Create(baseTexture, baseBounds,
                new Vector2(0.5f, 1f), baseBounds.height / 1.75f, 0, SpriteMeshType.FullRect);

            Texture2D heads = Plugin.LoadTexture("fan-heads.png");
            ExpansionCatalog.FanHeads = new Sprite[8];
            int cellWidth = heads.width / 4, cellHeight = heads.height / 2;
            Color32[] pixels = heads.GetPixels32();
            for (int i = 0; i < 8; i++) {
                // Texture rows start at the bottom, so heads 0 to 3 come from the upper row; head
                // 5 is column 1 of the lower row.
                Rect cell = new Rect((i % 4) * cellWidth, (1 - i / 4) * cellHeight, cellWidth, cellHeight);
                Rect bounds = OpaqueBounds(pixels, heads.width, cell);
                // Each full cell is 4.5 units wide.
                ExpansionCatalog.FanHeads[i] = Sprite.Create(heads, bounds, new Vector2(0.5f, 0.5f),
                    cellWidth / 4.5f, 0, SpriteMeshType.FullRect);
            }
        }

        /// <summary>
        /// Takes pixels with alpha above 64. If none pass, the start values give a rect with zero
        /// or negative size.
        /// </summary>
        private static Rect OpaqueBounds(Color32[] pixels, int width, Rect cell)
        {
            int left = (int)cell.xMax, right = (int)cell.x, bottom = (int)cell.yMax, top = (int)cell.y;
            for (int y = (int)cell.y; y < cell.yMax; y++)
                for (int x = (int)cell.x; x < cell.xMax; x++)
                    if (pixels[y * width + x].a > 64) {
                        left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                        bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
                    }
            return new Rect(left, bottom, right - left + 1, top - bottom + 1);
        }

        internal void SetColor(Color32 color)
        {
            BladeColor = color;
            if (coloredHeads.TryGetValue(color, out heads)) return;
            Texture2D source = ExpansionCatalog.FanHeads[0].texture;
            Color32[] pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) {
                Color32 p = pixels[i];
                // Tint the warm light pixels by the blade colour, keeping their brightness.
                if (p.r > 150 && p.g > 100 && p.r - p.b > 100 && p.g - p.b > 75)
                    pixels[i] = new Color32((byte)(color.r * p.r / 255), (byte)(color.g * p.r / 255), (byte)(color.b * p.r / 255), p.a);
            }
            Texture2D texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            // Upload to the GPU and drop the CPU copy of the pixels.
            texture.Apply(false, true);
            texture.filterMode = source.filterMode;
            heads = new Sprite[8];
            for (int i = 0; i < heads.Length; i++) {
                Sprite original = ExpansionCatalog.FanHeads[i];
                heads[i] = Sprite.Create(texture, original.rect, new Vector2(0.5f, 0.5f),
                    original.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            }
            coloredHeads.Add(color, heads);
        }

        internal static FanVisual Attach(Transform root, SpriteRenderer body, Color32 color)
        {
            FanVisual visual = root.gameObject.AddComponent<FanVisual>();
            visual.pedestal = body;
            visual.SetColor(color);
            body.sprite = ExpansionCatalog.FanBase;
            GameObject rotor = new GameObject("Directional fan head");
            rotor.transform.SetParent(root, false);
            visual.head = rotor.AddComponent<SpriteRenderer>();
            visual.head.sharedMaterial = body.sharedMaterial;
            visual.head.sortingLayerID = body.sortingLayerID;
            visual.head.sortingOrder = body.sortingOrder + 1;
            return visual;
        }

        internal void Render(Vec2 direction, Vec2 normal, float age, bool visible)
        {
            pedestal.enabled = head.enabled = visible;
            if (!visible) return;
            // One of eight head sprites; the small wobble only affects the rendered head.
            float cross = (float)(direction.x * normal.y - direction.y * normal.x);
            float dot = (float)Vec2.Dot(direction, normal);
            float angle = Mathf.Atan2(dot, cross) * Mathf.Rad2Deg;
            int octant = Mathf.RoundToInt(angle / 45f);
            // Octants span −4 to 4 and wrap to 0 to 7, so −4 and 4 both pick head 4.
            Facing = ((octant % 8) + 8) % 8;
            head.sprite = heads[Facing];
            head.transform.localPosition = new Vector3(0, 0.65f
                + Mathf.Sin(age * 42f) * 0.012f, 0);
            // The rest of the angle, at most 22.5° either way, tilts the chosen head, plus a small
            // wobble.
            head.transform.localRotation = Quaternion.Euler(0f, 0f,
                angle - octant * 45 + Mathf.Sin(age * 31f) * 0.5f);
        }
    }
}
