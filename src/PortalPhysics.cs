/*
 * Harmony patches hook the physics step and teleport loose objects through portal gates before
 * integration. A Simulate prefix records the step's delta. After positions sync, the transport
 * postfix predicts each eligible body's displacement and looks for a gate along it. If no terrain
 * is closer, it moves the body to the partner gate's output, for up to four hops. The exits map
 * remembers the gate a body last came out of and feeds it back into the next search. Gates are
 * also kept out of native contact callbacks and native raycasts.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    internal static class PortalPhysics
    {
        /// <summary>
        /// Holds the gate each body last arrived through. An entry lapses once the body is farther
        /// from that gate's center than the gate radius plus its own radius plus Clearance.
        /// </summary>
        private static readonly Dictionary<BoplBody, PortalGate> exits = new Dictionary<BoplBody, PortalGate>();
        /// <summary>
        /// Dead entries are collected here and removed after enumeration, because the dictionary
        /// can't change while it is being enumerated.
        /// </summary>
        private static readonly List<BoplBody> stale = new List<BoplBody>();
        /// <summary>
        /// Set by the Simulate prefix and zero while time is stopped. A zero value makes the
        /// transport postfix return at once.
        /// </summary>
        private static Fix physicsDelta;

        internal static void Clear()
        {
            exits.Clear();
        }

        /// <summary>
        /// Returns a bounding radius. Box extents (3,4) give 5, a rounded rect adds its corner
        /// radius, and any other body falls back to half its scale.
        /// </summary>
        private static Fix BodyRadius(BoplBody body)
        {
            DPhysicsCircle circle = body.GetComponent<DPhysicsCircle>();
            if (circle != null)
            {
                return circle.radius;
            }

            DPhysicsBox box = body.GetComponent<DPhysicsBox>();
            if (box != null)
            {
                return Vec2.Magnitude(box.CalcExtents());
            }

            DPhysicsRoundedRect rect = body.GetComponent<DPhysicsRoundedRect>();
            if (rect != null)
            {
                return Vec2.Magnitude(rect.CalcExtents()) + rect.radius;
            }

            return (Fix)0.5m * body.Scale;
        }

        [HarmonyPatch(typeof(DetPhysics), "PrepareCollisionCallBacks")]
        private static class NoSolidContact
        {
            /// <summary>
            /// Returning false skips the original whenever either side carries a PortalGate, so
            /// gates produce no solid contacts. A null fixTrans counts as not a gate.
            /// </summary>
            private static bool Prefix(PhysicsParent p1, PhysicsParent p2)
            {
                return (p1.fixTrans == null || p1.fixTrans.GetComponent<PortalGate>() == null) && (p2.fixTrans == null || p2.fixTrans.GetComponent<PortalGate>() == null);
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "RaycastToClosest")]
        private static class InvisibleToNativeRays
        {
            /// <summary>
            /// Disables only gate circles that are currently enabled and records them, leaving
            /// __state null when there are none.
            /// </summary>
            private static void Prefix(out List<DPhysicsCircle> __state)
            {
                __state = null;
                foreach (PortalGate gate in PortalGate.Active)
                {
                    if (gate == null || gate.IsDestroyed) continue;
                    DPhysicsCircle circle = gate.GetComponent<DPhysicsCircle>();
                    if (!circle.enabled) continue;
                    if (__state == null) __state = new List<DPhysicsCircle>();
                    __state.Add(circle);
                    circle.enabled = false;
                }
            }

            /// <summary>
            /// The finalizer runs even if the raycast throws, so every disabled circle is turned
            /// back on unless it was destroyed.
            /// </summary>
            private static void Finalizer(List<DPhysicsCircle> __state)
            {
                if (__state == null) return;
                foreach (DPhysicsCircle circle in __state)
                {
                    if (circle != null && !circle.IsDestroyed) circle.enabled = true;
                }
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "Simulate")]
        private static class PhysicsStep
        {
            private static void Prefix(Fix deltaTime)
            {
                physicsDelta = GameTime.IsTimeStopped() ? Fix.Zero : deltaTime;
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "SyncAllPhysicsObjectsToFixTransformPosition")]
        private static class TransportBeforeIntegration
        {
            private static void Postfix(DetPhysics __instance)
            {
                if (PortalGate.Active.Count == 0 || physicsDelta <= Fix.Zero) return;
                stale.Clear();
                foreach (KeyValuePair<BoplBody, PortalGate> pair in exits)
                {
                    if (pair.Key == null || pair.Key.IsDestroyed || pair.Value == null || pair.Value.IsDestroyed)
                    {
                        stale.Add(pair.Key);
                    }
                }
                foreach (BoplBody body in stale) exits.Remove(body);

                // Only items, projectiles, boulders, orbs and ability pickups are transported.
                // Held objects, gates and player parts are skipped.
                foreach (MonoUpdatable updatable in Updater.updatables)
                {
                    BoplBody body = updatable as BoplBody;
                    if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy ||
                        body.IsBeingHeld() || body.GetComponent<PortalGate>() != null ||
                        body.GetComponent<PlayerBody>() != null || body.GetComponent<PlayerCollision>() != null) continue;
                    if (body.GetComponent<Item>() == null && body.GetComponent<Projectile>() == null &&
                        body.GetComponent<Boulder>() == null && body.GetComponent<Orb>() == null &&
                        body.GetComponent<DynamicAbilityPickup>() == null) continue;
                    IPhysicsCollider collider = body.GetComponent<IPhysicsCollider>();
                    if (collider == null || collider.IsDestroyed || !collider.enabled ||
                        !collider.initHasBeenCalled || collider.IsComposite()) continue;
                    PhysicsBody physics = collider.GetBody();
                    // Bodies with zero inverse mass are immovable and never teleported.
                    if (physics.inverseMass <= Fix.Zero) continue;
                    Fix radius = BodyRadius(body);
                    PortalGate arrival;
                    // The arrival gate is released once the body has fully left it, so it can
                    // enter that gate again.
                    if (exits.TryGetValue(body, out arrival) &&
                        Vec2.Distance(body.position, arrival.Center) > arrival.Radius + radius + PortalMath.Clearance)
                    {
                        exits.Remove(body);
                        arrival = null;
                    }
                    // Predicts this step's velocity from gravity, applied force and air drag, then
                    // derives the travel distance and unit direction.
                    Vec2 velocity = (physics.velocity + physicsDelta * new Vec2(Fix.Zero,
                        __instance.gravityAccel * physics.gravityScale) + GameTime.FixedTimeStep * physics.force *
                        physics.inverseMass) * physics.airDrag;
                    Vec2 displacement = velocity * physicsDelta;
                    Fix distance = Vec2.Magnitude(displacement);
                    // Skipping near-zero travel also keeps the division below from using a zero
                    // distance.
                    if (distance <= (Fix)0.00001m) continue;
                    Vec2 direction = displacement / distance;
                    Vec2 start = body.position;
                    bool moved = false;
                    for (int count = 0; count < 4; count++)
                    {
                        PortalGate entry;
                        Fix hit;
                        if (!PortalGate.Find(start, direction, distance, radius, arrival, out entry, out hit)) break;
                        // The body's own collider is switched off so the terrain ray can't hit it,
                        // and finally restores it even on failure.
                        collider.enabled = false;
                        RaycastInformation terrain;
                        try
                        {
                            terrain = __instance.RaycastToClosestRoundedRect(start, direction, hit);
                        }
                        finally
                        {
                            collider.enabled = true;
                        }
                        // Terrain closer than the gate blocks the hop.
                        if (terrain) break;
                        Vec2 contact = start + direction * hit;
                        start = entry.Output(contact, direction, radius);
                        distance -= hit;
                        // The partner becomes the arrival gate for the next search and for later
                        // steps.
                        arrival = entry.Partner;
                        exits[body] = arrival;
                        entry.Pulse(true);
                        arrival.Pulse(false);
                        moved = true;
                    }
                    if (moved)
                    {
                        // The predicted displacement is subtracted so that moving by it lands at
                        // the output. Example: displacement (2,0), first hop at 1.5, output P
                        // gives position P-(1.5,0), ending at P+(0.5,0).
                        body.position = start + direction * distance - displacement;
                        collider.UpdatePhysicsPositions();
                    }
                }
            }
        }
    }
}
