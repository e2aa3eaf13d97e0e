/*
 * Spawns short-lived ice platforms on the water surface below a contact point by cloning a hidden
 * prefab that is built once. Each clone registers with the simulation updater in Awake and adds
 * itself to a shared static list. Create uses that list to limit the blocks per owner, and
 * ResetForLevel uses it to clear every block. The sprite is an already loaded asset named IceBlock
 * if one exists. Otherwise it is raw pixels read from a game data file and checked against a hash,
 * and failing that, the catalog's first element sprite. Blocks last five seconds, shrinking and
 * fading over the last half second.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
    public sealed class WaterIcePlatform : MonoUpdatable
    {
        static GameObject prefab;
        /// <summary>
        /// Shared by every block; insertion order is creation order, so the first match for an
        /// owner is that owner's oldest block.
        /// </summary>
        static readonly List<WaterIcePlatform> active = new List<WaterIcePlatform>();
        public int Owner;
        Fix age;
        Fix originalScale;
        DPhysicsRoundedRect shape;
        SpriteRenderer image;

        public override void Init() { originalScale = shape.Scale; }
        void Awake()
        {
            Updater.RegisterUpdatable(this);
            shape = GetComponent<DPhysicsRoundedRect>();
            image = GetComponent<SpriteRenderer>();
            active.Add(this);
        }
        static Sprite IceSprite()
        {
            var native = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(x => x.name == "IceBlock");
            if (native != null) return native;
            try
            {
                // Holds 406 × 544 RGBA32 pixels at four bytes each, which is 883,456 bytes.
                byte[] data = new byte[406 * 544 * 4];
                using (FileStream file = File.OpenRead(Path.Combine(Application.dataPath, "sharedassets27.assets.resS")))
                {
                    file.Position = 3523744;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full; a zero-byte read means the file ended early.
                    for (int total = 0; total < data.Length;)
                    {
                        int read = file.Read(data, total, data.Length - total);
                        if (read == 0) throw new EndOfStreamException("Native ice texture is incomplete.");
                        total += read;
                    }
                }
                // If the bytes do not match the expected SHA-256, this throws
                // InvalidDataException, and the catch below switches to the fallback sprite.
                using (SHA256 hasher = SHA256.Create())
                    if (BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "") != "CF76D084129CB6F2BBD3B5B4AC17D4E8742ECFBA0B3DCFD2B85C811E8B3416DE")
                        throw new InvalidDataException("Native ice texture differs from Bopl Battle 2.5.1.");
                var texture = new Texture2D(406, 544, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(data);
                // Builds no mipmaps and marks the texture no longer readable, which drops its
                // CPU-side pixel copy.
                texture.Apply(false, true);
                texture.filterMode = FilterMode.Bilinear;
                // At 64 pixels per unit, the sprite is about 6.34 by 8.5 world units, pivoted at
                // its centre.
                return Sprite.Create(texture, new Rect(0, 0, 406, 544), new Vector2(.5f, .5f), 64);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException)
            {
                Plugin.Log.LogWarning("Native ice artwork unavailable; using the mod ice artwork: " + exception.Message);
                return ExpansionCatalog.Elements[0];
            }
        }
        static void EnsurePrefab()
        {
            if (prefab != null) return;
            prefab = new GameObject("Bopl Shift temporary water ice");
            // The prefab stays inactive, so the components added to it do not run Awake and the
            // prefab itself never registers or joins the active list.
            prefab.SetActive(false);
            prefab.layer = LayerMask.NameToLayer("wall");
            Sprite sprite = IceSprite();
            // Sizes whichever sprite was chosen to 5.7 by 1.3 world units; for the 6.34-unit-wide
            // native sprite, the x scale is about 0.9.
            prefab.transform.localScale = new Vector3(5.7f / sprite.bounds.size.x, 1.3f / sprite.bounds.size.y, 1);
            prefab.AddComponent<FixTransform>();
            var view = prefab.AddComponent<SpriteRenderer>();
            view.sprite = sprite; view.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            view.sortingLayerID = ExpansionCatalog.SortingLayer; view.sortingOrder = ExpansionCatalog.SortingOrder - 1;
            var rect = prefab.AddComponent<DPhysicsRoundedRect>();
            // Half-extents of 2.5 by 0.3 plus a 0.35 radius give a 5.7 by 1.3 collider, matching
            // the sprite size.
            rect.HierarchyNumber = 1; rect.SetExtents(new Vec2((Fix)2.5m, (Fix)0.3m)); rect.radius = (Fix)0.35m;
            var body = prefab.AddComponent<BoplBody>();
            body.HierarchyNumber = 2; body.gravityScale = Fix.Zero; body.momentOfInertia = Fix.Zero;
            // Mass is set through reflection, by field name, together with zero gravity and
            // inertia.
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(body, Fix.Zero);
            var platform = prefab.AddComponent<StickyRoundedRectangle>();
            platform.HierarchyNumber = 3; platform.platformType = PlatformType.glass;
            prefab.AddComponent<ShakablePlatform>().HierarchyNumber = 4;
            var ice = prefab.AddComponent<WaterIcePlatform>(); ice.HierarchyNumber = 5;
            UnityEngine.Object.DontDestroyOnLoad(prefab); prefab.hideFlags = HideFlags.DontSave;
        }
        internal static void Create(Vec2 contact, Fix scale, int owner)
        {
            EnsurePrefab();
            // Raises the block by its scaled half-extent so that it rests on the water line.
            Vec2 position = new Vec2(contact.x, SceneBounds.WaterHeight + (Fix)0.3m * scale);
            var block = FixTransform.InstantiateFixed(prefab, position).GetComponent<WaterIcePlatform>();
            block.Owner = owner; block.shape.Scale = scale;
            block.gameObject.hideFlags = HideFlags.None;
            SceneManager.MoveGameObjectToScene(block.gameObject, SceneManager.GetActiveScene());
            // Because the clone is inactive until this point, Awake runs here and adds the new
            // block to the list before the owner check below.
            block.gameObject.SetActive(true);
            var old = active.Where(x => x != null && !x.IsDestroyed && x.Owner == owner).ToArray();
            // The new block is counted, so a fifth block for one owner destroys that owner's
            // oldest, leaving four.
            if (old.Length > 4) Updater.DestroyFix(old[0].gameObject);
            ExpansionVfx.Burst(ExpansionKind.Ice, position + Vec2.up * scale, .4f);
        }
        public override void UpdateSim(Fix delta)
        {
            // When the player time scale is zero, the block stops ageing.
            delta *= GameTime.PlayerTimeScale;
            if (delta <= Fix.Zero) return;
            age += delta;
            if (age >= (Fix)5L) { Updater.DestroyFix(gameObject); return; }
            if (age > (Fix)4.5m)
            {
                // Runs from 1 to 0 over the last half second; at age 4.75, scale and alpha are
                // both halved, and scale never drops below 0.05.
                Fix remaining = ((Fix)5L - age) / (Fix)0.5m;
                shape.Scale = Fix.Max((Fix)0.05m, originalScale * remaining);
                image.color = new Color(1, 1, 1, (float)remaining);
            }
            // Bounds are refreshed every tick so collisions follow the shrinking scale.
            GetComponent<StickyRoundedRectangle>().UpdateBounds();
        }
        public override void OnDestroyUpdatable() { active.Remove(this); }
        void OnDestroy() { active.Remove(this); }
        internal static void ResetForLevel()
        {
            // Each block is deactivated first, so it disappears at once even though Destroy is
            // deferred.
            foreach (var block in active.ToArray())
                if (block != null) { block.gameObject.SetActive(false); UnityEngine.Object.Destroy(block.gameObject); }
            active.Clear();
        }
    }
}
