/*
 * Gives game objects two timed states, ice and life, plus a short fire-protection timer, and
 * carries them onto copies. Ice saves an object's inverse mass and velocities, pins it in place,
 * pauses its behaviours and makes a frozen player slide; Thaw puts all of this back. Life drives
 * the object along a heading that changes every 0.65 time units and shows eyes in the owner's
 * colour. Harmony patches take a CopyState before an object is duplicated or revived and queue it
 * on the new object, which applies it once its physics is initialized. A static list of live
 * instances lets the fire clock tick them and lets ResetForLevel clear them.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BoplArsenal
{
    /// <summary>
    /// Ticked by the simulation after registering itself in Awake. Freeze takes precedence over
    /// life, so the life timer does not run while the object is frozen.
    /// </summary>
    public sealed class LivingStatus : MonoUpdatable
    {
        /// <summary>
        /// Each component paused by ice, mapped to whether it was enabled before, so Thaw and
        /// PrepareClone can restore its exact prior state.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, bool> paused = new Dictionary<MonoBehaviour, bool>();
        private BoplBody item; private SlimeController slime; private StickyRoundedRectangle terrain; private SpriteRenderer original;
        private AnimateVelocity motion; private Fix frozen, alive, lifeAge, fireProtection; private int lifeOwner;
        private Fix inverseMass; private bool frozeBody; private IPhysicsCollider frozenShape; private bool frozeShape; private Fix frozenShapeScale;
        private PlatformType platformType; private Color originalColor; private bool motionEnabled; private Fix normalFriction, normalIceFriction;
        private FrozenAppearance frost; private SpriteRenderer livingEyes;
        /// <summary>
        /// Reflected BoplBody scale field, read to rescale a saved inverse mass when a frozen body
        /// changes size.
        /// </summary>
        private static readonly FieldInfo nativeScale = AccessTools.Field(typeof(BoplBody), "prevScale");
        /// <summary>
        /// Snapshot waiting to be applied once the collider and body are initialized. Capture
        /// returns it first, so a copy of a not-yet-ready copy still inherits the state.
        /// </summary>
        private CopyState pendingCopy;
        /// <summary>
        /// Every live instance; entries are removed in OnDestroy and OnDestroyUpdatable, and the
        /// whole list is cleared by ResetForLevel.
        /// </summary>
        private static readonly List<LivingStatus> active = new List<LivingStatus>();
        /// <summary>
        /// Snapshot of one object's timers, saved physics values, scale and grenade fuse, taken by
        /// Capture and applied by ApplyPendingCopy.
        /// </summary>
        internal sealed class CopyState { internal Fix Frozen, Alive, LifeAge, InverseMass, AngularVelocity, Fuse, NativeScale, FireProtection; internal Vec2 Velocity; internal int Owner; internal bool HasGrenade, TimedExplosion, HasBeenThrown, FrozenBody; }
        /// <summary>
        /// After each simulation tick, lowers every fire-protection timer by the tick scaled by
        /// player time scale, never below zero, iterating a snapshot of the list.
        /// </summary>
        [HarmonyPatch(typeof(Updater), "TickSimulation")] private static class FireRescueClock { private static void Postfix(Fix deltaTime) {
            foreach (LivingStatus status in active.ToArray()) if (status != null && !status.IsDestroyed && status.fireProtection > Fix.Zero) status.fireProtection = Fix.Max(Fix.Zero, status.fireProtection - deltaTime * GameTime.PlayerTimeScale); } }
        /// <summary>
        /// Around BoplBody.UpdateSim on a frozen body, records the scale before the update; a zero
        /// in __state means there is nothing to track.
        /// </summary>
        [HarmonyPatch(typeof(BoplBody), "UpdateSim")] private static class FrozenMassScale { private static void Prefix(BoplBody __instance, out Fix __state) {
            LivingStatus status = __instance.GetComponent<LivingStatus>(); __state = status != null && status.frozeBody && status.frozen > Fix.Zero ? (Fix)nativeScale.GetValue(__instance) : Fix.Zero; }
            /// <summary>
            /// If the scale changed during the update, the saved inverse mass is rescaled from the
            /// old scale to the new one, so Thaw restores a mass that fits the current size.
            /// </summary>
            private static void Postfix(BoplBody __instance, Fix __state) { if (__state <= Fix.Zero) return; Fix now = (Fix)nativeScale.GetValue(__instance); if (now == __state) return; LivingStatus status = __instance.GetComponent<LivingStatus>(); status.inverseMass = ExpansionMath.RescaleMass(status.inverseMass, __state, now); } }
        public bool PlayerFrozen { get { return frozen > Fix.Zero && slime != null; } }
        private bool IsTerrain { get { return terrain != null && GetComponent<Boulder>() == null; } }
        public bool FrozenProjectile { get { return frozen > Fix.Zero && slime == null && !IsTerrain; } }
        public Fix FreezeRemaining { get { return frozen; } }
        public Fix LifeRemaining { get { return alive; } }
        /// <summary>
        /// Replaces the inverse mass that Thaw will restore; has no effect unless a body was
        /// frozen.
        /// </summary>
        internal void ReleaseGlueMass(Fix mass) { if (frozeBody) inverseMass = mass; }
        internal bool FireProtected { get { return fireProtection > Fix.Zero; } }
        /// <summary>
        /// Ends ice at once and grants one time unit of fire protection; returns false and changes
        /// nothing when the object was not frozen.
        /// </summary>
        internal bool Melt()
        {
            if (frozen <= Fix.Zero) return false;
            frozen = Fix.Zero; Thaw(); fireProtection = (Fix)1; return true;
        }
        /// <summary>
        /// Returns a queued snapshot first, then null when no timer is running, otherwise a new
        /// snapshot. NativeScale is the body's scale, the frozen shape's scale, or one, so
        /// ApplyPendingCopy can rescale mass to the copy's size.
        /// </summary>
        internal static CopyState Capture(GameObject source)
        {
            LivingStatus status = source.GetComponent<LivingStatus>();
            if (status != null && status.pendingCopy != null) return status.pendingCopy;
            if (status == null || status.frozen <= Fix.Zero && status.alive <= Fix.Zero && status.fireProtection <= Fix.Zero) return null;
            Grenade grenade = source.GetComponent<Grenade>();
            return new CopyState { Frozen = status.frozen, Alive = status.alive, LifeAge = status.lifeAge,
                Owner = status.lifeOwner, FireProtection = status.fireProtection, InverseMass = status.inverseMass,
                Velocity = status.savedVelocity, AngularVelocity = status.savedAngularVelocity,
                FrozenBody = status.frozeBody || status.frozeShape,
                NativeScale = status.item == null ? (status.frozeShape ? status.frozenShapeScale : Fix.One) : (Fix)nativeScale.GetValue(status.item),
                HasGrenade = grenade != null, Fuse = grenade == null ? Fix.Zero : grenade.selfDestructDelay,
                TimedExplosion = grenade != null && grenade.timedExplosion,
                HasBeenThrown = grenade != null && grenade.hasBeenThrown };
        }
        /// <summary>
        /// Adds a LivingStatus to the target if it has none; a null target or null state does
        /// nothing.
        /// </summary>
        internal static void QueueCopy(GameObject target, CopyState state)
        {
            if (target != null && state != null) Get(target).pendingCopy = state;
        }
        internal static void CopyTo(GameObject source, GameObject target) { QueueCopy(target, Capture(source)); }
        /// <summary>
        /// Called with false just before duplication to put back the saved mass, velocities and
        /// paused behaviours so the copy is made from unfrozen values, then with true to freeze the
        /// source again. A negative saved inverse mass is kept rather than zeroed, matching
        /// BeginIce.
        /// </summary>
        internal void PrepareClone(bool restoreFrozen)
        {
            if (frozen > Fix.Zero)
            {
                if (frozeBody && item != null && item.HasBeenInitialized)
                {
                    item.InverseMass = restoreFrozen && inverseMass >= Fix.Zero ? Fix.Zero : inverseMass;
                    item.velocity = restoreFrozen ? Vec2.zero : savedVelocity;
                    item.angularVelocity = restoreFrozen ? Fix.Zero : savedAngularVelocity;
                }
                if (frozeShape && frozenShape != null && !frozenShape.IsDestroyed && frozenShape.initHasBeenCalled)
                {
                    frozenShape.inverseMass = restoreFrozen && inverseMass >= Fix.Zero ? Fix.Zero : inverseMass;
                    frozenShape.velocity = restoreFrozen ? Vec2.zero : savedVelocity;
                    frozenShape.angularVelocity = restoreFrozen ? Fix.Zero : savedAngularVelocity;
                }
                foreach (KeyValuePair<MonoBehaviour, bool> pair in paused)
                    if (pair.Key != null) pair.Key.enabled = !restoreFrozen && pair.Value;
                SparkFreeze.PrepareClone(GetComponent<SimpleSparkNode>(), restoreFrozen);
            }
            // A living object's AnimateVelocity gets its remembered state for copying and is
            // switched off again afterwards, since life drives the movement.
            if (alive > Fix.Zero && motion != null) motion.enabled = !restoreFrozen && motionEnabled;
        }
        /// <summary>
        /// Returns false while the collider or body is not yet initialized, so Init or the next
        /// UpdateSim retries; returns true once nothing is pending.
        /// </summary>
        private bool ApplyPendingCopy()
        {
            if (pendingCopy == null) return true;
            IPhysicsCollider collider = GetComponent<IPhysicsCollider>();
            if (collider != null && !collider.initHasBeenCalled) return false;
            if (item != null && !item.HasBeenInitialized) return false;
            // Cleared before applying, so the Awaken and ApplyIce calls below, which reach this
            // same component, do not apply it a second time.
            CopyState state = pendingCopy; pendingCopy = null;
            fireProtection = state.FireProtection;
            Grenade grenade = GetComponent<Grenade>();
            if (state.HasGrenade && grenade != null)
            {
                grenade.selfDestructDelay = state.Fuse;
                grenade.timedExplosion = state.TimedExplosion;
                grenade.hasBeenThrown = state.HasBeenThrown;
            }
            if (state.Alive > Fix.Zero) { Awaken(gameObject, state.Alive, state.Owner); lifeAge = state.LifeAge; }
            if (state.Frozen > Fix.Zero)
            {
                IPhysicsCollider physical = GetComponent<IPhysicsCollider>();
                // Mass and velocities are written into the body before ApplyIce, so BeginIce saves
                // them as the values to restore on thaw. Mass is rescaled from the source's scale
                // to this body's current scale.
                if (state.FrozenBody && item != null && !IsTerrain && physical != null && !physical.IsComposite())
                {
                    item.InverseMass = ExpansionMath.RescaleMass(state.InverseMass, state.NativeScale, (Fix)nativeScale.GetValue(item));
                    item.velocity = state.Velocity; item.angularVelocity = state.AngularVelocity;
                }
                else if (state.FrozenBody && item == null && slime == null && physical != null && !physical.IsComposite())
                {
                    physical.inverseMass = ExpansionMath.RescaleMass(state.InverseMass, state.NativeScale, physical.Scale);
                    physical.velocity = state.Velocity; physical.angularVelocity = state.AngularVelocity;
                }
                ApplyIce(gameObject, state.Frozen);
            }
            return true;
        }
        /// <summary>
        /// Registers with the updater under 600000000 plus the count of added updatables; the same
        /// number seeds the life heading and offsets the eye animator.
        /// </summary>
        private Vec2 savedVelocity; private Fix savedAngularVelocity; private void Awake()
        {
            HierarchyNumber = 600000000 + Updater.AddedUpdatables; Updater.RegisterUpdatable(this);
            item = GetComponent<BoplBody>(); slime = GetComponent<SlimeController>(); terrain = GetComponent<StickyRoundedRectangle>();
            original = slime == null ? GetComponent<SpriteRenderer>() : slime.GetPlayerSprite(); motion = GetComponent<AnimateVelocity>();
            active.Add(this);
            // Child renderers with these names are ice casings, frost or eyes carried over from a
            // copied object. They are destroyed so the new state builds its own, and the main
            // sprite is re-enabled if a casing was found.
            foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
                if (renderer.name == "Shift ice casing" || renderer.name == "Shift living eyes" || renderer.name.StartsWith("Shift frost")) { Updater.DestroyFix(renderer.gameObject); if (renderer.name == "Shift ice casing" && original != null) original.enabled = true; }
        }
        /// <summary>
        /// Applies a queued snapshot if physics is ready; otherwise UpdateSim keeps trying.
        /// </summary>
        public override void Init() { ApplyPendingCopy(); }
        private static LivingStatus Get(GameObject target) { LivingStatus status = target.GetComponent<LivingStatus>(); return status == null ? target.AddComponent<LivingStatus>() : status; }
        /// <summary>
        /// Black holes and non-boulder terrain are skipped. Setup runs only when the object is not
        /// already frozen, and the duration keeps the larger value, so a shorter hit never shortens
        /// ice: frozen 2 and duration 1 stays 2.
        /// </summary>
        internal static void ApplyIce(GameObject target, Fix duration)
        {
            if (target == null || target.GetComponent<BlackHole>() != null || target.GetComponent<StickyRoundedRectangle>() != null && target.GetComponent<Boulder>() == null) return;
            LivingStatus status = Get(target); if (status.frozen <= Fix.Zero) status.BeginIce(); status.frozen = Fix.Max(status.frozen, duration); SparkFreeze.Refresh(target.GetComponent<SimpleSparkNode>());
        }
        /// <summary>
        /// Saves and pins physics, pauses behaviours, changes player friction and attaches the
        /// frost look; Thaw undoes each of these steps.
        /// </summary>
        private void BeginIce()
        {
            if (IsTerrain)
            {
                platformType = terrain.platformType; originalColor = original.color; terrain.platformType = PlatformType.Ice;
                original.color = Color.Lerp(originalColor, new Color(0.60f, 1.00f, 1.00f, originalColor.a), 0.35f); return;
            }
            // Only an initialized body with a non-composite collider is frozen through BoplBody.
            IPhysicsCollider physical = GetComponent<IPhysicsCollider>(); frozeBody = item != null && item.HasBeenInitialized && physical != null && !physical.IsComposite();
            if (frozeBody)
            {
                inverseMass = item.InverseMass; savedVelocity = item.velocity; savedAngularVelocity = item.angularVelocity;
                // An inverse mass of zero makes the body immovable; a negative value is left
                // unchanged.
                item.velocity = Vec2.zero; item.angularVelocity = Fix.Zero; if (inverseMass >= Fix.Zero) item.InverseMass = Fix.Zero;
            }
            else if (slime == null && physical != null && physical.initHasBeenCalled && !physical.IsComposite())
            {
                // A non-player collider without a body is frozen directly. Its scale is kept so
                // the mass can be rescaled if it grows or shrinks.
                frozenShape = physical; frozeShape = true; frozenShapeScale = physical.Scale; inverseMass = physical.inverseMass;
                savedVelocity = physical.velocity; savedAngularVelocity = physical.angularVelocity;
                physical.velocity = Vec2.zero; physical.angularVelocity = Fix.Zero; if (inverseMass >= Fix.Zero) physical.inverseMass = Fix.Zero;
            }
            // Projectile, weapon and animation behaviours are paused along with their prior
            // enabled state; sprite animators keep running on objects that have a SimpleSparkNode.
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
                if (component is Grenade || component is Projectile || component is Missile || component is Arrow || component is Orb
                    || component is ExpansionShot || component is AnimateVelocity || component is RocketEngine || component is SpikeAttack || component is CakeSpike || component is SpriteAnimator && GetComponent<SimpleSparkNode>() == null)
                { paused.Add(component, component.enabled); component.enabled = false; }
            // A frozen player's platform slipperiness is raised to 0.999 on both normal and ice
            // platforms, and the old values are kept for Thaw.
            if (slime != null) { PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                normalFriction = (Fix)AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").GetValue(physics);
                normalIceFriction = (Fix)AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").GetValue(physics);
                AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").SetValue(physics, (Fix)0.999m);
                AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").SetValue(physics, (Fix)0.999m);
                // A grounded player is pushed off the ground, with its ground speed turned into
                // external velocity along the surface: velocity (0,0), direction right and ground
                // speed 5 give external velocity (5,0).
                if (physics.IsGrounded()) { PlayerBody body = slime.GetComponent<PlayerBody>(); StickyRoundedRectangle ground = physics.getAttachedGround(); Vec2 along = ground == null ? Vec2.right : ground.forwardsDirection(body); Vec2 slide = body.Velocity + along * physics.groundedSpeed; physics.UnGround(true, false); body.externalVelocity = slide; }
            }
            frost = FrozenAppearance.Attach(gameObject, original, slime != null);
        }
        /// <summary>
        /// Restores terrain, body or shape physics, paused behaviours, friction and visuals,
        /// checking each part for destruction before touching it.
        /// </summary>
        private void Thaw()
        {
            if (IsTerrain && !terrain.IsDestroyed) { terrain.platformType = platformType; if (original != null) original.color = originalColor; }
            if (frozeBody && item != null && !item.IsDestroyed && item.HasBeenInitialized && !IsTerrain) { item.InverseMass = inverseMass; item.velocity = savedVelocity; item.angularVelocity = savedAngularVelocity; }
            frozeBody = false;
            if (frozeShape && frozenShape != null && !frozenShape.IsDestroyed && frozenShape.initHasBeenCalled)
            {
                // Rescaled from the scale saved at freeze time to the current scale, in case the
                // shape's size changed.
                frozenShape.inverseMass = ExpansionMath.RescaleMass(inverseMass, frozenShapeScale, frozenShape.Scale);
                frozenShape.velocity = savedVelocity; frozenShape.angularVelocity = savedAngularVelocity;
            }
            frozeShape = false; frozenShape = null;
            // AnimateVelocity stays off while life is still running, since life moves the object.
            // The map is emptied so a later freeze starts fresh.
            foreach (KeyValuePair<MonoBehaviour, bool> pair in paused) if (pair.Key != null) pair.Key.enabled = (pair.Key != motion || alive <= Fix.Zero) && pair.Value; paused.Clear();
            if (slime != null && !slime.IsDestroyed) { PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").SetValue(physics, normalFriction);
                AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").SetValue(physics, normalIceFriction);
            }
            if (frost != null) { frost.Remove(); frost = null; }
        }
        /// <summary>
        /// Needs an initialized BoplBody and skips portal gates. The owner is updated on every
        /// call, setup runs only when life was not already running, and the duration keeps the
        /// larger value.
        /// </summary>
        internal static void Awaken(GameObject target, Fix duration, int owner)
        {
            BoplBody body = target.GetComponent<BoplBody>();
            if (body == null || !body.HasBeenInitialized || target.GetComponent<PortalGate>() != null) return;
            LivingStatus status = Get(target); status.lifeOwner = owner;
            if (status.alive <= Fix.Zero)
            {
                status.lifeAge = Fix.Zero;
                // If ice has paused the motion, its pre-freeze state comes from the paused map
                // rather than from its current disabled state.
                if (status.motion != null) { status.motionEnabled = status.paused.TryGetValue(status.motion, out bool stored) ? stored : status.motion.enabled; status.motion.enabled = false; }
                GameObject eyes = new GameObject("Shift living eyes"); eyes.transform.SetParent(target.transform, false);
                status.livingEyes = eyes.AddComponent<SpriteRenderer>(); status.livingEyes.sharedMaterial = PlayerHandler.Get().GetPlayer(owner).Color;
                SpriteRenderer anchor = target.GetComponent<SpriteRenderer>();
                status.livingEyes.sortingLayerID = anchor == null ? ExpansionCatalog.SortingLayer : anchor.sortingLayerID;
                // Draws the eyes ten sorting orders above the object's own sprite, or above the
                // catalog default when there is none.
                status.livingEyes.sortingOrder = (anchor == null ? ExpansionCatalog.SortingOrder : anchor.sortingOrder) + 10;
                SpriteAnimator animator = eyes.AddComponent<SpriteAnimator>(); animator.HierarchyNumber = status.HierarchyNumber + 1; animator.AlwaysStopDuringTimeStop = true; animator.beginAnimation(ExpansionCatalog.Faces.GetAnimation("WidthLoop"));
                status.FitLivingEyes();
            }
            status.alive = Fix.Max(status.alive, duration); ExpansionVfx.Burst(ExpansionKind.Life, body.position, 0.65f);
        }
        private void EndLife()
        {
            // Moves the motion's home to where the living object ended up, then re-enables it with
            // its remembered state.
            if (motion != null && item != null && !item.IsDestroyed) { motion.HomePosition = item.position; motion.homeRotation = item.rotation; motion.enabled = motionEnabled; }
            if (livingEyes != null) { Updater.DestroyFix(livingEyes.gameObject); livingEyes = null; }
        }
        /// <summary>
        /// Each tick applies any queued copy first, then runs ice if the object is frozen,
        /// otherwise life.
        /// </summary>
        public override void UpdateSim(Fix simDelta)
        {
            if (!ApplyPendingCopy()) return;
            // Players use their own per-player step; other objects scale by player time scale.
            // Zero elapsed time, such as stopped time, skips the tick.
            Fix elapsed = slime == null ? simDelta * GameTime.PlayerTimeScale : GameTime.FixedDeltaTime(slime.playerNumber, simDelta);
            if (elapsed <= Fix.Zero) return;
            if (frozen > Fix.Zero)
            {
                frozen = Fix.Max(Fix.Zero, frozen - elapsed);
                if (frozen <= Fix.Zero) { Thaw(); return; }
                if (slime != null)
                {
                    PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                    if (physics.IsGrounded())
                    {
                        StickyRoundedRectangle ground = physics.getAttachedGround();
                        // A player frozen on a missing surface, or on one whose normal has y below
                        // 0.25 such as a wall or ceiling, is ungrounded so it falls; otherwise it
                        // is held still on the ground.
                        if (ground == null || ground.IsDestroyed || ground.currentNormal(slime.GetComponent<PlayerBody>()).y < (Fix)0.25m)
                            physics.UnGround(true, false);
                        else physics.Move(Vec2.zero, simDelta, true);
                    }
                    // Keeps the player handler's record of the position in step with the frozen
                    // body.
                    PlayerHandler.Get().GetPlayer(slime.playerNumber).SetPosition(slime.GetComponent<PlayerBody>().position, slime);
                }
                // Projectile bodies are pinned again on every tick, not only at freeze time.
                if (frozeBody && FrozenProjectile) { item.velocity = Vec2.zero; item.angularVelocity = Fix.Zero; }
                if (frozeShape && frozenShape != null && !frozenShape.IsDestroyed && frozenShape.initHasBeenCalled)
                {
                    // Follows size changes each tick: the saved mass is rescaled and the new scale
                    // becomes the reference.
                    inverseMass = ExpansionMath.RescaleMass(inverseMass, frozenShapeScale, frozenShape.Scale);
                    frozenShapeScale = frozenShape.Scale;
                    frozenShape.velocity = Vec2.zero; frozenShape.angularVelocity = Fix.Zero;
                }
                if (IsTerrain && Updater.SimulationTicks % 15 == 0) ExpansionVfx.Emit(ExpansionKind.Ice, item.position, .30f, (Fix).45m, Vec2.up * (Fix)2, 45f);
                return;
            }
            if (alive <= Fix.Zero) return;
            alive = Fix.Max(Fix.Zero, alive - elapsed);
            lifeAge += elapsed;
            if (alive <= Fix.Zero) { EndLife(); return; }
            // Held items, colliders that are composite but not circles, and possessed terrain are
            // not moved.
            if (item == null || item.IsDestroyed || item.IsBeingHeld()) return;
            IPhysicsCollider collider = GetComponent<IPhysicsCollider>();
            if ((collider == null || collider.IsComposite() && collider.shape != Shape.Circle) ||
                terrain != null && PossessionAbility.Owners.ContainsKey(terrain)) return;
            // The heading changes every 0.65 time units. For example, lifeAge 1.40 gives turn 2,
            // since 1.40 / 0.65 = 2.15, truncated.
            int turn = (int)(long)(lifeAge / (Fix).65m);
            Vec2 heading = ExpansionMath.LifeDirection(HierarchyNumber, turn);
            PlacedGadget gadget = GetComponent<PlacedGadget>();
            // Placed gadgets move themselves along the heading.
            if (gadget != null) { gadget.MoveLiving(heading, elapsed); return; }
            // Terrain wanders at speed 10 and spins at 0.8 per unit of heading x; other objects
            // use 40 and 4.5, so heading x 0.5 gives angular velocity 2.25.
            item.velocity = heading * (IsTerrain ? (Fix)10 : (Fix)40);
            item.angularVelocity = heading.x * (IsTerrain ? (Fix).8m : (Fix)4.5m);
            // Emits life particles on every 16th tick.
            if (Updater.SimulationTicks % 16 == 0)
                ExpansionVfx.Emit(ExpansionKind.Life, item.position, .22f, (Fix).4m, Vec2.up * (Fix)3, 90f);
        }
        /// <summary>
        /// Refits every frame, since the object's collider or scale can change while it is alive.
        /// </summary>
        private void LateUpdate() { if (livingEyes != null && alive > Fix.Zero) FitLivingEyes(); }
        private void FitLivingEyes()
        {
            // Eye size follows the collider radius clamped to the range 1.2 to 3.5 and compensates
            // for the object's world scale.
            float radius = Mathf.Clamp((float)ExpansionActors.Radius(GetComponent<IPhysicsCollider>()), 1.2f, 3.5f); Vector3 scale = transform.lossyScale; float source = livingEyes.sprite.bounds.size.x;
            livingEyes.transform.localScale = new Vector3(ExpansionMath.EyeLocalScale(radius, scale.x, source), ExpansionMath.EyeLocalScale(radius, scale.y, source), 1f);
        }
        private void OnDestroy() { active.Remove(this); }
        public override void OnDestroyUpdatable() { active.Remove(this); }
        /// <summary>
        /// Thaws and ends life on every tracked object, zeroes their timers, and empties both the
        /// list and the spark freeze registry.
        /// </summary>
        internal static void ResetForLevel()
        {
            foreach (LivingStatus status in active.ToArray()) if (status != null && !status.IsDestroyed) { if (status.frozen > Fix.Zero) status.Thaw(); if (status.alive > Fix.Zero) status.EndLife(); status.frozen = status.alive = status.fireProtection = Fix.Zero; }
            active.Clear(); SparkFreeze.Clear();
        }
    }

    /// <summary>
    /// Unfreezes the source only for the duration of the duplication call and queues the snapshot
    /// on the copy.
    /// </summary>
    [HarmonyPatch(typeof(ShootDuplicator), "DuplicateObject")]
    internal static class DuplicateLivingState
    {
        /// <summary>
        /// PrepareClone(false) runs only when there is a snapshot, which means the component
        /// exists.
        /// </summary>
        private static void Prefix(GameObject obj, out LivingStatus.CopyState __state) { __state = LivingStatus.Capture(obj); if (__state != null) obj.GetComponent<LivingStatus>().PrepareClone(false); }
        private static void Postfix(GameObject obj, GameObject __result, LivingStatus.CopyState __state)
        {
            if (__state == null) return; obj.GetComponent<LivingStatus>().PrepareClone(true); LivingStatus.QueueCopy(__result, __state);
        }
        /// <summary>
        /// Harmony runs this whether the call succeeded or threw, so the source is always frozen
        /// again; returning the exception rethrows it.
        /// </summary>
        private static Exception Finalizer(GameObject obj, LivingStatus.CopyState __state, Exception __exception)
        { if (__state != null && obj != null) obj.GetComponent<LivingStatus>().PrepareClone(true); return __exception; }
    }
    /// <summary>
    /// A revived ability-less clone inherits the original player's ice, life and fire protection.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "SpawnAbilityLessClone")]
    internal static class DuplicateFrozenPlayer
    { private static void Postfix(SlimeController slimeContToRevive, SlimeController __result) {
            if (__result != null && slimeContToRevive != null) LivingStatus.CopyTo(slimeContToRevive.gameObject, __result.gameObject); } }
    /// <summary>
    /// While ApplyDuplicationEffect runs on terrain, holds the terrain's snapshot so each boulder
    /// created during the call gets it queued.
    /// </summary>
    internal static class DuplicateLivingTerrain
    {
        private static LivingStatus.CopyState creating;
        [HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
        private static class Scope
        {
            /// <summary>
            /// The previous value is kept in __state and restored by the finalizer, so a nested
            /// call puts back the outer one. Non-terrain objects set null, which QueueCopy ignores.
            /// </summary>
            private static void Prefix(GameObject obj, out LivingStatus.CopyState __state)
            { __state = creating; creating = obj.GetComponent<StickyRoundedRectangle>() == null ? null : LivingStatus.Capture(obj); }
            private static Exception Finalizer(LivingStatus.CopyState __state, Exception __exception) { creating = __state; return __exception; }
        }
        [HarmonyPatch(typeof(Boulder), "Awake")]
        private static class NewBoulder { private static void Postfix(Boulder __instance) { LivingStatus.QueueCopy(__instance.gameObject, creating); } }
    }
    /// <summary>
    /// Returning false skips SlimeController's own update entirely while the player is frozen.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), "UpdateSim")]
    internal static class FrozenPlayerControls
    { private static bool Prefix(SlimeController __instance) { LivingStatus status = __instance.GetComponent<LivingStatus>(); return status == null || !status.PlayerFrozen; } }
    [HarmonyPatch(typeof(PlayerBody), "UpdateSim")]
    internal static class FrozenPlayerMomentum
    {
        /// <summary>
        /// While the player is frozen and its time is running, scales external velocity by 0.999 /
        /// 0.95, about 1.0516; combined with a factor of 0.95 this comes to 0.999 per tick.
        /// </summary>
        static void Postfix(PlayerBody __instance, Fix __0)
        {
            LivingStatus status = __instance.GetComponent<LivingStatus>();
            if (status == null || !status.PlayerFrozen) return;
            SlimeController slime = __instance.GetComponent<SlimeController>();
            if (GameTime.FixedDeltaTime(slime.playerNumber, __0) <= Fix.Zero) return;
            __instance.externalVelocity *= (Fix)0.999m / (Fix)0.95m;
        }
    }
}
