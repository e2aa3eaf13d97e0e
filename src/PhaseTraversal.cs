/*
 * Carries a grounded player straight through the solid they stand on, from their position along
 * the inverted surface normal to the first open spot past the far side. Start checks that path,
 * saves and disables the body's physics, simulation and collider, and stores both ends in the
 * ground body's local frame so the path follows moving ground. Advance moves the body each step
 * until it arrives, then Resolve picks a free resting spot and Restore puts the saved flags back.
 */
using System;
using UnityEngine;

namespace BoplArsenal
{
  internal sealed class PhaseTraversal
  {
    internal bool Active { get; private set; }
    internal bool Safe { get; private set; }
    /// <summary>
    /// Fraction of the path covered, with the length floored at 0.001 to avoid dividing by zero.
    /// </summary>
    internal BoplFixedMath.Fix Progress => BoplFixedMath.Fix.Clamp01(
      distanceTravelled / BoplFixedMath.Fix.Max((BoplFixedMath.Fix)0.001m, Vec2.Distance(entryWorld, exitWorld)));
    /// <summary>
    /// The entry normal while moving or after a failed placement; otherwise the normal of the side
    /// the player came out on.
    /// </summary>
    internal Vec2 Up => Active || !Safe ? entryNormal : resolvedNormal;
    internal StickyRoundedRectangle Ground => ground;

    private StickyRoundedRectangle ground;
    private PlayerBody body;
    private PlayerPhysics physics;
    private IPhysicsCollider collider;
    private Vec2 entryLocal, exitLocal, entryWorld, exitWorld, entryNormal, exitNormal, resolvedNormal;
    private BoplFixedMath.Fix distanceTravelled, speed;
    private bool physicsEnabled, simulated, colliderEnabled;

    internal static PhaseTraversal Start(PlayerBody body, PlayerPhysics physics)
    {
      StickyRoundedRectangle ground = physics.IsGrounded() ? physics.getAttachedGround() : null;
      if (ground == null || ground.IsDestroyed)
      {
        return null;
      }
      ground.UpdateBounds();
      Vec2 entryNormal = ground.currentNormal(body.position), direction = -entryNormal;
      BoplFixedMath.Fix near = default, hit = default;
      // The ray runs into the ground, and the point at distance hit serves as the far surface. No
      // intersection, or a hit that is not positive, cancels the traversal.
      if (!Raycast.RayCastRoundedRect(body.position, direction, ground.rr.GetRoundedRect(), ref near, ref hit) || hit <= BoplFixedMath.Fix.Zero)
      {
        return null;
      }
      Vec2 surface = body.position + direction * hit;
      Vec2 exitNormal = ground.currentNormal(surface);
      // Seven candidates lie past the far surface, from radius + 0.3 to radius + 3.3 in steps of
      // 0.5; the first free one becomes the exit.
      for (int offset = 0; offset < 7; offset++)
      {
        Vec2 exit = surface + direction * (physics.radius + (BoplFixedMath.Fix)0.3m + (BoplFixedMath.Fix)(long)offset * (BoplFixedMath.Fix)0.5m);
        if (!Free(exit, physics.radius))
        {
          continue;
        }
        PhaseTraversal traversal = new PhaseTraversal
        {
          ground = ground, body = body, physics = physics, collider = body.GetComponent<IPhysicsCollider>(),
          entryWorld = body.position, exitWorld = exit, entryNormal = entryNormal, exitNormal = exitNormal,
          speed = BoplFixedMath.Fix.Max((BoplFixedMath.Fix)12L, ExpansionCatalog.DrillSource.minUndergroundSpeed)
        };
        traversal.entryLocal = traversal.Local(body.position);
        traversal.exitLocal = traversal.Local(exit);
        traversal.physicsEnabled = physics.enabled;
        traversal.simulated = body.simulated;
        traversal.colliderEnabled = traversal.collider.enabled;
        physics.UnGround(true, false);
        body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
        physics.enabled = false;
        body.simulated = false;
        traversal.collider.enabled = false;
        traversal.Active = true;
        AudioManager.Get().Play("drill_underground_enter");
        return traversal;
      }
      return null;
    }

    /// <summary>
    /// Projects onto the ground body's right and up axes and divides by its scale, floored at
    /// 0.001; World maps the result back.
    /// </summary>
    private Vec2 Local(Vec2 world)
    {
      BoplBody body = ground.GetGroundBody();
      Vec2 relative = world - body.position;
      return new Vec2(Vec2.Dot(relative, body.right), Vec2.Dot(relative, body.up)) /
        BoplFixedMath.Fix.Max((BoplFixedMath.Fix)0.001m, body.Scale);
    }

    private Vec2 World(Vec2 local)
    {
      BoplBody body = ground.GetGroundBody();
      return body.position + (body.right * local.x + body.up * local.y) * body.Scale;
    }

    /// <summary>
    /// Returns false when the ground is gone or inactive; otherwise recomputes both ends and their
    /// normals from the stored local points.
    /// </summary>
    private bool Refresh()
    {
      if (ground == null || ground.IsDestroyed || !ground.gameObject.activeInHierarchy)
      {
        return false;
      }
      ground.UpdateBounds();
      entryWorld = World(entryLocal);
      exitWorld = World(exitLocal);
      entryNormal = ground.currentNormal(entryWorld);
      exitNormal = ground.currentNormal(exitWorld);
      return true;
    }

    /// <summary>
    /// Returns true once the traversal is over, whether it arrived, was aborted or was never
    /// active, and false while still moving.
    /// </summary>
    internal bool Advance(BoplFixedMath.Fix delta)
    {
      if (!Active)
      {
        return true;
      }
      if (!Refresh())
      {
        Abort();
        return true;
      }
      // Accelerates by at least 20 per unit of delta, capped at 40, e.g. speed 12 with delta 0.1
      // becomes 14.
      speed = BoplFixedMath.Fix.Min((BoplFixedMath.Fix)40L,
        speed + BoplFixedMath.Fix.Max((BoplFixedMath.Fix)20L, ExpansionCatalog.DrillSource.drillstr) * delta);
      BoplFixedMath.Fix length = Vec2.Distance(entryWorld, exitWorld);
      distanceTravelled = BoplFixedMath.Fix.Min(length, distanceTravelled + speed * delta);
      body.position = entryWorld + (exitWorld - entryWorld) * Progress;
      body.transform.position = (Vector3)body.position;
      if (distanceTravelled < length)
      {
        return false;
      }
      Resolve(true);
      Restore();
      if (Safe)
      {
        AudioManager.Get().Play("drill_underground_exit");
      }
      return true;
    }

    /// <summary>
    /// A spot is free when it is inside scene bounds, above water by the radius unless on a space
    /// level, and no rounded rect touches the circle.
    /// </summary>
    private static bool Free(Vec2 position, BoplFixedMath.Fix radius) =>
      SceneBounds.IsInSceneBounds(position) &&
      (Constants.isSpaceLevel || position.y > SceneBounds.WaterHeight + radius) &&
      DetPhysics.Get().circleCastRoundedRect(position, radius, ref exitHits) == 0;

    private static PhysicsParent[] exitHits = new PhysicsParent[32];

    /// <summary>
    /// Tries the preferred end first, then the other, stepping out along that end's normal from 0
    /// to 3 in steps of 0.5. If all fourteen spots fail, Safe is false and the body stays where it
    /// was.
    /// </summary>
    private void Resolve(bool preferExit)
    {
      for (int pass = 0; pass < 2; pass++)
      {
        bool exit = pass == 0 ? preferExit : !preferExit;
        Vec2 point = exit ? exitWorld : entryWorld, normal = exit ? exitNormal : entryNormal;
        for (int i = 0; i < 7; i++)
        {
          Vec2 candidate = point + normal * (BoplFixedMath.Fix)(long)i * (BoplFixedMath.Fix)0.5m;
          if (!Free(candidate, physics.radius))
          {
            continue;
          }
          body.position = candidate;
          body.transform.position = (Vector3)candidate;
          resolvedNormal = normal;
          Safe = true;
          return;
        }
      }
      Safe = false;
    }

    internal void Abort()
    {
      if (!Active)
      {
        return;
      }
      Refresh();
      // The exit side is preferred once at least halfway, e.g. progress 0.4 tries the entry first.
      Resolve(Progress >= (BoplFixedMath.Fix)0.5m);
      Restore();
    }

    private void Restore()
    {
      Active = false;
      if (physics != null)
      {
        physics.enabled = physicsEnabled;
      }
      if (body != null)
      {
        body.simulated = simulated;
      }
      if (collider != null && !collider.IsDestroyed)
      {
        collider.enabled = colliderEnabled;
        // Collider positions are updated because the body moved while the collider was off.
        collider.UpdatePhysicsPositions();
      }
    }
  }
}
