/*
 * Balloons are spawned beside a living player, or beside that player's active bouncing ball, and
 * held there by a simulated string. Their combined lift changes that target's vertical speed.
 * Create picks an anchor and a free slot, then clones a hidden template. Each tick UpdateSim ages
 * the balloon, runs the tether, may launch a grounded wearer, and pops the balloon on lifetime,
 * distance or projectile contact. The static active list is shared by spawn spacing, tether
 * ordering and the lift sum. Harmony patches feed that lift into player gravity and bounce-ball
 * updates, route duplication, switch the ability icon, and let deflected balls spare the player.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal;

/// <summary>A balloon tied by a string to a player that lifts the player it is attached to.</summary>
public sealed class BalloonAttachment : MonoUpdatable, ICollisionCallback
{
    /// <summary>
    /// Registry of balloons, filled in Awake and emptied on destroy; Create refuses new balloons
    /// once it holds 64 entries.
    /// </summary>
    private static readonly List<BalloonAttachment> active = new();
    /// <summary>
    /// Scratch buffer shared by every terrain cast; only index 0 is read, and only after a cast
    /// reports a nonzero hit count.
    /// </summary>
    private static PhysicsParent[] terrainHits = new PhysicsParent[32];

    /// <summary>
    /// Lazily built template that is kept across scene loads and cloned by Create.
    /// </summary>
    private static GameObject prefab;
    public SlimeController Wearer;
    /// <summary>
    /// Player id copied into Item.OwnerId and passed on to duplicates.
    /// </summary>
    public int Owner;

    private DPhysicsCircle shape;
    private BoplBody body;
    private SpriteRenderer image;
    private LineRenderer cord;
    /// <summary>
    /// Time since inflation, advanced by the wearer's scaled delta; the balloon pops once it
    /// reaches 10.
    /// </summary>
    private Fix age;
    /// <summary>
    /// Grows by delta while the line from anchor to balloon is blocked and resets to zero when it
    /// is clear.
    /// </summary>
    private Fix blockedTime;
    private bool popped;

    /// <summary>
    /// Time left before the 10-unit limit, floored at zero: an age of 7.5 gives 2.5, and an age of
    /// 12 gives 0.
    /// </summary>
    public Fix Remaining => Fix.Max(Fix.Zero, 10L - age);

    private static void EnsurePrefab()
    {
        if (prefab != null) return;
        prefab = new GameObject("Bopl Shift balloon");
        // Because the template is inactive, its own BalloonAttachment.Awake does not run, so the
        // template is never registered with the updater or added to active.
        prefab.SetActive(false);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<FixTransform>();
        var shape = prefab.AddComponent<DPhysicsCircle>();
        shape.HierarchyNumber = 1;
        shape.radius = (Fix)0.9m;
        var body = prefab.AddComponent<BoplBody>();
        body.HierarchyNumber = 2;
        // A negative gravity scale makes the body drift upward instead of falling.
        body.gravityScale = (Fix)(-0.7m);
        body.airFriction01 = (Fix)0.985m;
        body.rotationalDrag01 = (Fix)0.94m;
        body.bounciness = (Fix)0.35m;
        body.friction = body.dynamicFriction = (Fix)0.1m;
        body.momentOfInertia = (Fix)0.2m;
        // Writes the field named mass by reflection, so this string must match the field name in
        // BoplBody.
        AccessTools.Field(typeof(BoplBody), "mass").SetValue(body, (Fix)0.35m);
        prefab.AddComponent<Item>();
        prefab.AddComponent<SpriteRenderer>();
        var balloon = prefab.AddComponent<BalloonAttachment>();
        balloon.HierarchyNumber = 3;
        // The template survives scene changes and is not saved; Create undoes the hide flag and
        // moves each clone into the active scene.
        Object.DontDestroyOnLoad(prefab);
        prefab.hideFlags = HideFlags.DontSave;
    }

    /// <summary>
    /// Returns the nearest slime of another player number, either a player body or a bounce ball,
    /// that is closer than 4.5 times the source player's scale and reachable by a clear path. At
    /// scale 1, enemies at distances 3 and 2 with clear paths give the one at 2. If none qualifies,
    /// the source itself is returned.
    /// </summary>
    internal static SlimeController FindWearer(SlimeController source, Vec2 at)
    {
        var player = source == null ? null : PlayerHandler.Get().GetPlayer(source.playerNumber);
        if (player == null || source.IsDestroyed) return source;
        var best = source;
        var bestDistance = 4.5m * player.Scale;
        foreach (var updatable in Updater.updatables)
        {
            var body = updatable as PlayerBody;
            var ball = updatable as BounceBall;
            if (body == null && ball == null) continue;
            if (updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
            var slime = ExpansionActors.Slime(updatable.gameObject);
            // Anything with the source's player number is skipped, so the source's own bodies and
            // balls are never chosen.
            if (slime == null || slime == source || slime.playerNumber == source.playerNumber) continue;
            Vec2 position = body == null ? ball.GetComponent<BoplBody>().position : body.position;
            var distance = Vec2.Distance(at, position);
            // Only a strictly nearer target replaces the current best, so on equal distance the
            // one found first is kept.
            if (distance >= bestDistance || !ExpansionActors.ClearPath(at,
                    position, updatable.GetComponent<IPhysicsCollider>())) continue;
            best = slime;
            bestDistance = distance;
        }
        return best;
    }

    internal static void Create(SlimeController wearer, int owner, Fix scale, Fix elapsed = default)
    {
        // Null or destroyed wearers and a full registry make the call a silent no-op.
        if (wearer == null || wearer.IsDestroyed || active.Count >= 64) return;
        // There is no balloon when the wearer is dead, has neither a body nor an active ball, or
        // has no free spawn slot.
        if (!Anchor(wearer, out var anchor) || !FindSpawn(anchor, scale, out var position)) return;
        EnsurePrefab();
        var balloon = FixTransform.InstantiateFixed(prefab, position)
            .GetComponent<BalloonAttachment>();
        // Clones inherit the template's DontSave flag and its persistent scene, so both are reset
        // and the balloon unloads with the level.
        balloon.gameObject.hideFlags = HideFlags.None;
        SceneManager.MoveGameObjectToScene(balloon.gameObject, SceneManager.GetActiveScene());
        balloon.Wearer = wearer;
        balloon.Owner = owner;
        // Duplicates pass their source's age, so a copy does not get a fresh 10-unit lifetime.
        balloon.age = elapsed;
        balloon.shape.Scale = scale;
        balloon.GetComponent<Item>().OwnerId = owner;
        balloon.image.sprite = ExpansionCatalog.Art(ExpansionKind.Balloon).Frames[0];
        balloon.body.velocity = Vec2.up * 2L;
        balloon.gameObject.SetActive(true);
        // Places the string before the first frame is drawn.
        balloon.UpdateCord();
        AbilityAudio.Play("balloon-inflate", 0.45f);
    }

    private void Awake()
    {
        // Registration makes the updater call UpdateSim and LateUpdateSim.
        Updater.RegisterUpdatable(this);
        shape = GetComponent<DPhysicsCircle>();
        body = GetComponent<BoplBody>();
        image = GetComponent<SpriteRenderer>();
        shape.RegisterCollisionCallback(this);
        image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
        image.sortingLayerID = ExpansionCatalog.SortingLayer;
        image.sortingOrder = ExpansionCatalog.SortingOrder + 2;
        // Child line with three points: anchor, a sagging midpoint, and the balloon's lower edge.
        var cordObject = new GameObject("Balloon string");
        cordObject.transform.SetParent(transform, false);
        cord = cordObject.AddComponent<LineRenderer>();
        cord.sharedMaterial = ExpansionCatalog.SpriteMaterial;
        cord.positionCount = 3;
        cord.useWorldSpace = true;
        cord.startWidth = cord.endWidth = 0.045f;
        cord.startColor = cord.endColor = new Color(0.18f, 0.25f, 0.28f, .9f);
        cord.sortingLayerID = image.sortingLayerID;
        // The string is drawn one order below the balloon sprite, so it appears behind it.
        cord.sortingOrder = image.sortingOrder - 1;
        active.Add(this);
    }

    public override void Init() { }

    /// <summary>
    /// Anchors to the wearer's current body if there is one; otherwise it uses the first active
    /// bounce ball among the wearer's abilities. Returns false when the wearer is missing,
    /// destroyed or not alive.
    /// </summary>
    private static bool Anchor(SlimeController wearer, out Vec2 at)
    {
        at = Vec2.zero;
        if (wearer == null || wearer.IsDestroyed) return false;
        var player = PlayerHandler.Get().GetPlayer(wearer.playerNumber);
        if (player == null || !player.IsAlive) return false;
        var body = ExpansionActors.CurrentBody(wearer);
        if (body != null)
        {
            at = body.position;
            return true;
        }
        // Without a body, an active bouncing ball of the wearer holds the string.
        foreach (var ability in wearer.abilities)
        {
            if (ability == null || ability.IsDestroyed || !ability.gameObject.activeInHierarchy) continue;
            var bounceBall = ability.GetComponent<BounceBall>();
            if (bounceBall == null) continue;
            at = ability.GetComponent<BoplBody>().position;
            return true;
        }
        return false;
    }

    // Candidate slots are checked ring by ring from near to far.
    private static bool FindSpawn(Vec2 anchor, Fix scale, out Vec2 position)
    {
        // A candidate circle of radius 0.9·scale must miss terrain, have a clear path from the
        // anchor, and stay at least its radius plus the other balloon's radius plus 0.2 away from
        // each live balloon. If no slot passes, the method returns the anchor and false.
        var reserved = .9m * scale;
        for (var ring = 0; ring < 3; ring++)
        for (var i = 0; i < 12; i++)
        {
            // Angles start at PiOver2 and step by a twelfth of a full turn, and the ring radius is
            // (2.2 + 1.7·ring)·scale: at scale 1 that gives 2.2, 3.9 and 5.6.
            var offset = new Vec2(Fix.PiOver2 + i * Fix.PiTimes2 / 12L)
                * (2.2m + ring * 1.7m) * scale;
            var candidate = anchor + offset;
            if (DetPhysics.Get().circleCastRoundedRect(candidate, reserved, ref terrainHits) != 0
                || !ExpansionActors.ClearPath(anchor, candidate, null)) continue;
            var clear = true;
            foreach (var other in active)
            {
                if (other == null || other.IsDestroyed || other.popped
                    || !other.gameObject.activeInHierarchy) continue;
                if (Vec2.Distance(candidate, other.body.position)
                    < reserved + other.shape.radius + .2m)
                {
                    clear = false;
                    break;
                }
            }
            if (!clear) continue;
            position = candidate;
            return true;
        }
        position = anchor;
        return false;
    }

    /// <summary>
    /// Runs the string physics. Balloons sharing a wearer are ranked by their index in active and
    /// spread 1.7·scale apart around the anchor. With 3 balloons at scale 1, ranks 0, 1 and 2
    /// target x offsets -1.7, 0 and 1.7; with 2 balloons the offsets are -0.85 and 0.85.
    /// </summary>
    private void SimulateTether(Vec2 anchor, Fix delta)
    {
        var player = PlayerHandler.Get().GetPlayer(Wearer.playerNumber);
        var offset = body.position - anchor;
        var distance = Vec2.Magnitude(offset);
        // A balloon dragged more than 40 times the player scale away pops instead of being pulled
        // back.
        if (distance > 40L * player.Scale)
        {
            Pop();
            return;
        }
        blockedTime = ExpansionActors.ClearPath(anchor, body.position, null)
            ? Fix.Zero : blockedTime + delta;
        var order = 0;
        var count = 0;
        for (var i = 0; i < active.Count; i++)
        {
            var other = active[i];
            if (other == null || other.IsDestroyed || other.popped
                || !other.gameObject.activeInHierarchy || other.Wearer != Wearer) continue;
            if (other == this) order = count;
            count++;
        }
        var desiredX = (order - (count - 1) / 2m) * 1.7m * player.Scale;
        var attachment = ExpansionActors.CurrentBody(Wearer);
        var anchorVelocity = attachment == null ? Vec2.zero : attachment.Velocity;
        // A horizontal spring (gain 9) pulls toward the rank slot; the next term, with gain 4,
        // damps toward the anchor's velocity.
        var force = new Vec2((desiredX - offset.x) * 9L, 0L);
        force += (anchorVelocity - body.velocity) * 4L;
        // A buoyant horizontal bob.
        force.x += new Vec2(age * 2L + order).x * .4m;
        // Past 4.8·scale the string goes taut. At distance 6 with scale 1, the excess of 1.2 times
        // 55 gives a pull of 66 toward the anchor.
        if (distance > 4.8m * player.Scale)
            force -= offset / distance * (distance - 4.8m * player.Scale) * 55L;
        var velocity = body.velocity + force * delta;
        // Linear drag of 0.3 per unit time; the factor never goes below zero for large deltas.
        velocity *= Fix.Max(Fix.Zero, Fix.One - delta * .3m);
        var speed = Vec2.Magnitude(velocity);
        if (speed > 65L) velocity *= 65L / speed;
        // Path checks are spaced at most max(0.03, 0.4·radius) apart, so faster balloons are
        // probed at more points, from 1 up to 48.
        var substeps = Mathf.Clamp((int)(long)(Vec2.Magnitude(velocity * delta)
            / Fix.Max(.03m, shape.radius * .4m)) + 1, 1, 48);
        for (var step = 1; step <= substeps; step++)
        {
            // Only the velocity is corrected here; the position is still moved by the physics
            // body, and the first contact found ends the sweep.
            var candidate = body.position + velocity * delta * step / substeps;
            if (DetPhysics.Get().circleCastRoundedRect(
                candidate, shape.radius, ref terrainHits) == 0) continue;
            var surface = terrainHits[0].fixTrans == null ? null
                : terrainHits[0].fixTrans.GetComponent<StickyRoundedRectangle>();
            // Solid terrain stops the balloon; a sticky surface removes only the inward normal component.
            if (surface == null) velocity = Vec2.zero;
            else
            {
                surface.UpdateBounds();
                var normal = surface.currentNormal(body.position);
                var inward = Vec2.Dot(velocity, normal);
                // The factor 1.15 removes the inward motion plus a little extra, pushing off the
                // surface.
                if (inward < Fix.Zero) velocity -= normal * inward * 1.15m;
            }
            break;
        }
        body.velocity = velocity;
        // Wraps rotation into the range from -Pi to Pi; the second modulo handles negative
        // remainders. For example, 1.5·Pi becomes -0.5·Pi.
        var turn = ((body.rotation + Fix.Pi) % Fix.PiTimes2 + Fix.PiTimes2) % Fix.PiTimes2 - Fix.Pi;
        // Spins against horizontal motion and back toward upright, clamped to ±3.
        body.angularVelocity = Fix.Clamp(body.angularVelocity
            + (-velocity.x * .3m - turn * 2L) * delta, -3L, 3L);
    }

    private void UpdateCord()
    {
        // Without an anchor, the sprite, string and collider are all hidden, but the balloon is
        // kept.
        var visible = Anchor(Wearer, out var anchor);
        image.enabled = cord.enabled = shape.enabled = visible;
        if (!visible) return;
        // The string ends at the balloon's lower edge: its position minus its up vector times its
        // scale.
        Vector3 start = anchor, end = body.position - GetComponent<FixTransform>().up * shape.Scale;
        // Sag is full when the balloon sits on the anchor and zero beyond 6 units; at distance 3
        // the midpoint drops 0.2.
        var sag = Mathf.Clamp01(1f - (float)(Vec2.Distance(anchor, body.position) / 6L));
        cord.SetPosition(0, start);
        cord.SetPosition(1, (start + end) * .5f + Vector3.down * (sag * .4f));
        cord.SetPosition(2, end);
    }

    public override void UpdateSim(Fix delta)
    {
        if (popped || Wearer == null || Wearer.IsDestroyed) { Pop(); return; }
        var wearer = PlayerHandler.Get().GetPlayer(Wearer.playerNumber);
        if (wearer == null || !wearer.IsAlive) { Pop(); return; }
        // Per-player time scaling; a zero delta freezes the balloon entirely, including its aging.
        delta = GameTime.FixedDeltaTime(wearer.Id, delta);
        if (delta <= Fix.Zero) return;
        age += delta;
        if (age >= 10L) { Pop(); return; }
        // A wearer with no body or ball only hides the balloon, which resumes once an anchor
        // returns.
        if (!Anchor(Wearer, out var anchor))
        {
            shape.enabled = image.enabled = cord.enabled = false;
            return;
        }
        shape.enabled = image.enabled = cord.enabled = true;
        SimulateTether(anchor, delta);
        // SimulateTether may have popped the balloon, and the remaining steps must not run after
        // that.
        if (popped) return;
        var wearerBody = ExpansionActors.CurrentBody(Wearer);
        var lift = Lift(Wearer);
        // A total lift above 3 frees a grounded wearer; for example, a lift of 5 launches it at 12
        // upward.
        if (wearerBody != null && lift > 3L)
        {
            var physics = wearerBody.GetComponent<PlayerPhysics>();
            if (physics != null && physics.IsGrounded())
            {
                physics.UnGround(true, false);
                wearerBody.selfImposedVelocity.y = (lift - 3L) * 6L;
            }
        }
        // Swept test: finds the point on each projectile's relative motion this tick that lies
        // closest to the balloon, and pops the balloon if that point is within the sum of their
        // radii.
        foreach (var other in Updater.updatables)
        {
            BoplBody projectile = other as BoplBody;
            // Bounce balls not belonging to the wearer are tested through their BoplBody; other
            // updatables are tested only when IsProjectile accepts them.
            if (other is BounceBall bounceBall
                    && ExpansionActors.Slime(bounceBall.gameObject) != Wearer)
                projectile = bounceBall.GetComponent<BoplBody>();
            else if (!ExpansionActors.IsProjectile(projectile)) continue;
            if (projectile == null || projectile.IsDestroyed
                    || !projectile.gameObject.activeInHierarchy || projectile == body
                    || projectile.GetComponent<BalloonAttachment>() != null) continue;
            var relative = body.position - projectile.position;
            var movement = (projectile.velocity - body.velocity) * delta;
            var lengthSquared = Vec2.SqrMagnitude(movement);
            // t is the projection of the offset onto the motion, clamped to 0..1; motion below
            // 0.0001 squared uses the start point.
            var t = lengthSquared > .0001m ? Fix.Clamp01(Vec2.Dot(relative, movement)
                    / lengthSquared) : Fix.Zero;
            if (Vec2.Distance(body.position, projectile.position + movement * t)
                    <= shape.radius + ExpansionActors.Radius(projectile
                        .GetComponent<IPhysicsCollider>()))
            { Pop(); return; }
        }
    }

    public override void LateUpdateSim(Fix delta)
    {
        if (!popped) UpdateCord();
    }

    /// <summary>
    /// Direct physics contact pops the balloon under the same rules as the sweep: a projectile, or
    /// a bounce ball owned by someone other than the wearer.
    /// </summary>
    public void OnCollide(CollisionInformation collision)
    {
        if (collision.colliderPP.fixTrans == null) return;
        var target = collision.colliderPP.fixTrans.gameObject;
        if (ExpansionActors.IsProjectile(target.GetComponent<BoplBody>())
                || (target.GetComponent<BounceBall>() != null
                    && ExpansionActors.Slime(target) != Wearer)) Pop();
    }

    private void LateUpdate()
    {
        if (popped || !image.enabled) return;
        // Frame 0 shows for the first 0.2 units of age, then frames 1 to 3 cycle every 12 ticks:
        // ticks 0–11 show 1, 12–23 show 2, and 36 shows 1 again.
        image.sprite = ExpansionCatalog.Art(ExpansionKind.Balloon)
            .Frames[age < .2m ? 0 : Updater.SimulationTicks / 12 % 3 + 1];
        // Squash and stretch of up to 4% in opposite directions on x and y.
        var bend = Mathf.Sin((float)age * 4f) * .04f;
        transform.localScale = new Vector3(.58f * (float)shape.Scale * (1f + bend),
                .58f * (float)shape.Scale * (1f - bend), 1f);
    }

    private void Pop()
    {
        // The guard makes Pop idempotent, so the sound, particles and destroy happen once.
        if (popped) return;
        popped = true;
        AbilityAudio.Play("balloon-pop", 0.45f);
        ExpansionVfx.Emit(ExpansionKind.Balloon, body.position,
            .65f * (float)shape.Scale, .25m, Vec2.zero, 90, -1);
        Updater.DestroyFix(gameObject);
    }

    /// <summary>
    /// Adds 1 or 3 new balloons with the same wearer, owner, scale and age, and keeps this one.
    /// Each goes through Create, so the 64 cap and the free-slot search still apply.
    /// </summary>
    internal void Duplicate(bool single)
    {
        var count = single ? 1 : 3;
        for (var i = 0; i < count; i++) Create(Wearer, Owner, shape.Scale, age);
    }

    /// <summary>
    /// Sums the squared scale ratio of each live balloon on this wearer, capped at 10. Two balloons
    /// at player scale give 2, and one at half scale gives 0.25.
    /// </summary>
    internal static Fix Lift(SlimeController wearer)
    {
        if (wearer == null) return Fix.Zero;
        var player = PlayerHandler.Get().GetPlayer(wearer.playerNumber);
        if (player == null || player.Scale <= Fix.Zero) return Fix.Zero;
        var units = Fix.Zero;
        foreach (var balloon in active)
        {
            if (balloon == null || balloon.IsDestroyed || balloon.popped
                || !balloon.gameObject.activeInHierarchy || balloon.Wearer != wearer) continue;
            var relative = balloon.shape.Scale / player.Scale;
            units += relative * relative;
        }
        return Fix.Min(units, 10L);
    }

    /// <summary>
    /// Called after gravity with the vertical velocity from before gravity. Eases it toward
    /// FloatSpeed at a rate of clamp01(4·delta), so gravity's own change for the tick is replaced.
    /// </summary>
    internal static void ApplyLift(PlayerBody body, Fix previousY)
    {
        var owner = ExpansionActors.Slime(body.gameObject);
        var lift = Lift(owner);
        var physics = body.GetComponent<PlayerPhysics>();
        if (lift <= Fix.Zero || physics == null || physics.IsGrounded()) return;
        var delta = GameTime.FixedDeltaTime(owner.playerNumber, Updater.standardFixedDeltaTime);
        if (delta <= Fix.Zero) return;
        var target = FloatSpeed(lift);
        // A downward target is scaled by the gravity modifier only when that modifier is below 1,
        // so it can shrink but never grow.
        if (target < Fix.Zero) target *= Fix.Min(Fix.One, physics.gravity_modifier);
        body.selfImposedVelocity.y = previousY
            + (target - previousY) * Fix.Clamp01(delta * 4L);
        // From a lift of 5, horizontal speed is mostly replaced by a periodic drift driven by
        // simulation ticks.
        if (lift >= 5L)
        {
            // Weak horizontal wind.
            body.selfImposedVelocity.x = body.selfImposedVelocity.x * .4m
                + new Vec2(Updater.SimulationTicks * .07m).x * 14L;
        }
    }

    /// <summary>
    /// Does the same easing for a bounce ball and also subtracts gravityAccel·gravityScale·delta
    /// from its vertical velocity.
    /// </summary>
    internal static void LiftStone(BounceBall stone, Fix delta)
    {
        var owner = ExpansionActors.Slime(stone.gameObject);
        var lift = Lift(owner);
        if (lift <= Fix.Zero) return;
        delta = GameTime.FixedDeltaTime(owner.playerNumber, delta);
        if (delta <= Fix.Zero) return;
        var body = stone.GetComponent<BoplBody>();
        var target = FloatSpeed(lift);
        var velocity = body.velocity;
        velocity.y += (target - velocity.y) * Fix.Clamp01(delta * 4L)
            - DetPhysics.Get().gravityAccel * body.gravityScale * delta;
        if (lift >= 5L)
            velocity.x = velocity.x * .4m + new Vec2(Updater.SimulationTicks * .07m).x * 14L;
        body.velocity = velocity;
    }

    /// <summary>
    /// Piecewise linear and continuous at 1 unit, where both branches give -12. Values: 0 → -27,
    /// 0.5 → -19.5, 2 → -6, 3 → 0 (hover), 5 → 12, and 10 → 42.
    /// </summary>
    private static Fix FloatSpeed(Fix units) => units < 1L
        ? -27L + units * 15L : -18L + units * 6L;

    /// <summary>
    /// Removal happens in both destroy paths, so stale balloons do not stay in the lift or spacing
    /// scans.
    /// </summary>
    public override void OnDestroyUpdatable() { active.Remove(this); }
    private void OnDestroy() { active.Remove(this); }
    /// <summary>
    /// Iterates over a copy because destroying balloons removes them from active; the final Clear
    /// drops any leftover null entries.
    /// </summary>
    internal static void ResetForLevel()
    {
        foreach (var balloon in active.ToArray())
        {
            if (balloon != null)
            {
                balloon.gameObject.SetActive(false);
                Object.Destroy(balloon.gameObject);
            }
        }
        active.Clear();
    }
}

/// <summary>
/// The prefix saves the player's vertical velocity before gravity, and the postfix hands it to
/// ApplyLift.
/// </summary>
[HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.AddGravityFactor))]
internal static class BalloonGravity
{
    private static void Prefix(PlayerPhysics __instance, ref Fix __state)
        => __state = __instance.GetComponent<PlayerBody>().selfImposedVelocity.y;

    private static void Postfix(PlayerPhysics __instance, Fix __state)
        => BalloonAttachment.ApplyLift(__instance.GetComponent<PlayerBody>(), __state);
}

/// <summary>
/// Balloons are duplicated by Duplicate, and the original duplication code is skipped only for
/// them.
/// </summary>
[HarmonyPatch(typeof(ShootDuplicator), nameof(ShootDuplicator.ApplyDuplicationEffect))]
internal static class DuplicateBalloon
{
    private static bool Prefix(GameObject obj, bool forceSingleClone)
    {
        var balloon = obj.GetComponent<BalloonAttachment>();
        if (balloon == null) return true;
        balloon.Duplicate(forceSingleClone);
        return false;
    }
}

/// <summary>
/// Lifts bounce balls after their own update, using the same delta.
/// </summary>
[HarmonyPatch(typeof(BounceBall), nameof(BounceBall.UpdateSim))]
internal static class BalloonStoneGravity
{
    private static void Postfix(BounceBall __instance, Fix __0)
        => BalloonAttachment.LiftStone(__instance, __0);
}

/// <summary>
/// For the balloon ability, swaps the close-to-player rope icon for the balloon target icon, and
/// shows it only when FindWearer finds another player in range.
/// </summary>
[HarmonyPatch(typeof(AbilityReadyIndicator), "UpdateOverriden")]
internal static class BalloonTargetIndicator
{
    private static void Prefix(AbilityReadyIndicator __instance,
        ref Sprite overrideSprite, ref bool shouldOverride)
    {
        if (!ExpansionCatalog.IsBalloonIcon(__instance.GetPrimarySprite())) return;
        var follow = __instance.GetComponent<FollowTransform>();
        var source = follow == null || follow.Leader == null ? null
            : follow.Leader.GetComponent<SlimeController>();
        if (source == null || source.IsDestroyed
            || overrideSprite != source.CloseToPlayerRopeIcon) return;
        overrideSprite = ExpansionCatalog.BalloonTargetIcon;
        shouldOverride = BalloonAttachment.FindWearer(source,
                source.GetComponent<PlayerBody>().position) != source;
    }
}

/// <summary>
/// Skips the kill check when the player's ExpansionAbility deflects the colliding ball.
/// </summary>
[HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.KillPlayerOnCollision))]
internal static class BaseballStoneCollision
{
    private static bool Prefix(PlayerCollision __instance,
        CollisionInformation collision, ref bool __result)
    {
        var ability = __instance.GetComponent<ExpansionAbility>();
        if (ability == null || collision.colliderPP.fixTrans == null
            || !ability.DeflectsStone(
                collision.colliderPP.fixTrans.GetComponent<BounceBall>()))
            return true;
        __result = false;  // a deflected ball does not kill
        return false;
    }
}
