/*
 * Glues sticky rounded-rectangle platforms into BoPL CompositeBody instances so that the
 * deterministic solver moves each glued set as one rigid body, and records every set in a static
 * list of groups. Join merges two parts, plus any tracked composites they already belong to, into
 * a new composite. The new composite gets a momentum-weighted velocity, and the parts' animation
 * components are switched off. Dissolve takes a group apart, gives each part that carries circle
 * or box attachments its own composite, and restores the saved component states. Sync projects the
 * composite pose onto every member collider, and onto FixTransforms when asked. Harmony patches on
 * the physics step, composite sync, destruction, scaling and attachment placement keep groups and
 * solver consistent, and the rebuilding flag stops Join and nested Dissolve calls while a dissolve
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    // Stickers rigidify into real BoPL rigid bodies. The composite's fixed-point
    // integrator does the physical velocity answer; GlueRigid keeps only the
    // ownership mapping and bond set around that solver.
    internal static class GlueRigid
    {
        /// <summary>
        /// One glued set: its composite, its sticky parts, the glue blobs bonding them, the
        /// animation components it switched off, and the sticky part that each circle or box
        /// attachment rides on.
        /// </summary>
        private sealed class Group
        {
            /// <summary>
            /// The composite created by Build; a group whose composite is destroyed is no longer
            /// returned by Find.
            /// </summary>
            internal CompositeBody Body;
            internal readonly List<StickyRoundedRectangle> Parts = new List<StickyRoundedRectangle>();
            internal readonly List<GlueBlob> Bonds = new List<GlueBlob>();
            /// <summary>
            /// Value is the enabled flag the component had when it was first absorbed; Dissolve
            /// writes it back, and merges keep the first recorded value.
            /// </summary>
            internal readonly Dictionary<MonoBehaviour, bool> Motors = new Dictionary<MonoBehaviour, bool>();
            /// <summary>
            /// Keyed by circle or box collider instance id; Dissolve uses it to hand attachments
            /// back to the right part, and the attachment patches use it to rebase relative
            /// placement.
            /// </summary>
            internal readonly Dictionary<int, StickyRoundedRectangle> Owners = new Dictionary<int, StickyRoundedRectangle>();
        }

        /// <summary>
        /// All live groups; Find scans the list linearly, and Join, Collect and Dissolve add and
        /// remove entries.
        /// </summary>
        private static readonly List<Group> groups = new List<Group>();
        /// <summary>
        /// DetPhysics' private composite list, read by reflection so Build can hand it to
        /// CreateNewComposite and the new composite joins the solver's set.
        /// </summary>
        private static readonly FieldInfo composites = AccessTools.Field(typeof(DetPhysics), "composites");
        /// <summary>
        /// Set only inside Dissolve; while it is set, Join does nothing and a nested Dissolve just
        /// drops the group from the list.
        /// </summary>
        private static bool rebuilding;

        /// <summary>
        /// A part qualifies only if the sticky component and its rounded rect both exist, neither
        /// is destroyed, and the rect's init has run; Raw and the composite lookups depend on that.
        /// </summary>
        internal static bool Valid(StickyRoundedRectangle part)
        {
            return part != null && !part.IsDestroyed && part.rr != null &&
                   !part.rr.IsDestroyed && part.rr.initHasBeenCalled;
        }

        /// <summary>
        /// Finds the solver body entry for a rounded rect by mapping its physics parent's instance
        /// id to a collider index.
        /// </summary>
        private static PhysicsBody Raw(DPhysicsRoundedRect shape)
        {
            DetPhysics physics = DetPhysics.Get();
            return physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(shape.GetPhysicsParent().instanceId)];
        }

        private static Group Find(CompositeBody body)
        {
            // Null body or destroyed composite gives null, so stale composites never map to a
            // group.
            return body == null ? null : groups.FirstOrDefault(x => x.Body == body && !body.IsDestroyed);
        }

        internal static bool Joined(StickyRoundedRectangle a, StickyRoundedRectangle b)
        {
            // True only when both parts are valid and their solver bodies report the same
            // composite, so joining them again would do nothing.
            return Valid(a) && Valid(b) && Raw(a.rr).SameCompositeAs(Raw(b.rr));
        }

        internal static void Join(StickyRoundedRectangle a, StickyRoundedRectangle b, GlueBlob bond, Vec2 contact)
        {
            // Joins are refused during a dissolve, for invalid or identical parts, and for parts
            // that are already rigid together.
            if (rebuilding || !Valid(a) || !Valid(b) || a == b || Joined(a, b))
                return;
            // A part that is still frozen is not glued; a zero or negative FreezeRemaining allows
            // the join.
            LivingStatus aStatus = a.GetComponent<LivingStatus>(), bStatus = b.GetComponent<LivingStatus>();
            if ((aStatus != null && aStatus.FreezeRemaining > Fix.Zero) ||
                (bStatus != null && bStatus.FreezeRemaining > Fix.Zero))
                return;

            // Bounds are refreshed first so that the closest-point queries use each part's current
            // pose.
            a.UpdateBounds();
            b.UpdateBounds();
            // Starts from the contact point and alternately projects onto each outline, four
            // passes in all, which walks ar and br toward a mutually closest pair.
            Vec2 ar = a.GetClosestPoint(contact), br = b.GetClosestPoint(ar);
            for (int i = 0; i < 3; i++)
            {
                ar = a.GetClosestPoint(br);
                br = b.GetClosestPoint(ar);
            }
            // gap points from b's surface point to a's, so adding it to b closes the distance, and
            // subtracting it from a does the same.
            Vec2 gap = ar - br;
            // The allowed gap scales with the blob: with EffectScale 2, points up to 0.5 apart are
            // glued, and 0.6 apart are not.
            if (Vec2.Magnitude(gap) > (Fix)0.25 * bond.EffectScale)
                return;
            Vec2 _;
            // The blob itself must overlap a's surface point at zero radius; the out value is not
            // needed.
            if (!bond.Touches(ar, Fix.Zero, out _))
                return;

            PhysicsBody aRaw = a.rr.GetBody(), bRaw = b.rr.GetBody();
            // Linear and angular velocity are each combined with inverse-mass weighting; angular
            // values are packed into the x component of a Vec2 so the same helper serves, and x is
            // read back.
            Vec2 velocity = ExpansionMath.GlueMomentum(aRaw.velocity, aRaw.inverseMass,
                bRaw.velocity, bRaw.inverseMass);
            Fix angular = ExpansionMath.GlueMomentum(new Vec2(aRaw.angularVelocity, Fix.Zero),
                aRaw.inverseMomentOfInertia, new Vec2(bRaw.angularVelocity, Fix.Zero),
                bRaw.inverseMomentOfInertia).x;
            BoplBody bBody = b.GetGroundBody();
            // Only a movable body is shifted: b when it has mass, otherwise a in the opposite
            // direction; if both are static, nothing moves. Move shifts a whole tracked composite,
            // and the fallback moves the lone body and refreshes its collider positions.
            if (bRaw.inverseMass > Fix.Zero)
            {
                if (!Move(bBody, gap))
                {
                    bBody.position += gap;
                    b.rr.UpdatePhysicsPositions();
                }
            }
            else if (aRaw.inverseMass > Fix.Zero && !Move(a.GetGroundBody(), -gap))
            {
                a.GetGroundBody().position -= gap;
                a.rr.UpdatePhysicsPositions();
            }

            // Collect pulls in both parts, or every member of a composite they already sit in, so
            // chains of joins end up as one group.
            Group group = new Group();
            List<int> circles = new List<int>(), boxes = new List<int>();
            Collect(a, group, circles, boxes);
            Collect(b, group, circles, boxes);
            // Sorting by HierarchyNumber makes the lowest-numbered part rects[0], which Build uses
            // as the composite's root and pose source.
            group.Parts.Sort((x, y) => x.HierarchyNumber.CompareTo(y.HierarchyNumber));
            group.Bonds.Add(bond);
            // Each AnimateVelocity and AnimateGround is recorded once with its current enabled
            // state and switched off, so it does not drive the part while the solver moves the
            // group.
            foreach (StickyRoundedRectangle part in group.Parts)
            {
                AnimateVelocity motion = part.GetComponent<AnimateVelocity>();
                AnimateGround ground = part.GetComponent<AnimateGround>();
                if (motion != null && !group.Motors.ContainsKey(motion))
                {
                    group.Motors.Add(motion, motion.enabled); motion.enabled = false;
                }
                if (ground != null && !group.Motors.ContainsKey(ground))
                {
                    group.Motors.Add(ground, ground.enabled); ground.enabled = false;
                }
            }
            // Instance ids follow the sorted order, so the first entry is the root rectangle.
            List<int> rects = group.Parts.Select(x => x.rr.GetPhysicsParent().instanceId).ToList();
            group.Body = Build(rects, circles, boxes, velocity, angular);
            // Fix.Min keeps the smaller drag value, capping the composite's air and rotational
            // drag at 0.97.
            group.Body.combinedBody.airDrag = Fix.Min(group.Body.combinedBody.airDrag, (Fix)0.97);
            group.Body.combinedBody.rotationalDrag = Fix.Min(group.Body.combinedBody.rotationalDrag, (Fix)0.97);
            DetPhysics physics = DetPhysics.Get();
            // Owners are resolved after Build, against the full part list, for every circle and
            // box carried over from earlier composites.
            foreach (int id in circles)
                group.Owners[id] = Owner(physics.circles.physicsParents[physics.circles.ColliderIndex(id)], group);
            foreach (int id in boxes)
                group.Owners[id] = Owner(physics.boxes.physicsParents[physics.boxes.ColliderIndex(id)], group);
            groups.Add(group); AbilityAudio.Play("hand-grab", 0.35f, 0.65f);
        }

        /// <summary>
        /// Adds a part to the new group. If the part sits in a composite, the whole composite is
        /// absorbed: a tracked group is removed with its bonds and motor states carried over, all
        /// valid sticky owners of its rects and all its circle and box ids are gathered without
        /// duplicates, and the old composite is unlinked and reset.
        /// </summary>
        private static void Collect(StickyRoundedRectangle part, Group into, List<int> circles, List<int> boxes)
        {
            CompositeBody old = Raw(part.rr).compositeParent;
            if (old == null || old.IsDestroyed)
            {
                if (!into.Parts.Contains(part)) into.Parts.Add(part);
                return;
            }
            Group existing = Find(old);
            if (existing != null)
            {
                groups.Remove(existing);
                foreach (GlueBlob bond in existing.Bonds)
                    if (!into.Bonds.Contains(bond)) into.Bonds.Add(bond);
                foreach (KeyValuePair<MonoBehaviour, bool> motor in existing.Motors)
                    if (!into.Motors.ContainsKey(motor.Key)) into.Motors.Add(motor.Key, motor.Value);
            }
            DetPhysics physics = DetPhysics.Get();
            foreach (int id in old.roundedRectIds)
            {
                int index = physics.roundedRects.ColliderIndex(id);
                StickyRoundedRectangle owner = physics.roundedRects.physicsParents[index].fixTrans.GetComponent<StickyRoundedRectangle>();
                if (Valid(owner) && !into.Parts.Contains(owner)) into.Parts.Add(owner);
            }
            foreach (int id in old.circleIds) if (!circles.Contains(id)) circles.Add(id);
            foreach (int id in old.boxIds) if (!boxes.Contains(id)) boxes.Add(id);
            ClearParents(old);
            old.Reset();
        }

        /// <summary>
        /// Detaches every member body still registered in the solver from the composite, so each
        /// one simulates on its own until a new composite claims it.
        /// </summary>
        private static void ClearParents(CompositeBody body)
        {
            DetPhysics physics = DetPhysics.Get();
            foreach (int id in body.roundedRectIds)
                if (physics.roundedRects.ContainsParent(id))
                    physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(id)].compositeParent = null;
            foreach (int id in body.circleIds)
                if (physics.circles.ContainsParent(id))
                    physics.circles.physicsBodies[physics.circles.ColliderIndex(id)].compositeParent = null;
            foreach (int id in body.boxIds)
                if (physics.boxes.ContainsParent(id))
                    physics.boxes.physicsBodies[physics.boxes.ColliderIndex(id)].compositeParent = null;
        }

        /// <summary>
        /// Creates a composite registered with DetPhysics. The root rect's body becomes the
        /// combined body with the root's pose and the given velocities, and every member, including
        /// the root at offset zero, is then given a relative pose while mass and inertia are
        /// summed. rects must not be empty.
        /// </summary>
        private static CompositeBody Build(List<int> rects, List<int> circles, List<int> boxes,
            Vec2 velocity, Fix angular)
        {
            DetPhysics physics = DetPhysics.Get();
            CompositeBody body = CompositeBody.CreateNewComposite(
                (List<CompositeBody>)composites.GetValue(physics));
            int first = physics.roundedRects.ColliderIndex(rects[0]);
            FixTransform firstTransform = physics.roundedRects.physicsParents[first].fixTrans;
            body.position = firstTransform.position;
            body.combinedBody = physics.roundedRects.physicsBodies[first];
            body.combinedBody.compositeParent = null;
            body.combinedBody.relativePos = Vec2.zero;
            body.combinedBody.relativeOrientation = Fix.Zero;
            body.combinedBody.orientation = firstTransform.rotation;
            body.combinedBody.velocity = velocity;
            body.combinedBody.angularVelocity = angular;
            body.roundedRectIds.AddRange(rects);
            body.circleIds.AddRange(circles);
            body.boxIds.AddRange(boxes);

            Fix mass = Fix.Zero, inertia = Fix.Zero; bool stationary = false;
            foreach (int id in rects)
            {
                int index = physics.roundedRects.ColliderIndex(id);
                PhysicsBody part = physics.roundedRects.physicsBodies[index];
                SetRelative(ref part, physics.roundedRects.physicsParents[index].fixTrans.position,
                    physics.roundedRects.physicsParents[index].fixTrans.rotation, body, ref mass, ref inertia, ref stationary);
                physics.roundedRects.physicsBodies[index] = part;
            }
            foreach (int id in circles)
            {
                int index = physics.circles.ColliderIndex(id);
                PhysicsBody part = physics.circles.physicsBodies[index];
                SetRelative(ref part, physics.circles.colliders[index].center, part.orientation,
                    body, ref mass, ref inertia, ref stationary);
                physics.circles.physicsBodies[index] = part;
            }
            foreach (int id in boxes)
            {
                int index = physics.boxes.ColliderIndex(id);
                PhysicsBody part = physics.boxes.physicsBodies[index];
                SetRelative(ref part, physics.boxes.colliders[index].center, part.orientation,
                    body, ref mass, ref inertia, ref stationary);
                physics.boxes.physicsBodies[index] = part;
            }
            // A single static member makes the whole composite immovable; inverse inertia is zero
            // only when no member added inertia.
            body.combinedBody.inverseMass = stationary || mass <= Fix.Zero ? Fix.Zero : Fix.One / mass;
            body.combinedBody.inverseMomentOfInertia = inertia <= Fix.Zero ? Fix.Zero : Fix.One / inertia;
            // Places the colliders at once without touching transforms; composites with fewer than
            // two rects are skipped by Sync.
            Sync(body, false);
            return body;
        }

        /// <summary>
        /// Stores a member's pose in the composite frame. The world offset is rotated by the
        /// negated composite orientation, which Sync undoes by rotating forward. Mass and inertia
        /// sums are taken about body.position, the root's position, not the centre of mass.
        /// </summary>
        private static void SetRelative(ref PhysicsBody part, Vec2 at, Fix rotation, CompositeBody body,
            ref Fix mass, ref Fix inertia, ref bool stationary)
        {
            Vec2 local = at - body.position;
            part.relativePos = Vec2.ComplexMul(local, new Vec2(-body.combinedBody.orientation));
            part.relativeOrientation = rotation - body.combinedBody.orientation;
            part.compositeParent = body;
            // A zero inverse mass marks the member static; it then adds no mass or inertia but
            // forces the composite's inverse mass to zero.
            if (part.inverseMass == Fix.Zero) stationary = true;
            if (part.inverseMass > Fix.Zero)
            {
                Fix m = Fix.One / part.inverseMass;
                mass += m;
                // Own moment, or the mass itself when the inverse moment is zero, plus the
                // parallel-axis term: for m 2, inverse moment 0.5 and offset (3,4), this adds 2 +
                // 2·25 = 52.
                inertia += (part.inverseMomentOfInertia > Fix.Zero ? Fix.One / part.inverseMomentOfInertia : m)
                           + m * Vec2.SqrMagnitude(local);
            }
        }

        // Keep the mapping layer and bond logic in lockstep with the BoPL solver.
        private static void Sync(CompositeBody body, bool objects)
        {
            // Composites with fewer than two rects are left to the solver. Each member's world
            // pose is the composite position plus the rotated relativePos, and the composite
            // orientation plus relativeOrientation. With objects set, transforms, sticky bounds
            // and IPlatformAttachable objects are updated as well.
            if (body == null || body.IsDestroyed || body.roundedRectIds.Count < 2) return;
            DetPhysics physics = DetPhysics.Get();
            Vec2 right = new Vec2(body.combinedBody.orientation);
            foreach (int id in body.roundedRectIds)
            {
                if (!physics.roundedRects.ContainsParent(id)) continue;
                int index = physics.roundedRects.ColliderIndex(id);
                PhysicsBody part = physics.roundedRects.physicsBodies[index];
                Vec2 position = body.position + Vec2.ComplexMul(right, part.relativePos);
                Fix rotation = body.combinedBody.orientation + part.relativeOrientation;
                physics.roundedRects.colliders[index].box.center = position;
                physics.roundedRects.colliders[index].SetRotation(rotation);
                physics.roundedRects.physicsBodies[index].orientation = rotation;
                if (objects)
                {
                    FixTransform transform = physics.roundedRects.physicsParents[index].fixTrans;
                    transform.position = position; transform.rotation = rotation;
                }
            }
            // Attachables are repositioned after the rect transforms are written, so they follow
            // the rectangles' new poses.
            if (objects)
            {
                Group group = Find(body);
                if (group != null)
                {
                    foreach (StickyRoundedRectangle part in group.Parts)
                        if (Valid(part)) part.UpdateBounds();
                    foreach (int id in body.circleIds)
                        if (physics.circles.ContainsParent(id))
                            physics.circles.physicsParents[physics.circles.ColliderIndex(id)].fixTrans
                                .GetComponent<IPlatformAttachable>()?.RepositionOnParent();
                    foreach (int id in body.boxIds)
                        if (physics.boxes.ContainsParent(id))
                            physics.boxes.physicsParents[physics.boxes.ColliderIndex(id)].fixTrans
                                .GetComponent<IPlatformAttachable>()?.RepositionOnParent();
                }
            }
            foreach (int id in body.circleIds)
            {
                if (!physics.circles.ContainsParent(id)) continue;
                int index = physics.circles.ColliderIndex(id);
                PhysicsBody part = physics.circles.physicsBodies[index];
                Vec2 position = body.position + Vec2.ComplexMul(right, part.relativePos);
                Fix rotation = body.combinedBody.orientation + part.relativeOrientation;
                physics.circles.colliders[index].center = position;
                physics.circles.physicsBodies[index].orientation = rotation;
                if (objects)
                {
                    FixTransform transform = physics.circles.physicsParents[index].fixTrans;
                    // The transform's rotated offset is subtracted so that the collider centre,
                    // not the transform origin, lands on the computed position.
                    transform.rotation = rotation; transform.position = position -
                        Vec2.ComplexMul(transform.right, transform.offset);
                }
            }
            foreach (int id in body.boxIds)
            {
                if (!physics.boxes.ContainsParent(id)) continue;
                int index = physics.boxes.ColliderIndex(id);
                PhysicsBody part = physics.boxes.physicsBodies[index];
                Vec2 position = body.position + Vec2.ComplexMul(right, part.relativePos);
                Fix rotation = body.combinedBody.orientation + part.relativeOrientation;
                physics.boxes.colliders[index].center = position;
                physics.boxes.colliders[index].SetRotation(rotation);
                physics.boxes.physicsBodies[index].orientation = rotation;
                if (objects)
                {
                    FixTransform transform = physics.boxes.physicsParents[index].fixTrans;
                    transform.rotation = rotation; transform.position = position -
                        Vec2.ComplexMul(transform.right, transform.offset);
                }
            }
        }

        /// <summary>
        /// Called from the hook injected into Simulate; it poses the colliders of every group
        /// without writing transforms.
        /// </summary>
        private static void SyncAll()
        {
            foreach (Group group in groups) Sync(group.Body, false);
        }

        // The mallet rides on circle/box parts too. Resolve the actual sticky rectangle (never the root).
        private static StickyRoundedRectangle Owner(PhysicsParent parent, Group group)
        {
            // Tries the direct parent chain first, then any component's attachedGround field of
            // type StickyRoundedRectangle, and finally the part whose outline is nearest the
            // attachment; the result is null only when the group has no parts.
            StickyRoundedRectangle direct = parent.fixTrans.GetComponentInParent<StickyRoundedRectangle>();
            if (direct != null && group.Parts.Contains(direct)) return direct;
            foreach (MonoBehaviour component in parent.fixTrans.GetComponents<MonoBehaviour>())
            {
                FieldInfo attachment = AccessTools.Field(component.GetType(), "attachedGround");
                if (attachment == null || attachment.FieldType != typeof(StickyRoundedRectangle)) continue;
                direct = attachment.GetValue(component) as StickyRoundedRectangle;
                if (direct != null && group.Parts.Contains(direct)) return direct;
            }
            StickyRoundedRectangle best = null; Fix bestDistance = Fix.MaxValue;
            foreach (StickyRoundedRectangle part in group.Parts)
            {
                part.UpdateBounds();
                // Squared distance is enough to compare candidates; bounds are refreshed before
                // each closest-point query.
                Fix d = Vec2.SqrMagnitude(part.GetClosestPoint(parent.fixTrans.position) - parent.fixTrans.position);
                if (d < bestDistance) { bestDistance = d; best = part; }
            }
            return best;
        }

        internal static bool Move(BoplBody part, Vec2 delta)
        {
            DPhysicsRoundedRect shape = part.GetComponent<DPhysicsRoundedRect>();
            // Returns false unless the body's rounded rect is initialised and belongs to a tracked
            // composite, so the caller moves the body alone.
            Group group = shape == null || !shape.initHasBeenCalled ? null : Find(Raw(shape).compositeParent);
            if (group == null) return false;
            // The shift goes to the composite, and Sync then writes the new pose out to every
            // member and transform.
            group.Body.position += delta;
            Sync(group.Body, true);
            return true;
        }

        internal static void Release(GlueBlob bond)
        {
            // Iterates over a copy because Dissolve removes groups from the list.
            foreach (Group group in groups.ToArray())
                if (group.Bonds.Contains(bond)) Dissolve(group);
        }

        private static void Dissolve(Group group)
        {
            // During another dissolve, or once the composite is gone, the group is only dropped
            // from the list.
            if (rebuilding || group.Body.IsDestroyed) { groups.Remove(group); return; }
            rebuilding = true;
            try
            {
                DetPhysics physics = DetPhysics.Get();
                CompositeBody body = group.Body;
                // Transforms are synced first, so the per-part composites built below start from
                // the group's current pose.
                Sync(body, true);
                // The group's velocities are read before Reset and handed unchanged to every part.
                Vec2 velocity = body.combinedBody.velocity; Fix angular = body.combinedBody.angularVelocity;
                List<int> circles = body.circleIds.ToList(), boxes = body.boxIds.ToList();
                // Attachments that entered the composite after the join get an owner now, so none
                // of them is left without a part.
                foreach (int id in circles)
                    if (physics.circles.ContainsParent(id) && !group.Owners.ContainsKey(id))
                        group.Owners[id] = Owner(physics.circles.physicsParents[physics.circles.ColliderIndex(id)], group);
                foreach (int id in boxes)
                    if (physics.boxes.ContainsParent(id) && !group.Owners.ContainsKey(id))
                        group.Owners[id] = Owner(physics.boxes.physicsParents[physics.boxes.ColliderIndex(id)], group);
                // The composite is unlinked and reset, and the group removed, before any rebuild;
                // the rebuilt composites are not added to groups, so they are not tracked.
                ClearParents(body); body.Reset(); groups.Remove(group);
                foreach (StickyRoundedRectangle part in group.Parts)
                {
                    if (!Valid(part)) continue;
                    List<int> partCircles = circles.Where(id => physics.circles.ContainsParent(id) &&
                        group.Owners.ContainsKey(id) && group.Owners[id] == part).ToList();
                    List<int> partBoxes = boxes.Where(id => physics.boxes.ContainsParent(id) &&
                        group.Owners.ContainsKey(id) && group.Owners[id] == part).ToList();
                    // A part with attachments gets a one-rectangle composite holding them; a bare
                    // part just takes the velocities on its own body.
                    if (partCircles.Count + partBoxes.Count > 0)
                        Build(new List<int> { part.rr.GetPhysicsParent().instanceId }, partCircles, partBoxes, velocity, angular);
                    else
                    {
                        part.GetGroundBody().velocity = velocity; part.GetGroundBody().angularVelocity = angular;
                    }
                }
                foreach (KeyValuePair<MonoBehaviour, bool> motor in group.Motors)
                    if (motor.Key != null)
                    {
                        AnimateVelocity animation = motor.Key as AnimateVelocity;
                        if (animation != null)
                        {
                            // The animation's home becomes the body's current pose, so it resumes
                            // from where the group left it and not from its pose before the join.
                            animation.HomePosition = animation.GetComponent<BoplBody>().position;
                            animation.homeRotation = animation.GetComponent<BoplBody>().rotation;
                        }
                        // Components destroyed in the meantime are skipped; every other component
                        // gets back the enabled flag it had before joining.
                        motor.Key.enabled = motor.Value;
                    }
            }
            finally { rebuilding = false; }
        }

        internal static void Reset()
        {
            // Dissolves every group, then clears the list in case a dissolve only removed its
            // group or left entries behind.
            foreach (Group group in groups.ToArray()) Dissolve(group);
            groups.Clear();
        }

        /// <summary>
        /// Recomputes the combined inverse mass and inertia from the stored relative positions
        /// after a member's mass changed; poses and velocities are left alone.
        /// </summary>
        private static void Reweigh(CompositeBody body)
        {
            DetPhysics physics = DetPhysics.Get();
            Fix mass = Fix.Zero, inertia = Fix.Zero; bool stationary = false;
            foreach (int id in body.roundedRectIds)
                Weigh(physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(id)], ref mass, ref inertia, ref stationary);
            foreach (int id in body.circleIds)
                Weigh(physics.circles.physicsBodies[physics.circles.ColliderIndex(id)], ref mass, ref inertia, ref stationary);
            foreach (int id in body.boxIds)
                Weigh(physics.boxes.physicsBodies[physics.boxes.ColliderIndex(id)], ref mass, ref inertia, ref stationary);
            body.combinedBody.inverseMass = stationary || mass <= Fix.Zero ? Fix.Zero : Fix.One / mass;
            body.combinedBody.inverseMomentOfInertia = inertia <= Fix.Zero ? Fix.Zero : Fix.One / inertia;
        }

        /// <summary>
        /// The same accumulation as in SetRelative, but using the stored relativePos instead of a
        /// fresh world offset.
        /// </summary>
        private static void Weigh(PhysicsBody part, ref Fix mass, ref Fix inertia, ref bool stationary)
        {
            if (part.inverseMass == Fix.Zero) stationary = true;
            if (part.inverseMass <= Fix.Zero) return;
            Fix m = Fix.One / part.inverseMass;
            mass += m;
            inertia += (part.inverseMomentOfInertia > Fix.Zero ? Fix.One / part.inverseMomentOfInertia : m)
                       + m * Vec2.SqrMagnitude(part.relativePos);
        }

        /// <summary>
        /// For a circle or box collider, returns the sticky part it rides on inside a tracked group
        /// and caches it in Owners. Null is returned when the collider is not initialised, not
        /// registered, or its composite is untracked.
        /// </summary>
        private static StickyRoundedRectangle Attachment(IPhysicsCollider shape, out Group group)
        {
            group = null;
            if (shape == null || !shape.initHasBeenCalled) return null;
            PhysicsParent parent = shape.GetPhysicsParent();
            DetPhysics physics = DetPhysics.Get();
            bool circle = shape.shape == Shape.Circle;
            if (circle ? !physics.circles.ContainsParent(parent.instanceId) : !physics.boxes.ContainsParent(parent.instanceId))
                return null;
            CompositeBody body = circle
                ? physics.circles.physicsBodies[physics.circles.ColliderIndex(parent.instanceId)].compositeParent
                : physics.boxes.physicsBodies[physics.boxes.ColliderIndex(parent.instanceId)].compositeParent;
            group = Find(body);
            if (group == null) return null;
            StickyRoundedRectangle owner;
            if (!group.Owners.TryGetValue(parent.instanceId, out owner))
            {
                owner = Owner(parent, group);
                group.Owners[parent.instanceId] = owner;
            }
            return owner;
        }

        // Scale writes physical BoPL body properties directly because a perfectly
        // rigid exact sticker composite has no unbalanced rigidity force.
        [HarmonyPatch(typeof(BoplBody), "UpdateSim")]
        private static class ResizeMember
        {
            /// <summary>
            /// Prefix records prevScale only for members of tracked groups; zero means skip.
            /// Postfix rescales that rect's inverse mass and inverse moment when the scale changed,
            /// then reweighs the composite.
            /// </summary>
            private static readonly FieldInfo scale = AccessTools.Field(typeof(BoplBody), "prevScale");
            private static void Prefix(BoplBody __instance, out Fix __state)
            {
                DPhysicsRoundedRect shape = __instance.GetComponent<DPhysicsRoundedRect>();
                __state = shape != null && shape.initHasBeenCalled && Find(Raw(shape).compositeParent) != null
                    ? (Fix)scale.GetValue(__instance) : Fix.Zero;
            }
            private static void Postfix(BoplBody __instance, Fix __state)
            {
                if (__state <= Fix.Zero) return;
                DPhysicsRoundedRect shape = __instance.GetComponent<DPhysicsRoundedRect>();
                Group group = Find(Raw(shape).compositeParent);
                if (group == null) return;
                Fix now = (Fix)scale.GetValue(__instance);
                if (now == __state) return;
                DetPhysics physics = DetPhysics.Get();
                int index = physics.roundedRects.ColliderIndex(shape.GetPhysicsParent().instanceId);
                physics.roundedRects.physicsBodies[index].inverseMass =
                    ExpansionMath.RescaleMass(physics.roundedRects.physicsBodies[index].inverseMass, __state, now);
                physics.roundedRects.physicsBodies[index].inverseMomentOfInertia =
                    ExpansionMath.RescaleMass(physics.roundedRects.physicsBodies[index].inverseMomentOfInertia, __state, now);
                Reweigh(group.Body);
            }
        }

        // Circle mallet and floor box write member-local solver placement that
        // must be redirected through their sticky rectangle's relative transform.
        [HarmonyPatch]
        private static class AttachmentPosition
        {
            /// <summary>
            /// Patches both the circle and the box variants of the method that sets an attachment's
            /// relative placement.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(DPhysicsCircle), "SetRelativePositionOfChildBody");
                yield return AccessTools.Method(typeof(DPhysicsBox), "SetRelativePositionOfChildBody");
            }
            /// <summary>
            /// An offset given relative to the owning sticky rect is rebased into the composite
            /// frame: it is rotated by the rect's relative orientation and the rect's relativePos
            /// is added. For example, relativePos (2,0) at zero orientation and offset (0,1) give
            /// (2,1).
            /// </summary>
            private static void Prefix(IPhysicsCollider __instance, ref Vec2 relativePos,
                ref Vec2 relativeRightVector)
            {
                Group group;
                StickyRoundedRectangle owner = Attachment(__instance, out group);
                if (owner == null) return;
                PhysicsBody raw = Raw(owner.rr);
                Vec2 right = new Vec2(raw.relativeOrientation);
                relativePos = raw.relativePos + Vec2.ComplexMul(right, relativePos);
                relativeRightVector = Vec2.ComplexMul(right, relativeRightVector);
            }
        }

        [HarmonyPatch]
        private static class AttachmentRotation
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(DPhysicsCircle), "SetRelativeOrientationOfChildBody");
                yield return AccessTools.Method(typeof(DPhysicsBox), "SetRelativeOrientationOfChildBody");
            }
            /// <summary>
            /// The rotation is rebased the same way, by adding the owning rect's orientation within
            /// the composite.
            /// </summary>
            private static void Prefix(IPhysicsCollider __instance, ref Fix rotation)
            {
                Group group;
                StickyRoundedRectangle owner = Attachment(__instance, out group);
                if (owner != null) rotation = rotation + Raw(owner.rr).relativeOrientation;
            }
        }

        // Spike is fixed-speed movement, not a body. Reuse BoPL's own shape/surface query to choose the exact target.
        [HarmonyPatch(typeof(SpikeAttack), "Initialize")]
        private static class SpikeThrough
        {
            /// <summary>
            /// When a spike starts on a glued part, a ray is cast from the surface point along the
            /// spike's down direction through every part, and the deepest hit wins. On a change,
            /// the surface point is pushed along the ray by that depth, and the spike is
            /// re-attached and reparented keeping its world pose.
            /// </summary>
            private static void Prefix(SpikeAttack __instance, ref Vec2 surfacePosition,
                ref StickyRoundedRectangle attachedGround)
            {
                if (!Valid(attachedGround)) return;
                Group group = Find(Raw(attachedGround.rr).compositeParent);
                if (group == null) return;
                Vec2 direction = -__instance.GetComponent<FixTransform>().up;
                // Only positive depths can win; if no part beats zero, the original ground is
                // kept.
                Fix nearest = Fix.Zero; StickyRoundedRectangle best = attachedGround;
                Fix distance = default(Fix), depth = default(Fix);
                foreach (StickyRoundedRectangle part in group.Parts)
                {
                    if (!Valid(part)) continue;
                    if (Raycast.RayCastRoundedRect(surfacePosition, direction, part.rr.GetRoundedRect(),
                            ref distance, ref depth) && depth > nearest)
                    { nearest = depth; best = part; }
                }
                if (best == attachedGround) return;
                surfacePosition += direction * nearest;
                attachedGround = best;
                __instance.transform.SetParent(best.transform, true);
                __instance.GetComponent<FixTransform>().position = surfacePosition;
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "SynCompositeToFixTransAndRelativeValues")]
        private static class SyncAfter
        {
            /// <summary>
            /// Runs after the game syncs a composite, re-projecting member colliders for tracked
            /// groups only.
            /// </summary>
            private static void Postfix(CompositeBody b) { if (Find(b) != null) Sync(b, false); }
        }

        [HarmonyPatch(typeof(DetPhysics), "Simulate")]
        private static class Integrate
        {
            /// <summary>
            /// Walks backwards because Dissolve removes entries. A group with a destroyed, inactive
            /// or disabled part is dissolved; in every other group the animation components are
            /// switched off again before each step.
            /// </summary>
            private static void Prefix()
            {
                for (int i = groups.Count - 1; i >= 0; i--)
                {
                    if (groups[i].Parts.Any(x => !Valid(x) || !x.gameObject.activeInHierarchy ||
                                                 !x.rr.enabled))
                        Dissolve(groups[i]);
                    else foreach (MonoBehaviour motor in groups[i].Motors.Keys)
                        if (motor != null) motor.enabled = false;
                }
            }

            /// <summary>
            /// Inserts a call to SyncAll before the first store of zero into bbCount in Simulate.
            /// The original instruction's labels move to the hook, so jumps to that point also run
            /// it.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> list = instructions.ToList();
                FieldInfo bbCount = AccessTools.Field(typeof(DetPhysics), "bbCount");
                bool injected = false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (!injected && i + 2 < list.Count && list[i].opcode == OpCodes.Ldarg_0 &&
                        list[i + 1].opcode == OpCodes.Ldc_I4_0 && list[i + 2].opcode == OpCodes.Stfld &&
                        Equals(list[i + 2].operand, bbCount))
                    {
                        CodeInstruction hook = new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(GlueRigid), "SyncAll"));
                        hook.labels.AddRange(list[i].labels); list[i].labels.Clear(); yield return hook;
                        injected = true;
                    }
                    yield return list[i];
                }
                // Patching fails outright when the pattern is absent, instead of running without
                // the per-step sync.
                if (!injected) throw new InvalidOperationException("Glue composite integration hook not found");
            }
            /// <summary>
            /// After the step, the solved composite poses are written to every member's colliders
            /// and transforms.
            /// </summary>
            private static void Postfix()
            {
                foreach (Group group in groups) Sync(group.Body, true);
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "DestroyRoundedRect")]
        private static class DeletePart
        {
            /// <summary>
            /// A rounded rect being destroyed inside a tracked group dissolves the group before the
            /// solver removes the rect.
            /// </summary>
            private static void Prefix(PhysicsParent physicsParent)
            {
                DetPhysics physics = DetPhysics.Get();
                if (!physics.roundedRects.ContainsParent(physicsParent.instanceId)) return;
                Group group = Find(physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(physicsParent.instanceId)].compositeParent);
                if (group != null) Dissolve(group);
            }
        }

        [HarmonyPatch]
        private static class RemoveAttachment
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(DetPhysics), "RemoveCircleFromComposite");
                yield return AccessTools.Method(typeof(DetPhysics), "RemoveBoxFromComposite");
            }
            /// <summary>
            /// For a tracked group, dissolves it instead of running the original on the group's
            /// composite. If the attachment has since landed in a rebuilt per-part composite, that
            /// composite is untracked, so the nested call runs the original normally. Returning
            /// false skips the original for the dissolved composite.
            /// </summary>
            private static bool Prefix(int __0, CompositeBody b, MethodBase __originalMethod)
            {
                Group group = Find(b);
                if (group == null) return true;
                Dissolve(group);
                DetPhysics physics = DetPhysics.Get();
                if (__originalMethod.Name == "RemoveCircleFromComposite" && physics.circles.ContainsParent(__0))
                {
                    CompositeBody body = physics.circles.physicsBodies[physics.circles.ColliderIndex(__0)].compositeParent;
                    if (body != null && !body.IsDestroyed) physics.RemoveCircleFromComposite(__0, body);
                }
                if (__originalMethod.Name == "RemoveBoxFromComposite" && physics.boxes.ContainsParent(__0))
                {
                    CompositeBody body = physics.boxes.physicsBodies[physics.boxes.ColliderIndex(__0)].compositeParent;
                    if (body != null && !body.IsDestroyed) physics.RemoveBoxFromComposite(__0, body);
                }
                return false;
            }
        }
    }
}
