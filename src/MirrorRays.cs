/*
 * Redirects the rays of three gun types off mirrors and through portals with one Harmony prefix on
 * their Shoot methods. The prefix finds the nearest mirror or portal crossing before the ray's
 * terrain hit and draws the ray only that far. It then calls Shoot again from the new origin and
 * direction, so each bounce re-enters this prefix until a static depth cap stops the chain.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
  [HarmonyPatch]
  internal static class MirrorRays
  {
    /// <summary>
    /// Nesting level of re-entrant Shoot calls, shared by all patched guns. Depths 0 to 3 may
    /// recurse, so one shot makes at most four redirected segments after the first.
    /// </summary>
    private static int depth;
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(ShootScaleChange), nameof(ShootScaleChange.Shoot));
      yield return AccessTools.Method(typeof(ShootDuplicator), nameof(ShootDuplicator.Shoot));
      yield return AccessTools.Method(typeof(ShootQuantum), nameof(ShootQuantum.Shoot));
    }

    private static bool Prefix(MonoBehaviour __instance, Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
      if (MirrorAbility.Active.Count == 0 && PortalGate.Active.Count == 0)
      {
        return true;
      }
      BoplFixedMath.Fix max = (BoplFixedMath.Fix)AccessTools.Field(__instance.GetType(), "maxDistance").GetValue(__instance);
      // Once water was already hit, the scale and duplicator guns switch to the mask without
      // water; the quantum gun always uses its full mask.
      LayerMask mask = (LayerMask)AccessTools.Field(__instance.GetType(), alreadyHitWater && !(__instance is ShootQuantum) ? "collisionMaskNoWater" : "collisionMask").GetValue(__instance);
      RaycastInformation info = DetPhysics.Get().PointCheckAllRoundedRects(firepointFIX);
      if (info)
      {
        return true;
      }
      ShootDuplicator duplicator = __instance as ShootDuplicator;
      info = duplicator == null
        ? DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, max, mask)
        : DetPhysics.Get().RaycastToClosestTriple(firepointFIX, directionFIX, max, mask, duplicator.tripleRaycastRadius);
      BoplFixedMath.Fix maxTerrain = info ? BoplFixedMath.Fix.Min(max, info.nearDist) : max;
      // When the closest hit is itself a mirror, the range is stretched by MirrorMath.Epsilon,
      // still capped at max, so that mirror stays within reach of MirrorHits.Find.
      if (info.pp.fixTrans != null && info.pp.fixTrans.GetComponent<MirrorAbility>() != null)
      {
        maxTerrain = BoplFixedMath.Fix.Min(max, maxTerrain + MirrorMath.Epsilon);
      }
      BoplFixedMath.Fix majorRadius = duplicator == null ? BoplFixedMath.Fix.Zero : duplicator.tripleRaycastRadius;
      bool reflected = MirrorHits.Find(firepointFIX, directionFIX, maxTerrain, majorRadius, out MirrorAbility ability, out BoplFixedMath.Fix reflectedDistance);
      bool portaled = PortalGate.Find(firepointFIX, directionFIX, maxTerrain, majorRadius, null, out PortalGate entry, out BoplFixedMath.Fix portalDistance);
      if (!reflected && !portaled)
      {
        return true;
      }
      // When both are found the nearer one wins and a tie goes to the mirror, e.g. a mirror at 5
      // and a portal at 3 sends the ray through the portal.
      portaled &= !reflected || portalDistance < reflectedDistance;
      if (portaled)
      {
        reflectedDistance = portalDistance;
      }
      if (__instance is ShootScaleChange gun)
      {
        gun.spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, (float)reflectedDistance, false, true);
      }
      else if (duplicator != null)
      {
        duplicator.spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, (float)reflectedDistance, false, true);
      }
      else
      {
        ((ShootQuantum)__instance).spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, (float)reflectedDistance, false, -directionFIX, true);
      }
      // Set before the depth check, so a shot cut off by the cap still counts as fired.
      hasFired = true;
      if (depth >= 4)
      {
        return false;
      }
      Vec2 nextDirection = portaled ? directionFIX : ability.AimDirection;
      Vec2 nextOrigin = portaled ? entry.Output(firepointFIX + directionFIX * reflectedDistance, directionFIX, majorRadius) : ability.OutgoingOrigin;
      if (portaled)
      {
        entry.Pulse(true);
        entry.Partner.Pulse(false);
      }
      else
      {
        ability.ReflectionSound();
      }
      // The finally block restores depth even when the nested Shoot throws.
      depth++;
      try
      {
        ((IGun)__instance).Shoot(nextOrigin, nextDirection, ref hasFired, playerId, alreadyHitWater);
      }
      finally
      {
        depth--;
      }
      return false;
    }
  }
}
