/*
 * Keeps timed frosting patches along terrain perimeters and makes the frosted stretches slippery.
 * Coat spreads patches near an impact, Add merges or caps them, and Clean cuts spans out of them.
 * A postfix on each simulation tick applies queued copies, ages the patches and washes off parts
 * that touch water. Harmony patches on players, sparks, engines, ropes, deaths and beams call At,
 * Covers, Slide or Clean. Patch centres are perimeter parameters in [0,1) while widths are world
 * lengths, so conversions between them divide by the circumference.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal;

internal sealed class CakeSurface : MonoBehaviour
{
    /// <summary>
    /// One frosted span. Local is its centre parameter, Width its world length along the surface,
    /// and Time its remaining life, which each tick reduces.
    /// </summary>
    internal sealed class Patch
    {
        internal CakeSurface Owner;
        internal Fix Local, Width, Scale, Time;
        internal CakeFrostingVisual Visual;
    }

    /// <summary>
    /// Snapshot of a patch without owner or visual, carried between objects by Capture and Queue.
    /// </summary>
    internal sealed class CopyPatch
    {
        internal Fix Local, Width, Scale, Time;
    }

    /// <summary>
    /// Insertion order matters: index 0 is the oldest patch and is the one evicted once 16 exist.
    /// </summary>
    private readonly List<Patch> patches = new List<Patch>();
    /// <summary>
    /// Every live component. Awake adds to it, OnDestroy removes from it, and ticking, cleaning and
    /// Reset walk it.
    /// </summary>
    private static readonly List<CakeSurface> active = new List<CakeSurface>();
    /// <summary>
    /// Returns null when the source has no frosting component. Otherwise it returns copies of the
    /// live patches followed by any copies still pending, so a capture taken right after Queue
    /// loses nothing.
    /// </summary>
    internal static List<CopyPatch> Capture(GameObject source)
    {
        CakeSurface cake = source.GetComponent<CakeSurface>();
        if (cake == null)
            return null;
        List<CopyPatch> copy = new List<CopyPatch>();
        foreach (Patch patch in cake.patches)
            copy.Add(new CopyPatch { Local = patch.Local, Width = patch.Width, Scale = patch.Scale, Time = patch.Time });
        if (cake.pending != null)
            copy.AddRange(cake.pending);
        return copy;
    }

    /// <summary>
    /// Replaces any earlier pending list. The copies only become patches on the next tick, through
    /// Add and its merge and 16-patch rules.
    /// </summary>
    internal static void Queue(GameObject target, List<CopyPatch> copy)
    {
        if (copy == null || copy.Count == 0)
            return;
        CakeSurface cake = target.GetComponent<CakeSurface>();
        if (cake == null)
            cake = target.AddComponent<CakeSurface>();
        cake.pending = new List<CopyPatch>(copy);
    }

    /// <summary>
    /// Speed each item carried from its last Slide call; dropping an entry restarts that item from
    /// rest.
    /// </summary>
    private static readonly Dictionary<MonoBehaviour, Fix> sliding = new Dictionary<MonoBehaviour, Fix>();
    /// <summary>
    /// Reused cast buffer; only the first count entries returned by the cast are read.
    /// </summary>
    private static PhysicsParent[] terrainHits = new PhysicsParent[32];

    internal StickyRoundedRectangle Ground => ground;
    private StickyRoundedRectangle ground;
    private List<CopyPatch> pending;

    private void Awake()
    {
        ground = GetComponent<StickyRoundedRectangle>();
        active.Add(this);
    }

    /// <summary>
    /// With scale 1, each valid, active terrain within 5 gets a patch at its closest point, of
    /// width min(8, 0.8 × circumference) and lasting 12, plus a glue burn of radius 3. The burst
    /// and the sound play even when nothing was hit.
    /// </summary>
    internal static void Coat(Vec2 impact, Fix scale)
    {
        int count = DetPhysics.Get().circleCastRoundedRect(impact, (Fix)5L * scale, ref terrainHits);
        for (int i = 0; i < count; i++)
        {
            StickyRoundedRectangle terrain = terrainHits[i].fixTrans == null ? null : terrainHits[i].fixTrans.GetComponent<StickyRoundedRectangle>();
            if (!GlueRigid.Valid(terrain) || !terrain.gameObject.activeInHierarchy)
                continue;
            terrain.UpdateBounds();
            Vec2 knownPoint = terrain.GetClosestPoint(impact);
            // Drops hits whose nearest surface point lies farther than the search radius.
            if (Vec2.Distance(knownPoint, impact) > (Fix)5L * scale)
                continue;
            CakeSurface surface = terrain.GetComponent<CakeSurface>();
            if (surface == null)
                surface = terrain.gameObject.AddComponent<CakeSurface>();
            surface.Add(terrain.LocalPlayerPosFromPos(knownPoint, Fix.Zero), Fix.Min((Fix)8L * scale, terrain.Circumference() * (Fix)0.8m), scale, (Fix)12L);
            GlueBlob.BurnAt(terrain, knownPoint, (Fix)3L * scale);
        }
        ExpansionVfx.Burst(ExpansionKind.Cake, impact, 0.7f * (float)scale);
        AbilityAudio.Play("molotov-break", 0.4f, 1.6f);
    }

    /// <summary>
    /// A centre within 0.2 × width of an existing patch, measured along the surface, only widens
    /// and extends that patch: width 8 merges within 1.6. Otherwise the oldest patch is evicted
    /// once there are 16, and a new patch with its visual is appended.
    /// </summary>
    private void Add(Fix local, Fix width, Fix scale, Fix time)
    {
        ground.UpdateBounds();
        foreach (Patch old in patches)
        {
            if (ExpansionMath.SurfaceDistance(old.Local, local, ground.Circumference()) < width * (Fix)0.2m)
            {
                old.Width = Fix.Max(old.Width, width);
                old.Time = Fix.Max(old.Time, time);
                return;
            }
        }
        if (patches.Count >= 16)
            Remove(patches[0]);
        Patch fresh = new Patch { Owner = this, Local = local, Width = width, Scale = scale, Time = time };
        patches.Add(fresh);
        fresh.Visual = CakeFrostingVisual.Create(fresh);
    }

    private void Remove(Patch patch)
    {
        patches.Remove(patch);
        if (patch.Visual != null)
            Destroy(patch.Visual.gameObject);
    }

    /// <summary>
    /// True when a patch with time left lies within half its width of the parameter along the
    /// surface. Invalid, inactive or unfrosted terrain gives false.
    /// </summary>
    internal static bool At(StickyRoundedRectangle terrain, Fix parameter)
    {
        if (!GlueRigid.Valid(terrain) || !terrain.gameObject.activeInHierarchy)
            return false;
        CakeSurface surface = terrain.GetComponent<CakeSurface>();
        if (surface == null)
            return false;
        foreach (Patch patch in surface.patches)
            if (patch.Time > Fix.Zero && ExpansionMath.SurfaceDistance(patch.Local, parameter, terrain.Circumference()) <= patch.Width / (Fix)2L)
                return true;
        return false;
    }

    /// <summary>
    /// Measures from the terrain's nearest point to at, allowing 0.7 beyond radius.
    /// </summary>
    internal static bool Covers(StickyRoundedRectangle terrain, Vec2 at, Fix radius)
    {
        if (!GlueRigid.Valid(terrain))
            return false;
        terrain.UpdateBounds();
        Vec2 point = terrain.GetClosestPoint(at);
        return Vec2.Distance(point, at) <= radius + (Fix)0.7m && At(terrain, terrain.LocalPlayerPosFromPos(point, Fix.Zero));
    }

    internal static void CleanNear(Vec2 at, Fix radius)
    {
        foreach (CakeSurface surface in active)
            if (surface != null && GlueRigid.Valid(surface.ground))
            {
                surface.ground.UpdateBounds();
                Vec2 closest = surface.ground.GetClosestPoint(at);
                if (Vec2.Distance(closest, at) <= radius)
                    surface.Clean(surface.ground.LocalPlayerPosFromPos(closest, Fix.Zero), radius);
            }
    }

    /// <summary>
    /// Cuts radius from either side of the parameter out of each overlapping patch and keeps only
    /// remainders wider than 0.25. It walks a snapshot because Remove and Add edit the list.
    /// </summary>
    private void Clean(Fix parameter, Fix radius)
    {
        Fix circumference = ground.Circumference();
        foreach (Patch patch in patches.ToArray())
        {
            // Wraps the signed difference into [-0.5, 0.5). Parameter 0.95 against centre 0.05
            // gives (0.9 + 1.5) % 1 - 0.5 = -0.1, the short way round.
            Fix raw = (parameter - patch.Local + (Fix)1.5m) % Fix.One - (Fix)0.5m;
            Fix offset = raw * circumference, half = patch.Width / (Fix)2L;
            if (Fix.Abs(offset) > half + radius)
                continue;
            // Cut out the cleaned span [left, right] and re-add what survives on each side. With
            // half 4, offset 1 and radius 1: left 0, right 2, a left piece of width 4 and a right
            // piece of width 2.
            Fix left = Fix.Max(-half, offset - radius), right = Fix.Min(half, offset + radius);
            Remove(patch);
            Fix leftWidth = left + half, rightWidth = half - right;
            if (leftWidth > (Fix)0.25m)
                Add((patch.Local + (-half + left) / (Fix)2L / circumference + Fix.One) % Fix.One, leftWidth, patch.Scale, patch.Time);
            if (rightWidth > (Fix)0.25m)
                Add((patch.Local + (right + half) / (Fix)2L / circumference + Fix.One) % Fix.One, rightWidth, patch.Scale, patch.Time);
        }
    }

    /// <summary>
    /// Returns the parameter unchanged when delta is not positive, the item is frozen, or the spot
    /// is unfrosted; the last two cases also clear the stored speed. Speed gains gravity 18 plus
    /// extra, projected on the tangent, and is then damped by 0.98. From rest, a tangent component
    /// of 9 with delta 0.02 gives 0.18 × 0.98 = 0.1764.
    /// </summary>
    internal static Fix Slide(MonoBehaviour item, StickyRoundedRectangle terrain, Fix parameter, Fix delta, Vec2 extra)
    {
        if (delta <= Fix.Zero)
            return parameter;
        LivingStatus status = item.GetComponent<LivingStatus>();
        if (status != null && status.FreezeRemaining > Fix.Zero)
        {
            sliding.Remove(item);
            return parameter;
        }
        if (!At(terrain, parameter))
        {
            sliding.Remove(item);
            return parameter;
        }
        terrain.UpdateBounds();
        Vec2 normal = terrain.currentNormal(terrain.PositionFromLocalPlayerPos(parameter, Fix.Zero));
        Vec2 tangent = new Vec2(normal.y, -normal.x);
        if (!sliding.TryGetValue(item, out Fix speed))
            speed = Fix.Zero;
        speed = (speed + Vec2.Dot(Vec2.down * (Fix)18L + extra, tangent) * delta) * (Fix)0.98m;
        // Speed is a world length, so dividing by the circumference (at least 1) turns it into a
        // parameter step. Adding 2 keeps the sum positive before the wrap.
        Fix next = (parameter + speed * delta / Fix.Max(Fix.One, terrain.Circumference()) + (Fix)2L) % Fix.One;
        // If the step leaves the frosting, eight halvings find the largest tested fraction of the
        // step that is still frosted, to within 1/256. Speed then resets so the item halts at the
        // edge.
        if (!At(terrain, next))
        {
            Fix lo = Fix.Zero, hi = Fix.One, reach = speed * delta / Fix.Max(Fix.One, terrain.Circumference());
            for (int i = 0; i < 8; i++)
            {
                Fix middle = (lo + hi) / (Fix)2L;
                if (At(terrain, (parameter + reach * middle + (Fix)2L) % Fix.One))
                    lo = middle;
                else
                    hi = middle;
            }
            next = (parameter + reach * lo + (Fix)2L) % Fix.One;
            speed = Fix.Zero;
        }
        sliding[item] = speed;
        return next;
    }

    /// <summary>
    /// Fractions 0, 0.5 and 1 give the patch's start, centre and end. Tick cleaning and beam
    /// cleaning each sample nine such points.
    /// </summary>
    internal static void Point(Patch patch, Fix fraction, out Vec2 at, out Vec2 normal)
    {
        StickyRoundedRectangle terrain = patch.Owner.ground;
        Fix local = (patch.Local + patch.Width * (fraction - (Fix)0.5m) / Fix.Max(Fix.One, terrain.Circumference()) + (Fix)2L) % Fix.One;
        at = terrain.PositionFromLocalPlayerPos(local, Fix.Zero);
        normal = terrain.currentNormal(at);
    }

    /// <summary>
    /// Destroys every visual and component and clears the shared state. It walks snapshots because
    /// Remove edits the patch lists.
    /// </summary>
    internal static void Reset()
    {
        foreach (CakeSurface surface in active.ToArray())
            if (surface != null)
            {
                foreach (Patch patch in surface.patches.ToArray()) surface.Remove(patch);
                Destroy(surface);
            }
        active.Clear();
        sliding.Clear();
    }

    private void OnDestroy() => active.Remove(this);

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    private static class Clock
    {
        /// <summary>
        /// Runs after each simulation tick with player-scaled time. Pending copies are added first,
        /// then each patch ages and is removed at zero. Outside space levels, the first of nine
        /// sampled points at or below water height gets 0.7 cleaned around it.
        /// </summary>
        private static void Postfix(Fix deltaTime)
        {
            Fix delta = deltaTime * GameTime.PlayerTimeScale;
            if (delta <= Fix.Zero)
                return;
            foreach (CakeSurface surface in active.ToArray())
            {
                if (surface == null || !GlueRigid.Valid(surface.ground))
                    continue;
                surface.ground.UpdateBounds();
                if (surface.pending != null)
                {
                    foreach (CopyPatch copy in surface.pending)
                        surface.Add(copy.Local, copy.Width, copy.Scale, copy.Time);
                    surface.pending = null;
                }
                foreach (Patch patch in surface.patches.ToArray())
                {
                    patch.Time -= delta;
                    if (patch.Time <= Fix.Zero)
                        surface.Remove(patch);
                    else if (!Constants.isSpaceLevel)
                        for (int i = 0; i <= 8; i++)
                        {
                            Point(patch, (Fix)i / (Fix)8L, out Vec2 at, out _);
                            if (at.y <= SceneBounds.WaterHeight)
                            {
                                surface.Clean(surface.ground.LocalPlayerPosFromPos(at, Fix.Zero), (Fix)0.7m);
                                break;
                            }
                        }
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayerPhysics), "Move")]
    private static class Slippery
    {
        private sealed class Saved
        {
            internal bool Was;
            internal Fix Normal, Ice;
        }

        /// <summary>
        /// On frosting, a surface whose normal points down more than 0.15 ungrounds the player.
        /// Otherwise both slipperiness fields are saved and set to one, and grounded speed gains 24
        /// × dt downhill. Input is ignored once that speed exceeds Speed, and dt is zero without an
        /// id holder.
        /// </summary>
        private static void Prefix(PlayerPhysics __instance, Fix simDeltaTime, ref Vec2 inputVector, ref Fix ___PlatformSlipperyness01, ref Fix ___IcePlatformSlipperyness01, out Saved __state)
        {
            __state = null;
            if (!__instance.IsGrounded() || !At(__instance.getAttachedGround(), __instance.LocalPlatformPos))
                return;
            PlayerBody body = __instance.GetPlayerBody();
            Vec2 normal = __instance.getAttachedGround().currentNormal(body.position);
            if (normal.y < -(Fix)0.15m)
            {
                __instance.UnGround(true, false);
                return;
            }
            __state = new Saved { Was = true, Normal = ___PlatformSlipperyness01, Ice = ___IcePlatformSlipperyness01 };
            ___PlatformSlipperyness01 = ___IcePlatformSlipperyness01 = Fix.One;
            IPlayerIdHolder holder = body.GetComponent<IPlayerIdHolder>();
            Fix dt = holder == null ? Fix.Zero : GameTime.FixedDeltaTime(holder.GetPlayerId(), simDeltaTime);
            __instance.groundedSpeed += Vec2.Dot(Vec2.down, new Vec2(normal.y, -normal.x)) * (Fix)24L * dt;
            if (Fix.Abs(__instance.groundedSpeed) > __instance.Speed)
                inputVector = Vec2.zero;
        }

        /// <summary>
        /// Restores the saved slipperiness even if Move throws, then passes the exception on. A
        /// null state means the prefix changed nothing.
        /// </summary>
        private static System.Exception Finalizer(PlayerPhysics __instance, ref Fix ___PlatformSlipperyness01, ref Fix ___IcePlatformSlipperyness01, Saved __state, System.Exception __exception)
        {
            if (__state != null && __state.Was)
            {
                ___PlatformSlipperyness01 = __state.Normal;
                ___IcePlatformSlipperyness01 = __state.Ice;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerPhysics), "AttachToGround")]
    private static class NoCeiling
    {
        /// <summary>
        /// Returning false skips attaching to a frosted spot within 2 whose normal points down more
        /// than 0.15.
        /// </summary>
        private static bool Prefix(StickyRoundedRectangle wall, Vec2 location) => !Covers(wall, location, (Fix)2L) || wall.currentNormal(location).y >= -(Fix)0.15m;
    }

    [HarmonyPatch(typeof(PlayerPhysics), "Jump")]
    private static class CannotJumpFast
    {
        /// <summary>
        /// On frosting, Jump runs only if CakeJumpAllowed accepts the grounded speed against Speed.
        /// </summary>
        private static bool Prefix(PlayerPhysics __instance) => !__instance.IsGrounded()
            || !At(__instance.getAttachedGround(), __instance.LocalPlatformPos)
            || ExpansionMath.CakeJumpAllowed(__instance.groundedSpeed, __instance.Speed);
    }

    [HarmonyPatch(typeof(SlimeTrailHandler), "Update")]
    private static class NoFootprints
    {
        /// <summary>
        /// On frosting, hides all trail blobs and skips the original Update.
        /// </summary>
        private static bool Prefix(PlayerPhysics ___playerPhysics, List<GameObject> ___slimeTrailBlobs)
        {
            if (___slimeTrailBlobs == null || ___playerPhysics == null || !___playerPhysics.IsGrounded() || !At(___playerPhysics.getAttachedGround(), ___playerPhysics.LocalPlatformPos))
                return true;
            foreach (GameObject blob in ___slimeTrailBlobs)
                if (blob != null)
                    blob.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(SimpleSparkNode), "UpdateSim")]
    private static class SlideTesla
    {
        /// <summary>
        /// __0 is the tick delta; the position is set only when Slide actually moved it.
        /// </summary>
        private static void Prefix(SimpleSparkNode __instance, Fix __0, StickyRoundedRectangle ___attachedGround)
        {
            Fix next = Slide(__instance, ___attachedGround, __instance.LocalPlatformPosition, __0 * GameTime.PlayerTimeScale, Vec2.zero);
            if (next != __instance.LocalPlatformPosition)
                __instance.SetLocalPlatformPos(next);
        }
    }

    [HarmonyPatch(typeof(SimpleSparkNode), "RepositionOnParent")]
    private static class AlignTesla
    {
        private static void Postfix(SimpleSparkNode __instance, DPhysicsCircle ___hitbox, StickyRoundedRectangle ___attachedGround) =>
            AlignAttachment(__instance, ___hitbox, ___attachedGround);
    }

    [HarmonyPatch(typeof(RocketEngine), "RepositionOnParent")]
    private static class AlignEngine
    {
        private static void Postfix(RocketEngine __instance, DPhysicsBox ___hitbox, StickyRoundedRectangle ___srr) =>
            AlignAttachment(__instance, ___hitbox, ___srr);
    }

    [HarmonyPatch(typeof(RocketEngine), "UpdateSim")]
    private static class SlideEngine
    {
        private static readonly System.Reflection.MethodInfo set = AccessTools.PropertySetter(typeof(RocketEngine), nameof(RocketEngine.LocalPlatformPosition));

        private static void Prefix(RocketEngine __instance, Fix __0, StickyRoundedRectangle ___srr)
        {
            Fix next = Slide(__instance, ___srr, __instance.LocalPlatformPosition, __0 * GameTime.PlayerTimeScale, Vec2.zero);
            if (next != __instance.LocalPlatformPosition)
            {
                // Repositioning moves the engine to the new spot and also runs the AlignEngine
                // postfix.
                set.Invoke(__instance, new object[] { next });
                __instance.RepositionOnParent();
            }
        }
    }

    [HarmonyPatch(typeof(RopeAttachment), "UpdateSim")]
    private static class SlidingHook
    {
        /// <summary>
        /// Only platform hooks on ropes with at least two segments slide. The pull of 16 points at
        /// the neighbouring segment: index 1 for a top hook, else segmentCount - 2. A bottom hook
        /// on a 10-segment rope therefore uses segment 8.
        /// </summary>
        private static void Prefix(RopeAttachment __instance, Fix __0)
        {
            if (!__instance.IsPlatformAttachment())
                return;
            RopeBody body = __instance.GetInitializedRopeBody();
            if (body == null || !body.enabled || body.segmentCount < 2 || body.segment == null || body.segment.Length < body.segmentCount)
                return;
            int neighbour = __instance.topAttachment ? 1 : body.segmentCount - 2;
            Vec2 toward = Vec2.NormalizedSafe(body.segment[neighbour] - __instance.GetFixTrans().position) * (Fix)16L;
            __instance.LocalPlatformPosition = Slide(__instance, __instance.GetPlatformParent(), __instance.LocalPlatformPosition, __0 * GameTime.PlayerTimeScale, toward);
            __instance.RepositionOnParent();
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    private static class DeathCleans
    {
        /// <summary>
        /// Frosting within 4 of the dying player is cleaned.
        /// </summary>
        private static void Prefix(PlayerCollision __instance)
        {
            PlayerBody body = __instance.GetComponent<PlayerBody>();
            if (body != null)
                CleanNear(body.position, (Fix)4L);
        }
    }

    [HarmonyPatch(typeof(BeamObject), "SetDimensions")]
    private static class BeamCleans
    {
        /// <summary>
        /// For each patch, the first of nine sampled points that falls inside the beam strip cleans
        /// max(0.5, width) there. The strip runs from 0 to distance along the beam and reaches
        /// width + 0.35 across it.
        /// </summary>
        private static void Postfix(Vec2 basePos, Vec2 direction, Fix distance, Fix width)
        {
            foreach (CakeSurface surface in active.ToArray())
            {
                if (surface == null || !GlueRigid.Valid(surface.ground))
                    continue;
                foreach (Patch patch in surface.patches.ToArray())
                    for (int i = 0; i <= 8; i++)
                    {
                        Point(patch, (Fix)i / (Fix)8L, out Vec2 at, out _);
                        Fix along = Vec2.Dot(at - basePos, direction);
                        if (along >= Fix.Zero && along <= distance && Fix.Abs(Vec2.Cross(at - basePos, direction)) <= width + (Fix)0.35m)
                        {
                            surface.Clean(surface.ground.LocalPlayerPosFromPos(at, Fix.Zero), Fix.Max((Fix)0.5m, width));
                            break;
                        }
                    }
            }
        }
    }

    /// <summary>
    /// Acts only on initialised composite colliders standing on frosting. The box's right follows
    /// the surface tangent, and the child body's pose is set relative to the terrain. Its position
    /// is the spot raised by SurfaceOffset along the normal, minus the terrain position,
    /// complex-multiplied by the vector from 2π minus the terrain rotation.
    /// </summary>
    private static void AlignAttachment(IPlatformAttachable item, IPhysicsCollider box, StickyRoundedRectangle terrain)
    {
        if (box == null || !box.initHasBeenCalled || !box.IsComposite() || !At(terrain, item.LocalPlatformPosition))
            return;
        Vec2 point = terrain.PositionFromLocalPlayerPos(item.LocalPlatformPosition, Fix.Zero);
        Vec2 normal = terrain.currentNormal(point);
        Vec2 rotation = new Vec2(Fix.PiTimes2 - terrain.rr.rotation);
        Vec2 target = new Vec2(normal.y, -normal.x);
        box.right = target;
        box.SetRelativeOrientationOfChildBody(box.rotation - terrain.rr.rotation);
        box.SetRelativePositionOfChildBody(Vec2.ComplexMul(point + normal * item.SurfaceOffset - terrain.rr.position, rotation), Vec2.ComplexMul(target, rotation));
    }
}
