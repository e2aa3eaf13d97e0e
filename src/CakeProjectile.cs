/*
 * Flies a thrown cake under the game's fixed-point physics and grabs what it touches: other
 * players (slime forms are first turned back into bodies), projectiles, ability pickups and mines.
 * It carries them at a fixed offset until it breaks on a wall, another cake, a sticky surface, the
 * time limit or the level bounds. Harmony prefixes tie this into the simulation: before each
 * DetPhysics.Simulate every live cake pins its cargo in place, held players, slimes and mines skip
 * their own updates, and contacts involving a cake are routed to Hit. The static active list is
 * shared by these patches and by Held. Reset empties it together with the per-tick candidate
 * cache. CakeFrostingVisual separately draws a curved frosting ribbon along a CakeSurface patch.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal;

/// <summary>
/// Draws a ribbon mesh of Segments quads that follows a patch curve, rebuilt each frame. The index
/// buffer is fixed at creation; only positions, UVs and colours change.
/// </summary>
internal sealed class CakeFrostingVisual : MonoBehaviour
{
    private const int Segments = 48;
    /// <summary>
    /// 98 = (Segments + 1) * 2: each of the 49 sample points along the patch gives one inner and
    /// one outer vertex.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[98];

    private readonly Vector2[] uv = new Vector2[98];

    private readonly Color32[] colors = new Color32[98];
    private CakeSurface.Patch patch;
    private Mesh mesh;
    private MeshRenderer renderer;
    private Material material;
    /// <summary>
    /// Shared by every frosting instance and cut only once, on the first Create.
    /// </summary>
    private static Sprite strip;

    internal static CakeFrostingVisual Create(CakeSurface.Patch patch)
    {
        if (strip == null)
        {
            Sprite source = ExpansionCatalog.Art(ExpansionKind.Cake).Frames[5];
            // Trims the source frame to its opaque pixels so the ribbon texture does not include
            // empty margins.
            Rect bounds = FanVisual.OpaqueBounds(source.texture.GetPixels32(), source.texture.width, source.rect);
            strip = Sprite.Create(source.texture, bounds, new(.5f, .5f), bounds.width / 8f);
        }
        GameObject holder = new("Cake curved frosting");
        holder.transform.SetParent(patch.Owner.transform, false);
        CakeFrostingVisual visual = holder.AddComponent<CakeFrostingVisual>();
        visual.patch = patch;
        visual.mesh = new();
        visual.mesh.MarkDynamic();
        holder.AddComponent<MeshFilter>().sharedMesh = visual.mesh;
        visual.renderer = holder.AddComponent<MeshRenderer>();
        visual.material = new(ExpansionCatalog.SpriteMaterial) { mainTexture = strip.texture };
        visual.renderer.sharedMaterial = visual.material;
        visual.renderer.sortingLayerID = ExpansionCatalog.SortingLayer;
        visual.renderer.sortingOrder = ExpansionCatalog.SortingOrder + 2;
        // Quad i uses vertices 2i to 2i+3 as two triangles that share the edge 2i+1 to 2i+2; for i
        // = 0 that gives (0,1,2) and (2,1,3).
        int[] triangles = new int[Segments * 6];
        for (int i = 0; i < Segments; i++)
        {
            int vertex = i * 2;
            int triangle = i * 6;
            triangles[triangle] = vertex;
            triangles[triangle + 1] = vertex + 1;
            triangles[triangle + 2] = vertex + 2;
            triangles[triangle + 3] = vertex + 2;
            triangles[triangle + 4] = vertex + 1;
            triangles[triangle + 5] = vertex + 3;
        }
        // Vertices go in before triangles because Unity rejects indices that point past the
        // current vertex count.
        visual.mesh.vertices = visual.vertices;
        visual.mesh.triangles = triangles;
        return visual;
    }

    private void LateUpdate()
    {
        // A copy made with its platform has no patch: it removes itself.
        if (patch == null) { Destroy(gameObject); return; }
        // Hidden while the owner or its ground is gone, inactive or has rr disabled, or while the
        // patch time is not yet positive.
        bool visible = patch.Owner != null && GlueRigid.Valid(patch.Owner.Ground) && patch.Owner.Ground.gameObject.activeInHierarchy &&
                       patch.Owner.Ground.rr.enabled && patch.Time > Fix.Zero;
        renderer.enabled = visible;
        if (!visible)
        {
            return;
        }

        // Refreshes the ground's bounds before the curve is sampled from it.
        patch.Owner.Ground.UpdateBounds();
        Rect frame = strip.rect;
        float scale = (float)patch.Scale;
        // Fades in over the first half unit of patch time: Time 0.25 gives 255 * 0.5 = 127.5, cast
        // to 127; from 0.5 on, alpha is 255.
        byte alpha = (byte)(255f * Mathf.Clamp01((float)patch.Time * 2f));
        for (int i = 0; i <= Segments; i++)
        {
            // t runs from 0 to 1 inclusive in steps of 1/48, so the last sample lands on the end
            // of the patch.
            CakeSurface.Point(patch, (Fix)i / (Fix)Segments, out Vec2 surface, out Vec2 normal);
            // The root sits 0.07 * scale inside the surface and the tip 0.5 * scale beyond it.
            // Both are converted into this object's local space because the mesh is drawn under
            // its transform.
            Vector3 root = (Vector3)surface - (Vector3)normal * (.07f * scale);
            vertices[i * 2] = transform.InverseTransformPoint(root);
            vertices[i * 2 + 1] = transform.InverseTransformPoint(root + (Vector3)normal * (.5f * scale));
            // U spans texel centres, half a pixel in from each edge of the frame, so sampling
            // never bleeds into neighbouring pixels; V uses the bottom and top rows the same way.
            float u = (frame.x + .5f + (frame.width - 1f) * i / Segments) / strip.texture.width;
            uv[i * 2] = new(u, (frame.y + .5f) / strip.texture.height);
            uv[i * 2 + 1] = new(u, (frame.yMax - .5f) / strip.texture.height);
            colors[i * 2] = colors[i * 2 + 1] = new(255, 255, 255, alpha);
        }

        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.colors32 = colors;
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// The mesh and material were made for this instance alone, so they are destroyed with it.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }
        if (this.material != null)
        {
            Destroy(this.material);
        }
    }
}

public sealed class CakeProjectile : MonoUpdatable, ICollisionCallback
{
    private static GameObject? prefab;
    /// <summary>
    /// Every cake between Awake and destruction; Held and every Harmony patch below scan this list.
    /// </summary>
    private static readonly List<CakeProjectile> active = new();
    private static readonly List<MonoUpdatable> candidates = new();
    /// <summary>
    /// Tick of the last rebuild of candidates; -1 forces a rebuild on the next call.
    /// </summary>
    private static int candidateTick = -1;

    /// <summary>
    /// Returns the cached list if it was built this simulation tick, so many cakes share one pass
    /// over Updater.updatables per tick. Only live player and Bopl bodies are kept.
    /// </summary>
    private static List<MonoUpdatable> Candidates()
    {
        if (candidateTick == Updater.SimulationTicks) return candidates;
        candidateTick = Updater.SimulationTicks;
        candidates.Clear();
        foreach (MonoUpdatable updatable in Updater.updatables)
        {
            if (updatable == null || updatable.IsDestroyed) continue;
            if (updatable is PlayerBody || updatable is BoplBody) candidates.Add(updatable);
        }
        return candidates;
    }
    private BoplBody? body;
    private DPhysicsBox? shape;
    private SpriteRenderer? image;
    private readonly List<Cargo> cargo = new();
    private readonly HashSet<GameObject> caught = new();
    private Fix age;
    private bool spent;
    public int Owner;

    public override void Init() { }

    /// <summary>
    /// Builds the hidden template once and keeps it across scene loads; Fire copies it.
    /// </summary>
    private static void Template()
    {
        if (prefab != null) return;
        prefab = new("Shift throwable cake");
        // The template is made inactive before any component is added, so CakeProjectile.Awake
        // never runs on it and it never joins Updater or the active list.
        prefab.SetActive(false);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<FixTransform>();
        DPhysicsBox box = prefab.AddComponent<DPhysicsBox>();
        box.HierarchyNumber = 1;
        box.SetExtents(new((Fix).55m, (Fix)1.4m));
        BoplBody body = prefab.AddComponent<BoplBody>();
        body.HierarchyNumber = 2;
        body.gravityScale = Fix.One;
        body.airFriction01 = Fix.One;
        // The mass field is written by reflection.
        AccessTools.Field(typeof(BoplBody), "mass").SetValue(body, (Fix)2L);
        Item item = prefab.AddComponent<Item>();
        item.nrOfClonesWhenDuplicated = 1;
        item.duplicate_spacing = (Fix)3L;
        Projectile projectile = prefab.AddComponent<Projectile>();
        projectile.HierarchyNumber = 3;
        projectile.IgnitesExplosives = false;
        prefab.AddComponent<SpriteRenderer>();
        prefab.AddComponent<CakeProjectile>().HierarchyNumber = 4;
        DontDestroyOnLoad(prefab);
        // DontSave keeps the template out of saved scenes; Fire resets hideFlags on each copy.
        prefab.hideFlags = HideFlags.DontSave;
    }

    /// <summary>
    /// Copies the template at the given point, stamps the owner on Item and Projectile, sets start
    /// velocity with a spin of 2, places the copy in the active scene and only then activates it.
    /// </summary>
    internal static void Fire(int owner, Vec2 at, Vec2 velocity, Fix scale)
    {
        Template();
        CakeProjectile instance = FixTransform.InstantiateFixed(prefab!, at).GetComponent<CakeProjectile>();
        instance.Owner = owner;
        instance.gameObject.hideFlags = HideFlags.None;
        instance.shape!.Scale = scale;
        instance.GetComponent<Item>().OwnerId = owner;
        instance.GetComponent<Projectile>().PlayerOwnerId = owner;
        instance.body!.StartVelocity = velocity;
        instance.body.StartAngularVelocity = (Fix)2L;
        SceneManager.MoveGameObjectToScene(instance.gameObject, SceneManager.GetActiveScene());
        instance.gameObject.SetActive(true);
    }

    /// <summary>
    /// Registers with Updater and the collision callback, sets up the sprite, and joins active so
    /// Held and the patches can find this cake.
    /// </summary>
    private void Awake()
    {
        Updater.RegisterUpdatable(this);
        body = GetComponent<BoplBody>();
        shape = GetComponent<DPhysicsBox>();
        image = GetComponent<SpriteRenderer>();
        image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
        image.sprite = ExpansionCatalog.Art(ExpansionKind.Cake).Frames[0];
        image.sortingLayerID = ExpansionCatalog.SortingLayer;
        image.sortingOrder = ExpansionCatalog.SortingOrder + 2;
        shape.RegisterCollisionCallback(this);
        active.Add(this);
    }

    /// <summary>
    /// Order each tick: freeze check, lifetime and bounds, wall raycast, sweep of nearby bodies,
    /// then the cargo timers. Any break returns at once, so a broken cake does no more work.
    /// </summary>
    public override void UpdateSim(Fix delta)
    {
        if (spent || !body!.HasBeenInitialized) return;
        // Time is scaled by the player time scale; a zero or negative step skips the tick, so age
        // and the cargo timers stand still.
        delta *= GameTime.PlayerTimeScale;
        if (delta <= Fix.Zero) return;
        LivingStatus? status = GetComponent<LivingStatus>();
        // While frozen the cake lets go of all cargo every tick, and its age does not advance.
        if (status != null && status.FreezeRemaining > Fix.Zero)
        {
            ReleaseAll();
            return;
        }
        age += delta;
        // Breaks without coating after 12 units of age, outside the projectile bounds, or below
        // the water line on non-space levels.
        if (age > (Fix)12L || ProjectileBounds.Outside(body!.position) ||
            (!Constants.isSpaceLevel && body.position.y < SceneBounds.WaterHeight))
        {
            Break(false);
            return;
        }

        Vec2 movement = body.velocity;
        Fix distance = Vec2.Magnitude(movement) * delta;
        if (distance > Fix.Zero)
        {
            // The ray covers this tick's travel plus a 0.6 * scale margin: at speed 12 and delta
            // 0.05 the distance is 0.6, so at scale 1 the ray is 1.2 long.
            RaycastInformation wall = DetPhysics.Get().RaycastToClosestRoundedRect(body.position, Vec2.NormalizedSafe(movement), distance + (Fix).6m * shape!.Scale);
            // A portal between the cake and the wall lets the cake pass instead of breaking.
            if (wall && !PortalGate.Find(body.position, Vec2.NormalizedSafe(movement), wall.nearDist, shape.Scale, null, out _, out _))
            {
                // Moves the cake to 0.1 short of the hit, never backwards because of the Max with
                // zero, so the coat is placed at the wall.
                body.position += Vec2.NormalizedSafe(movement) * Fix.Max(Fix.Zero, wall.nearDist - (Fix).1m);
                Break(true);
                return;
            }
        }


        foreach (MonoUpdatable update in Candidates())
        {
            if (update == null || update.IsDestroyed || !update.gameObject.activeInHierarchy || update.gameObject == gameObject) continue;
            PlayerBody? player = update as PlayerBody;
            BoplBody? other = update as BoplBody;
            PlacedGadget? gadget = other == null ? null : other.GetComponent<PlacedGadget>();
            // Only players, or bodies that are projectiles, ability pickups or mines, are tested.
            if (player == null && (other == null || !ExpansionActors.IsProjectile(other) && other.GetComponent<DynamicAbilityPickup>() == null && (gadget == null || gadget.Kind != ExpansionKind.Mine))) continue;
            IPhysicsCollider? target = update.GetComponent<IPhysicsCollider>();
            if (target == null || !target.enabled || !target.initHasBeenCalled) continue;
            Vec2 at = player == null ? other!.position : player.position;
            // The sweep uses relative velocity and a radius of 1.25 * scale plus the target's
            // radius. Zero relative speed falls back to the right direction so the division is
            // avoided.
            Vec2 separation = movement - (player == null ? other!.velocity : player.Velocity);
            Fix speed = Vec2.Magnitude(separation);
            if (PortalMath.Hit(body.position, speed == Fix.Zero ? Vec2.right : separation / speed, at, (Fix)1.25m * shape!.Scale + ExpansionActors.Radius(target), speed * delta, out _) &&
                ExpansionActors.ClearPath(body.position, at, target)) Hit(update.gameObject);
        }
        // Iterates a copy because Release removes entries; only player entries time out, after the
        // 0.65 set in Hit, while items stay until the cake breaks.
        foreach (Cargo entry in cargo.ToArray())
        {
            entry.Time -= delta;
            if (entry.Player != null && entry.Time <= Fix.Zero) Release(entry);
        }
    }
    /// <summary>
    /// Dispatch order matters. Non-molotov shots and glue blobs handle the hit themselves. Two
    /// cakes both break uncoated with a burst at their midpoint. A full cargo of 24 ignores the
    /// hit. A sticky surface breaks the cake with a coat. Anything else is grabbed if it qualifies.
    /// </summary>
    internal void Hit(GameObject target)
    {
        // Objects this cake has already grabbed are never grabbed again, and portal gates are
        // ignored.
        if (spent || target == null || target == gameObject || caught.Contains(target) || target.GetComponent<PortalGate>() != null) return;
        ExpansionShot? shot = target.GetComponent<ExpansionShot>();
        if (shot != null && shot.Kind != ExpansionKind.Molotov)
        {
            shot.Hit(gameObject);
            return;
        }
        GlueBlob? blob = target.GetComponent<GlueBlob>();
        if (blob != null)
        {
            blob.Hit(gameObject);
            return;
        }
        CakeProjectile? cake = target.GetComponent<CakeProjectile>();
        if (cake != null)
        {
            if (cake.spent) return;
            Vec2 at = (body!.position + cake.body!.position) / (Fix)2L;
            Break(false);
            cake.Break(false);
            ExpansionVfx.Burst(ExpansionKind.Cake, at, .65f);
            AbilityAudio.Play("molotov-break", .35f, 1.5f);
            return;
        }
        if (cargo.Count >= 24) return;

        StickyRoundedRectangle? surface = target.GetComponent<StickyRoundedRectangle>();
        if (surface != null)
        {
            Break(true);
            return;
        }
        SlimeController? form = ExpansionActors.Slime(target);
        PlayerBody? player = null;
        BoplBody? item = target.GetComponent<BoplBody>();
        // A slime form of another living player, unless it is a bounce ball, is turned back into
        // its body at the mimic's position, or the cake's position, then ungrounded and grabbed as
        // that player.
        if (form != null && target.GetComponent<BounceBall>() == null)
        {
            if (form.playerNumber == Owner) return;
            Player? owner = PlayerHandler.Get().GetPlayer(form.playerNumber);
            if (owner == null || !owner.IsAlive) return;
            PlayerBody? mimic = target.GetComponent<PlayerBody>();
            Vec2 at = mimic == null ? body!.position : mimic.position;
            form = ExpansionActors.ReturnToBody(target);
            if (form == null) return;
            player = form.GetComponent<PlayerBody>();
            player.position = at;
            PlayerPhysics? physics = form.GetComponent<PlayerPhysics>();
            if (physics != null) physics.UnGround(true, false);
            target = form.gameObject;
            item = null;
        }
        else
        {
            // Items are skipped if uninitialized, held by a player, already carried by any cake,
            // or tied to a balloon.
            if (item == null || !item.HasBeenInitialized || item.IsBeingHeld() || Held(item) || item.GetComponent<BalloonAttachment>() != null) return;
            IPhysicsCollider? collider = item.GetComponent<IPhysicsCollider>();
            if (collider == null || collider.IsComposite()) return;
            PlacedGadget? gadget = item.GetComponent<PlacedGadget>();
            // Mines are taken only if LaunchMine accepts the launch; other items need a positive
            // inverse mass, so immovable ones are skipped.
            if (gadget != null && !gadget.LaunchMine(body!.velocity, Owner)) return;
            if (gadget == null && item.InverseMass <= Fix.Zero) return;
            GlueHold.Detach(item);
        }

        // The offset keeps the direction from the cake but is clipped to 2 * scale: a target 3
        // units to the right at scale 1 gets offset (2, 0).
        Vec2 anchor = player == null ? item!.position : player.position;
        Cargo entry = new()
        {
            Player = player,
            Item = item,
            Time = (Fix).65m,
            Offset = Vec2.NormalizedSafe(anchor - body!.position) * Fix.Min(Vec2.Distance(anchor, body.position), (Fix)2L * shape!.Scale),
            Mass = item == null ? Fix.Zero : item.InverseMass,
            Scale = item == null ? Fix.One : item.GetComponent<IPhysicsCollider>().Scale
        };
        cargo.Add(entry);
        caught.Add(target);
        if (item != null)
        {
            // The original inverse mass is kept in entry.Mass. A non-negative one is zeroed so the
            // item acts immovable while carried; a negative one is left as it is.
            if (entry.Mass >= Fix.Zero) item.InverseMass = Fix.Zero;
            item.velocity = Vec2.zero;
        }
    }

    /// <summary>
    /// Runs before each physics step through FollowCargo. It drops cargo whose object is gone or
    /// inactive, otherwise pins each entry at the cake's position plus its offset with zero
    /// velocity and pushes the new positions into the physics shapes.
    /// </summary>
    private void Follow()
    {
        if (spent || !body!.HasBeenInitialized) return;
        foreach (Cargo entry in cargo.ToArray())
        {
            GameObject? owner = entry.Player != null ? entry.Player.gameObject : entry.Item == null ? null : entry.Item.gameObject;
            if (owner == null || !owner.activeInHierarchy ||
                entry.Item != null && entry.Item.IsDestroyed || entry.Player != null && entry.Player.IsDestroyed)
            {
                Release(entry);
                continue;
            }
            Vec2 at = body.position + entry.Offset;
            if (entry.Player != null)
            {
                entry.Player.position = at;
                entry.Player.selfImposedVelocity = Vec2.zero;
                entry.Player.externalVelocity = Vec2.zero;
            }
            else
            {
                IPhysicsCollider collider = entry.Item!.GetComponent<IPhysicsCollider>();
                // Keeps the stored inverse mass in step with any change in the item's collider
                // scale since the last step, so Release restores a matching mass.
                entry.Mass = ExpansionMath.RescaleMass(entry.Mass, entry.Scale, collider.Scale);
                entry.Scale = collider.Scale;
                entry.Item.InverseMass = entry.Mass < Fix.Zero ? entry.Mass : Fix.Zero;
                entry.Item.position = at;
                entry.Item.velocity = Vec2.zero;
                entry.Item.angularVelocity = Fix.Zero;
            }
            IPhysicsCollider? physics = owner.GetComponent<IPhysicsCollider>();
            if (physics != null && physics.initHasBeenCalled) physics.UpdatePhysicsPositions();
        }
    }
    /// <summary>
    /// Players and items leave with the cake's velocity, or zero if the cake is gone. A frozen item
    /// hands its mass to LivingStatus instead of taking it back directly.
    /// </summary>
    private void Release(Cargo entry)
    {
        Vec2 velocity = body != null && !body.IsDestroyed && body.HasBeenInitialized ? body.velocity : Vec2.zero;
        if (entry.Player != null && !entry.Player.IsDestroyed)
        {
            entry.Player.selfImposedVelocity = velocity;
            entry.Player.externalVelocity = Vec2.zero;
        }
        if (entry.Item != null && !entry.Item.IsDestroyed && entry.Item.HasBeenInitialized)
        {
            LivingStatus? status = entry.Item.GetComponent<LivingStatus>();
            if (status != null && status.FreezeRemaining > Fix.Zero) status.ReleaseGlueMass(entry.Mass);
            else
            {
                entry.Item.InverseMass = entry.Mass;
                entry.Item.velocity = velocity;
            }
        }
        cargo.Remove(entry);
    }
    private void ReleaseAll()
    {
        foreach (Cargo entry in cargo.ToArray()) Release(entry);
    }

    /// <summary>
    /// The spent flag makes this run once; cargo is released before the coat is laid and the object
    /// destroyed.
    /// </summary>
    private void Break(bool coat)
    {
        if (spent) return;
        spent = true;
        ReleaseAll();
        if (coat) CakeSurface.Coat(body!.position, shape!.Scale);
        Updater.DestroyFix(gameObject);
    }

    public void OnCollide(CollisionInformation collision)
    {
        if (collision.colliderPP.fixTrans != null) Hit(collision.colliderPP.fixTrans.gameObject);
    }

    private void LateUpdate()
    {
        if (image != null)
        {
            // Alternates frames 0 and 1 every eighth of a unit of age: frame 0 for age 0 to 0.125,
            // frame 1 up to 0.25.
            image.sprite = ExpansionCatalog.Art(ExpansionKind.Cake).Frames[(int)((long)(age * (Fix)8L) % 2)];
            transform.localScale = Vector3.one * .85f * (float)shape!.Scale;
        }
    }

    /// <summary>
    /// Both destroy paths release cargo and leave active; whichever runs second finds nothing left
    /// to release.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseAll();
        active.Remove(this);
    }

    public override void OnDestroyUpdatable()
    {
        ReleaseAll();
        active.Remove(this);
    }

    /// <summary>
    /// Linear scan over every live cake's cargo.
    /// </summary>
    internal static bool Held(BoplBody? item)
    {
        if (item == null)
        {
            return false;
        }

        foreach (CakeProjectile owner in active)
        {
            if (owner != null && owner.cargo.Exists(x => x.Item == item))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Held(PlayerBody? player)
    {
        if (player == null)
        {
            return false;
        }

        foreach (CakeProjectile owner in active)
        {
            if (owner != null && owner.cargo.Exists(x => x.Player == player))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Releases cargo from every live cake, then deactivates and destroys it, and clears both
    /// static caches so the next tick rebuilds candidates.
    /// </summary>
    internal static void Reset()
    {
        foreach (CakeProjectile projectile in active.ToArray())
        {
            if (projectile != null)
            {
                projectile.ReleaseAll();
                projectile.gameObject.SetActive(false);
                Destroy(projectile.gameObject);
            }
        }
        active.Clear();
        candidates.Clear();
        candidateTick = -1;
    }

    /// <summary>
    /// One carried object: Item or Player is set, never both from Hit. Offset is relative to the
    /// cake, Time counts down only for players, Mass is the inverse mass to restore, and Scale is
    /// the collider scale at the last sync.
    /// </summary>
    private sealed class Cargo
    {
        internal BoplBody? Item;
        internal PlayerBody? Player;
        internal Vec2 Offset;
        internal Fix Time;
        internal Fix Mass;
        internal Fix Scale;
    }

    /// <summary>
    /// A carried mine skips its own update and late update, so only the cake moves it.
    /// </summary>
    [HarmonyPatch(typeof(PlacedGadget), nameof(PlacedGadget.UpdateSim))]
    private static class HeldMine
    {
        private static bool Prefix(PlacedGadget __instance)
        {
            return !Held(__instance.GetComponent<BoplBody>());
        }
    }

    [HarmonyPatch(typeof(PlacedGadget), nameof(PlacedGadget.LateUpdateSim))]
    private static class HeldMineAnchor
    {
        private static bool Prefix(PlacedGadget __instance)
        {
            return !Held(__instance.GetComponent<BoplBody>());
        }
    }

    /// <summary>
    /// Cargo is placed before every physics step, so the step sees carried objects at their pinned
    /// spots.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.Simulate))]
    private static class FollowCargo
    {
        private static void Prefix()
        {
            foreach (CakeProjectile projectile in active.ToArray())
            {
                if (projectile != null)
                {
                    projectile.Follow();
                }
            }
        }
    }

    /// <summary>
    /// A carried player's body and slime controls skip their updates, so the player cannot move or
    /// act until released.
    /// </summary>
    [HarmonyPatch(typeof(PlayerBody), nameof(PlayerBody.UpdateSim))]
    private static class HeldBody
    {
        private static bool Prefix(PlayerBody __instance)
        {
            return !Held(__instance);
        }
    }

    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.UpdateSim))]
    private static class HeldControls
    {
        private static bool Prefix(SlimeController __instance)
        {
            return !Held(__instance.GetComponent<PlayerBody>());
        }
    }

    /// <summary>
    /// Runs ahead of other prefixes for any contact pair that includes a cake. A frozen cake or a
    /// parried one suppresses the callbacks. Shots and glue blobs fall through to the normal path.
    /// Everything else goes to Hit with the default callbacks suppressed. With two cakes, the left
    /// one is the projectile.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.PrepareCollisionCallBacks))]
    private static class Contacts
    {
        [HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(PhysicsParent p1, PhysicsParent p2)
        {
            if (p1.fixTrans == null || p2.fixTrans == null) return true;
            CakeProjectile? left = p1.fixTrans.GetComponent<CakeProjectile>();
            CakeProjectile? right = p2.fixTrans.GetComponent<CakeProjectile>();
            if (left == null && right == null) return true;
            CakeProjectile projectile = left == null ? right! : left;
            LivingStatus? status = projectile.GetComponent<LivingStatus>();
            if (status != null && status.FrozenProjectile) return false;
            foreach (ExpansionAbility ability in ExpansionAbility.Active)
            {
                if (ability != null && ability.TryParry(projectile.body)) return false;
            }
            GameObject target = left == null ? p1.fixTrans.gameObject : p2.fixTrans.gameObject;
            if (target.GetComponent<ExpansionShot>() != null || target.GetComponent<GlueBlob>() != null) return true;
            projectile.Hit(target);
            return false;
        }
    }

    /// <summary>
    /// When a duplicator copies a carried item, its real inverse mass is put back first so the copy
    /// gets it. The finalizer restores the carried value even if duplication throws, and returning
    /// __exception passes any error on.
    /// </summary>
    [HarmonyPatch(typeof(ShootDuplicator), nameof(ShootDuplicator.DuplicateObject))]
    private static class CloneCargo
    {
        private static void Prefix(GameObject obj, out Cargo? __state)
        {
            __state = null;
            foreach (CakeProjectile owner in active)
            {
                __state = owner.cargo.Find(x => x.Item != null && x.Item.gameObject == obj);
                if (__state != null)
                {
                    __state.Item!.InverseMass = __state.Mass;
                    return;
                }
            }
        }

        private static Exception? Finalizer(Cargo? __state, Exception? __exception)
        {
            if (__state != null && __state.Item != null && !__state.Item.IsDestroyed)
            {
                __state.Item.InverseMass = __state.Mass < Fix.Zero ? __state.Mass : Fix.Zero;
            }
            return __exception;
        }
    }
}
