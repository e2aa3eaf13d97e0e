/*
 * Spawns temporary ice platforms on the water surface that last five seconds and shrink and fade
 * during the final half second. One hidden template, built on first use, carries the sprite,
 * collision shape, body, sticky platform and this component. Create clones the template at a
 * contact point, scales it and caps each owner's live platforms. Each instance registers with
 * Updater and joins a static list, which ResetForLevel empties. IceSprite prefers a loaded game
 * sprite, then a checked copy read from the game's asset file, then a mod sprite.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

public sealed class WaterIcePlatform : MonoUpdatable
{
    /// <summary>
    /// Live platforms in the order they were added. Create relies on that order to choose which one
    /// to remove.
    /// </summary>
    static readonly List<WaterIcePlatform> active = new();
    static GameObject prefab;
    public int Owner;
    BoplFixedMath.Fix age;
    /// <summary>
    /// The full scale captured in Init, used as the base for the fade-out shrink.
    /// </summary>
    BoplFixedMath.Fix originalScale;
    DPhysicsRoundedRect shape;
    SpriteRenderer image;

    public override void Init() => originalScale = shape.Scale;

    void Awake()
    {
        Updater.RegisterUpdatable(this);
        shape = GetComponent<DPhysicsRoundedRect>();
        image = GetComponent<SpriteRenderer>();
        active.Add(this);
    }

    static Sprite IceSprite()
    {
        // A loaded sprite with this name wins, and then no file is read.
        var native = Resources.FindObjectsOfTypeAll<Sprite>()
            .FirstOrDefault(x => x.name == "IceBlock");
        if (native != null)
        {
            return native;
        }
        try
        {
            // Bopl 2.5.1's sharedassets27 m_StreamData range, rgba32, 406x544.
            var data = new byte[883456];
            using (var stream = File.OpenRead(Path.Combine(Application.dataPath, "sharedassets27.assets.resS")))
            {
                stream.Position = 3523744;
                // Read may return fewer bytes than asked for, so it loops until the buffer is
                // full. A zero read means the file ended early.
                for (int offset = 0; offset < data.Length;)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0)
                    {
                        throw new EndOfStreamException("Native ice texture is incomplete.");
                    }
                    offset += read;
                }
            }
            using (var sha = SHA256.Create())
            {
                var hash = string.Concat(sha.ComputeHash(data).Select(x => x.ToString("X2")));
                // The bytes are used only when their SHA-256 digest matches this value exactly.
                if (hash != "CF76D084129CB6F2BBD3B5B4AC17D4E8742ECFBA0B3DCFD2B85C811E8B3416DE")
                {
                    throw new InvalidDataException("Native ice texture differs from Bopl Battle 2.5.1.");
                }
            }
            var texture = new Texture2D(406, 544, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(data);
            // Builds no mipmaps and releases the CPU copy after upload, so the texture can no
            // longer be read from script.
            texture.Apply(false, true);
            texture.filterMode = FilterMode.Bilinear;
            // Centred pivot at 64 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, 406, 544), new Vector2(0.5f, 0.5f), 64f);
        }
        catch (System.Exception ex) when (ex is IOException || ex is InvalidDataException)
        {
            // On an IOException, including EndOfStreamException, or a digest that does not match,
            // the first mod element sprite is used instead.
            Plugin.Log.LogWarning("Native ice artwork unavailable; using the mod ice artwork: " + ex.Message);
            return ExpansionCatalog.Elements[0];
        }
    }

    static void EnsurePrefab()
    {
        if (prefab != null)
        {
            return;
        }
        prefab = new GameObject("Bopl Shift temporary water ice");
        // Deactivated before any component is added, so Awake never runs on the template. The
        // template therefore never registers with Updater or joins the list.
        prefab.SetActive(false);
        prefab.layer = LayerMask.NameToLayer("wall");
        var sprite = IceSprite();
        // Stretches the sprite to 5.7 by 1.3 units, which is twice extent plus radius on each
        // axis: 2 × (2.5 + 0.35) and 2 × (0.3 + 0.35).
        prefab.transform.localScale = new Vector3(5.7f / sprite.bounds.size.x, 1.3f / sprite.bounds.size.y, 1f);
        prefab.AddComponent<FixTransform>();
        var image = prefab.AddComponent<SpriteRenderer>();
        image.sprite = sprite;
        image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
        image.sortingLayerID = ExpansionCatalog.SortingLayer;
        image.sortingOrder = ExpansionCatalog.SortingOrder - 1;
        var shape = prefab.AddComponent<DPhysicsRoundedRect>();
        shape.HierarchyNumber = 1;
        shape.SetExtents(new Vec2((BoplFixedMath.Fix)2.5m, (BoplFixedMath.Fix)0.3m));
        shape.radius = (BoplFixedMath.Fix)0.35m;
        var body = prefab.AddComponent<BoplBody>();
        body.HierarchyNumber = 2;
        body.gravityScale = BoplFixedMath.Fix.Zero;
        body.momentOfInertia = (BoplFixedMath.Fix)20;
        AccessTools.Field(typeof(BoplBody), "mass").SetValue(body, (BoplFixedMath.Fix)20);
        var platform = prefab.AddComponent<StickyRoundedRectangle>();
        platform.HierarchyNumber = 3;
        platform.platformType = PlatformType.SOLID;
        prefab.AddComponent<ShakablePlatform>().HierarchyNumber = 4;
        prefab.AddComponent<WaterIcePlatform>().HierarchyNumber = 5;
        // The template survives scene loads and is excluded from saving. Clones clear these flags
        // and move into the active scene so they belong to the level.
        Object.DontDestroyOnLoad(prefab);
        prefab.hideFlags = HideFlags.DontSave;
    }

    internal static void Create(Vec2 contact, BoplFixedMath.Fix scale, int owner)
    {
        EnsurePrefab();
        // Raises the centre by the vertical extent times the scale, for example 0.6 above the
        // water at scale 2.
        var position = new Vec2(contact.x, SceneBounds.WaterHeight + (BoplFixedMath.Fix)0.3m * scale);
        var instance = FixTransform.InstantiateFixed(prefab, position).GetComponent<WaterIcePlatform>();
        instance.Owner = owner;
        instance.shape.Scale = scale;
        instance.gameObject.hideFlags = HideFlags.None;
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
            instance.gameObject, UnityEngine.SceneManagement.SceneManager.GetActiveScene());
        instance.gameObject.SetActive(true);
        var existing = active.Where(x => x != null && !x.IsDestroyed && x.Owner == owner).ToArray();
        // When five or more live platforms of this owner are listed, the earliest listed one is
        // destroyed.
        if (existing.Length > 4)
        {
            Updater.DestroyFix(existing[0].gameObject);
        }
        ExpansionVfx.Burst(ExpansionKind.Ice, position + Vec2.up * scale, 0.4f);
    }

    public override void UpdateSim(BoplFixedMath.Fix delta)
    {
        // A time scale of zero pauses both ageing and the fade.
        delta *= GameTime.PlayerTimeScale;
        if (delta <= BoplFixedMath.Fix.Zero)
        {
            return;
        }
        age += delta;
        if (age >= (BoplFixedMath.Fix)5)
        {
            Updater.DestroyFix(gameObject);
            return;
        }
        // During the last half second, remaining falls from 1 to 0. At age 4.75 it is 0.5, which
        // halves both scale and alpha; the scale never drops below 0.05.
        if (age > (BoplFixedMath.Fix)4.5m)
        {
            var remaining = ((BoplFixedMath.Fix)5 - age) / (BoplFixedMath.Fix)0.5m;
            shape.Scale = BoplFixedMath.Fix.Max((BoplFixedMath.Fix)0.05m, originalScale * remaining);
            image.color = new Color(1, 1, 1, (float)remaining);
        }
        // Bounds are refreshed every step so that scale changes reach the platform.
        GetComponent<StickyRoundedRectangle>().UpdateBounds();
    }

    public override void OnDestroyUpdatable() => active.Remove(this);
    void OnDestroy() => active.Remove(this);

    internal static void ResetForLevel()
    {
        foreach (var ice in active.ToArray())
        {
            if (ice != null)
            {
                // Deactivated first because Destroy is deferred to the end of the frame. A copy of
                // the list is walked so removals cannot disturb the loop.
                ice.gameObject.SetActive(false);
                Object.Destroy(ice.gameObject);
            }
        }
        active.Clear();
    }
}
