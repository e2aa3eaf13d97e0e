/*
 * Builds and animates a ribbon mesh that lies along the surface a glue blob is stuck to. Attach
 * creates a child object with its own mesh, renderer and material copy, and sets up the triangle
 * layout. On the first Attach only, it also scans the glue sprite to fill the shared baseline
 * table. The caller then drives Render with the blob's age. Render samples owner.SurfacePoint at
 * 49 evenly spaced parameters, raises a root and a top vertex per sample along the surface normal,
 * and maps each sprite column onto them.
 */
using UnityEngine;
using BoplFixedMath;

namespace BoplArsenal
{
    // A continuous ribbon reads as a coat of glue on the surface rather than a strip of
    // separate decals. Its bend follows the surface the blob stuck to, and its height
    // scales with the blob's effect scale.
    sealed class GlueSurfaceVisual : MonoBehaviour
    {
        /// <summary>
        /// 48 segments give 49 sample columns, and each column has a root and a top vertex, so both
        /// arrays hold 98 entries.
        /// </summary>
        const int Segments = 48;
        /// <summary>
        /// Shared by all instances and set once the baseline table is filled, so only the first
        /// Attach scans the texture.
        /// </summary>
        static bool prepared;
        readonly Vector3[] vertices = new Vector3[(Segments + 1) * 2];
        readonly Vector2[] coordinates = new Vector2[(Segments + 1) * 2];
        // For each of the two animation frames and each segment, the lowest opaque texel row
        // of the glue sprite, so the ribbon starts where the drawn glue starts.
        static readonly float[,] baseline = new float[2, Segments + 1];
        Mesh mesh;
        MeshRenderer ribbon;
        Material material;
        GlueBlob owner;

        internal static GlueSurfaceVisual Attach(GlueBlob owner)
        {
            GameObject target = new GameObject("Glue curved coating");
            target.transform.SetParent(owner.transform, false);
            GlueSurfaceVisual visual = target.AddComponent<GlueSurfaceVisual>();
            visual.owner = owner;
            visual.mesh = new Mesh(); visual.mesh.name = "Continuous adhesive surface"; visual.mesh.MarkDynamic();
            target.AddComponent<MeshFilter>().sharedMesh = visual.mesh;
            visual.ribbon = target.AddComponent<MeshRenderer>();
            visual.material = new Material(ExpansionCatalog.SpriteMaterial);
            visual.material.mainTexture = ExpansionCatalog.GlueEffects[2].texture;
            visual.ribbon.sharedMaterial = visual.material; visual.ribbon.sortingLayerID = ExpansionCatalog.SortingLayer;
            // Three orders above the catalog's base order, so the ribbon draws above renderers at
            // that base order on the same layer.
            visual.ribbon.sortingOrder = ExpansionCatalog.SortingOrder + 3;
            int[] indexes = new int[Segments * 6];
            // Segment i joins root 2i and top 2i+1 to the next pair 2i+2 and 2i+3 with two
            // triangles. For i = 0 the indices are 0,1,2 and 2,1,3.
            for (int i = 0; i < Segments; ++i) { int vertex = i * 2, k = i * 6;
                indexes[k] = vertex; indexes[k+1] = vertex+1; indexes[k+2] = vertex+2;
                indexes[k+3] = vertex+2; indexes[k+4] = vertex+1; indexes[k+5] = vertex+3;
            }
            // Vertices are assigned before triangles because Unity rejects indices beyond the
            // current vertex count. The zeroed vertices only size the mesh until Render fills
            // them.
            visual.mesh.vertices = visual.vertices; visual.mesh.triangles = indexes;
            // Pixels are read from the texture of GlueEffects[2], and each frame's rect comes from
            // entries 2 and 3, so both frames are looked up in that one texture.
            if (!prepared) { Texture2D source = ExpansionCatalog.GlueEffects[2].texture; Color32[] pixels = source.GetPixels32();
                for (int frame = 0; frame < 2; ++frame) { Rect rectangle = ExpansionCatalog.GlueEffects[frame+2].rect;
                    // Columns spread across the rect and are clamped inside it. With a
                    // 33-texel-wide rect, i = 24 gives an x offset of round(32 * 24 / 48) = 16.
                    for (int i = 0; i <= Segments; ++i) { int x = (int)rectangle.x + Mathf.Clamp(Mathf.RoundToInt((rectangle.width-1f)*i/Segments), 0, (int)rectangle.width-1), low = (int)rectangle.y;
                        // Scans upward for the first row where this texel and the one above both
                        // have alpha over 64. If none qualifies, low stays at the rect's bottom
                        // row.
                        for (int y = low; y < rectangle.yMax-1f; ++y)
                            if (pixels[y*source.width+x].a > 64 && pixels[(y+1)*source.width+x].a > 64) { low = y; break; }
                        baseline[frame, i] = low + 0.5f;
                    } } prepared = true; }
            return visual;
        }

        internal void Render(float age, bool visible)
        {
            // Hiding only disables the renderer and leaves the mesh as last built.
            ribbon.enabled = visible; if (!visible) return;
            owner.Ground.UpdateBounds();
            // Frames alternate three times a second: age 0.4 gives (int)1.2 % 2 = 1, the second
            // glue frame.
            int frame = (int)(age*3) % 2; Sprite sprite = ExpansionCatalog.GlueEffects[frame+2]; Rect rect = sprite.rect;
            // The ribbon grows to full height over 0.18 seconds, so at age 0.09 reveal is 0.5.
            float reveal = Mathf.Clamp01(age / 0.18f); float scale = (float)owner.EffectScale;
            for (int i = 0; i <= Segments; ++i) {
                Vec2 point, normal; owner.SurfacePoint((Fix)i / (Fix)Segments, out point, out normal);
                // Roots sit 0.07 times the scale against the normal, tucking the ribbon's base
                // into the surface.
                Vector3 root = (Vector3)point - (Vector3)normal*(0.07f*scale);
                // Height is the column's opaque share. With rect.y 0, height 32 and baseline 8.5,
                // (31.5 - 8.5) / 32 = 0.72, so at scale 1 and full reveal the column is about 0.45
                // units tall.
                float height = 0.62f * scale * reveal * (rect.yMax-0.5f-baseline[frame,i]) / rect.height;
                vertices[i*2] = transform.InverseTransformPoint(root);
                vertices[i*2+1] = transform.InverseTransformPoint(root + (Vector3)normal*height);
                // U runs over texel centres of the current frame's rect. V spans from the column's
                // baseline to the top texel centre, so the transparent rows below the glue are
                // skipped.
                float x = (rect.x + 0.5f + (rect.width-1f)*i/Segments) / sprite.texture.width;
                coordinates[i*2] = new Vector2(x, baseline[frame,i]/sprite.texture.height);
                coordinates[i*2+1] = new Vector2(x, (rect.yMax-0.5f)/sprite.texture.height);
            }
            mesh.vertices = vertices; mesh.uv = coordinates; mesh.RecalculateBounds();
        }

        /// <summary>
        /// Attach created the mesh and material, and destroying the GameObject does not free them,
        /// so they are destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
