/*
 * Finds and manipulates game actors for expansion abilities: it ignites smoke clouds in a circle,
 * resolves which slime and body an object belongs to, classifies projectiles and parry targets,
 * estimates collider radii for overlap and line-of-sight tests, and teleports players or objects.
 * Swap ties these together by resolving both bodies with CurrentBody, validating them, then
 * relocating each with the matching Move overload. CurrentBody and ReturnToBody rely on
 * CurrentAbility to find the active ability a hidden slime occupies. Every IgniteSmoke call shares
 * one static hit buffer.
 */
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal;

internal static class ExpansionActors
{
    /// <summary>
    /// Reused by every cast so each call avoids allocating a new array.
    /// </summary>
    static PhysicsParent[] smokeHits = new PhysicsParent[32];

    internal static bool IgniteSmoke(Vec2 position, Fix radius)
    {
        // Only the smoke-only layer is cast; count says how many leading entries of smokeHits
        // belong to this call.
        int count = DetPhysics.Get().circleCastCircles(
            position, radius,
            ExpansionCatalog.MotorSource.smokeOnlyLayerMask, ref smokeHits);
        bool lit = false;
        for (int i = 0; i < count; i++)
        {
            FixTransform transform = smokeHits[i].fixTrans;
            // Missing or destroyed hits and clouds with a disabled circle collider are skipped, so
            // the result is true only if at least one cloud was ignited.
            if (transform == null || transform.IsDestroyed) continue;
            FlammableSmoke cloud = transform.GetComponent<FlammableSmoke>();
            DPhysicsCircle collider = transform.GetComponent<DPhysicsCircle>();
            if (cloud == null || cloud.IsDestroyed || collider == null || !collider.enabled)
                continue;
            cloud.Ignite();
            lit = true;
        }
        return lit;
    }

    /// <summary>
    /// Accepts either the slime object itself or an ability object, which is asked for its slime;
    /// null when neither component exists.
    /// </summary>
    internal static SlimeController Slime(GameObject target)
    {
        SlimeController slime = target.GetComponent<SlimeController>();
        if (slime != null) return slime;
        Ability ability = target.GetComponent<Ability>();
        return ability == null ? null : ability.GetSlimeController();
    }

    internal static PlayerBody CurrentBody(SlimeController slime)
    {
        if (slime == null || slime.IsDestroyed) return null;
        if (slime.gameObject.activeInHierarchy)
            return slime.GetComponent<PlayerBody>();
        // While the slime itself is inactive, its body is the active
        // ability object it currently occupies.
        AbilityMonoBehaviour ability = CurrentAbility(slime);
        return ability == null ? null : ability.GetComponent<PlayerBody>();
    }

    static AbilityMonoBehaviour CurrentAbility(SlimeController slime)
    {
        // Search the slime's own abilities first, then every registered
        // updatable, but never return an inactive ability.
        foreach (AbilityMonoBehaviour ability in slime.abilities)
        {
            if (ability == null || ability.IsDestroyed || !ability.gameObject.activeInHierarchy)
                continue;
            if (ability.GetSlimeController() == slime)
                return ability;
        }

        foreach (MonoUpdatable updatable in Updater.updatables)
        {
            AbilityMonoBehaviour ability = updatable as AbilityMonoBehaviour;
            if (ability == null || ability.IsDestroyed || !ability.gameObject.activeInHierarchy)
                continue;
            if (ability.GetSlimeController() == slime)
                return ability;
        }

        return null;
    }

    /// <summary>
    /// Forces a slime out of the ability it occupies: possession ends its temporary use, otherwise
    /// the IAbilityComponent exit is preferred over the ability's own exit.
    /// </summary>
    internal static SlimeController ReturnToBody(GameObject target)
    {
        SlimeController slime = Slime(target);
        if (slime == null || slime.IsDestroyed) return null;
        if (!slime.gameObject.activeSelf)
        {
            AbilityMonoBehaviour ability = CurrentAbility(slime);
            if (ability != null)
            {
                IAbilityComponent component = ability.GetComponent<IAbilityComponent>();
                PossessionAbility possession = ability as PossessionAbility;
                if (possession != null)
                    possession.EndTemporaryUse();
                else if (component != null)
                    component.ExitAbility(new AbilityExitInfo());
                else
                    ability.ExitAbility(new AbilityExitInfo());
            }
        }
        // Checked again because no active ability may have been found or the exit may leave the
        // slime inactive; null means it is still not back.
        if (!slime.gameObject.activeSelf)
            return null;
        return slime;
    }

    internal static bool IsProjectile(BoplBody body)
    {
        // Exclusions run before inclusions, so a body carrying both Projectile and PlayerBody is
        // never a projectile.
        if (body == null || body.IsDestroyed || !body.HasBeenInitialized
            || !body.gameObject.activeInHierarchy || body.IsBeingHeld()) return false;
        if (body.GetComponent<PortalGate>() != null || body.GetComponent<PlacedGadget>() != null
            || body.GetComponent<BalloonAttachment>() != null || body.GetComponent<PlayerCollision>() != null
            || body.GetComponent<PlayerBody>() != null) return false;
        return body.GetComponent<Projectile>() != null || body.GetComponent<Item>() != null
            || body.GetComponent<Boulder>() != null || body.GetComponent<Orb>() != null;
    }

    internal static bool IsParryTarget(BoplBody body)
    {
        // A placed gadget is judged only by the mine rule and never falls through; other bodies
        // qualify as projectiles or as free dynamic ability pickups.
        PlacedGadget placed = body == null ? null : body.GetComponent<PlacedGadget>();
        if (placed != null)
            return body.HasBeenInitialized && !placed.IsDestroyed && placed.SurfaceVisible
                && placed.Kind == ExpansionKind.Mine && !placed.Detonating;
        return IsProjectile(body) || (body != null && !body.IsDestroyed && body.HasBeenInitialized
            && body.gameObject.activeInHierarchy && !body.IsBeingHeld()
            && body.GetComponent<DynamicAbilityPickup>() != null);
    }

    /// <summary>
    /// Circle radius, length of a box's extents, rounded rect extents plus corner radius, and
    /// Fix.One for null or any other shape.
    /// </summary>
    internal static Fix Radius(IPhysicsCollider collider)
    {
        if (collider is DPhysicsCircle circle && circle != null) return circle.radius;
        if (collider is DPhysicsBox box && box != null) return Vec2.Magnitude(box.CalcExtents());
        DPhysicsRoundedRect rounded = collider as DPhysicsRoundedRect;
        if (rounded != null) return Vec2.Magnitude(rounded.CalcExtents()) + rounded.radius;
        return Fix.One;
    }

    internal static Fix PlayerRadius(PlayerBody body)
    {
        PlayerPhysics player = body.GetComponent<PlayerPhysics>();
        if (player != null) return player.radius;
        return Radius(body.GetComponent<IPhysicsCollider>());
    }

    internal static bool Touches(IPhysicsCollider collider, Vec2 at, Fix radius)
    {
        if (collider == null || collider.IsDestroyed || !collider.enabled
            || !collider.initHasBeenCalled) return false;
        DPhysicsBox box = collider as DPhysicsBox;
        if (box != null)
        {
            Vec2 relative = at - box.position;
            Vec2 extents = box.CalcExtents();
            // Projects the offset onto the box's own axes and widens each half-size by radius;
            // extents (2, 1) with radius 0.5 accept local (2.4, 0) but not (2.6, 0), and corners
            // count as square.
            return Fix.Abs(Vec2.Dot(relative, box.right)) <= extents.x + radius
                && Fix.Abs(Vec2.Dot(relative, box.up)) <= extents.y + radius;
        }
        // Non-box colliders are treated as circles of the Radius estimate.
        return Vec2.Distance(collider.position, at) <= Radius(collider) + radius;
    }

    internal static bool ClearPath(Vec2 start, Vec2 end, IPhysicsCollider ignored)
    {
        Vec2 delta = end - start;
        Fix distance = Vec2.Magnitude(delta);
        // Points closer than 0.01 count as clear, which also keeps the division by distance away
        // from zero.
        if (distance < (Fix)0.01m) return true;
        // The ignored collider is switched off for the ray so it cannot block its own line; the
        // flag records whether this call switched it off.
        bool disabled = ignored != null && ignored.enabled;
        if (disabled) ignored.enabled = false;
        try
        {
            return !(bool)DetPhysics.Get().RaycastToClosestRoundedRect(
                start, delta / distance, distance);
        }
        finally
        {
            // Runs even if the raycast throws; a collider destroyed meanwhile is left alone.
            if (disabled && ignored != null && !ignored.IsDestroyed) ignored.enabled = true;
        }
    }

    internal static void Move(PlayerBody body, Vec2 position)
    {
        PlayerPhysics player = body.GetComponent<PlayerPhysics>();
        if (player != null) player.UnGround(true, false);
        body.position = position;
        IPhysicsCollider collider = body.GetComponent<IPhysicsCollider>();
        if (collider != null) collider.UpdatePhysicsPositions();
    }

    internal static void Move(BoplBody body, Vec2 position)
    {
        // Works by delta so glued groups and the animation home shift by the same amount; moving
        // from (1, 1) to (4, 2) shifts HomePosition by (3, 1). The body is placed directly only
        // when GlueRigid.Move returns false.
        Vec2 delta = position - body.position;
        GlueHold.Detach(body);
        if (!GlueRigid.Move(body, delta))
            body.position = position;
        AnimateVelocity velocity = body.GetComponent<AnimateVelocity>();
        if (velocity != null) velocity.HomePosition += delta;
        IPhysicsCollider collider = body.GetComponent<IPhysicsCollider>();
        if (collider != null) collider.UpdatePhysicsPositions();
    }

    internal static void Swap(SlimeController firer, GameObject target)
    {
        PlayerBody body = CurrentBody(firer);
        if (!CanSwap(body)) return;
        SlimeController targetSlime = Slime(target);
        PlayerBody other = targetSlime == null ? null : CurrentBody(targetSlime);
        BoplBody placed = target.GetComponent<BoplBody>();
        // A non-player target must be a live body that is not a portal gate; swapping with one's
        // own body does nothing.
        if (other == body || (other == null && (placed == null || placed.IsDestroyed
            || placed.GetComponent<PortalGate>() != null))) return;
        if (other != null && !CanSwap(other)) return;
        if (other == null)
        {
            IPhysicsCollider collider = placed.GetComponent<IPhysicsCollider>();
            // Composite colliders are allowed only as rounded rects, and held objects cannot be
            // swapped.
            if (collider == null || !collider.enabled || !collider.initHasBeenCalled
                || (collider.IsComposite() && collider.shape != Shape.DPhysicsRoundedRect)
                || placed.IsBeingHeld()) return;
        }
        // Both positions are captured before either move, since moving one side changes the
        // position the other would read.
        Vec2 firerPosition = body.position, targetPosition = other != null ? other.position : placed.position;
        if (other != null) Move(other, firerPosition); else Move(placed, firerPosition);
        Move(body, targetPosition);
        ExpansionVfx.Burst(ExpansionKind.Swap, firerPosition, 0.65f);
        ExpansionVfx.Burst(ExpansionKind.Swap, targetPosition, 0.65f);
        AudioManager.Get().Play("swap");
    }

    static bool CanSwap(PlayerBody body)
    {
        if (body == null || body.IsDestroyed || !body.simulated
            || !body.gameObject.activeInHierarchy) return false;
        IPhysicsCollider collider = body.GetComponent<IPhysicsCollider>();
        return collider != null && !collider.IsDestroyed && collider.enabled
            && collider.initHasBeenCalled;
    }
}
