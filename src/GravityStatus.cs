/*
 * Applies a timed gravity effect to players, physics bodies and black holes, in one of two modes
 * chosen by a flip flag, and undoes it when time runs out. Apply attaches a GravityStatus and
 * records the object's baseline gravity, drag and animation state on initialization. It then
 * writes the altered values into both the BoplBody and the deterministic physics arrays; if the
 * body is not ready yet, the request waits in a pending Snapshot. After every simulation tick the
 * Clock patch steps each instance in the shared active list, counting down and restoring the
 * baseline on expiry, or first gliding unflipped terrain back to its recorded home. Players are
 * handled mostly through Harmony patches that look up their status by player number, while
 * Capture, Queue and the duplication patches carry an effect onto copies of an object.
 */
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoplArsenal
{
    internal sealed class GravityStatus : MonoBehaviour
    {
        /// <summary>
        /// Every bound instance, added once by Bind and removed in OnDestroy; the Clock patch steps
        /// them, Player searches them and Reset empties the list.
        /// </summary>
        private static readonly List<GravityStatus> active = new List<GravityStatus>();

        /// <summary>
        /// Carries an effect between objects. Original, Drag, Motion and Animation are used only
        /// when the snapshot comes from Queue and is not a deferred Apply's Request, whose
        /// baseline was never read.
        /// </summary>
        internal sealed class Snapshot
        {
            internal bool Flip;
            /// <summary>
            /// Effect time left, copied into remaining when Step consumes the snapshot.
            /// </summary>
            internal Fix Time;
            internal Fix Original;
            internal Fix Drag;
            internal bool Motion;
            internal bool Animation;
            internal bool Request;
        }

        private BoplBody body;
        private SlimeController slime;
        private StickyRoundedRectangle terrain;
        private BlackHole hole;
        private GravityAura aura;
        /// <summary>
        /// Guards Bind so that Awake followed by a direct call from Apply or Queue adds the
        /// instance to active only once.
        /// </summary>
        private bool bound;
        private AnimateVelocity motion;
        private AnimateGround animation;
        /// <summary>
        /// initialized marks that the baseline has been read and is cleared by Restore; flip
        /// selects the mode; returning is set while expired unflipped terrain glides home.
        /// </summary>
        private bool initialized, flip, motionEnabled, animationEnabled, returning;
        /// <summary>
        /// remaining is counted down in Step; original and drag are the baseline gravity scale and
        /// air drag written back at the end; returnAge is time spent gliding home.
        /// </summary>
        private Fix remaining, original, drag, returnAge;
        /// <summary>
        /// home is the pose read at initialization and the glide target; returnFrom is where the
        /// glide started.
        /// </summary>
        private Vec2 home, returnFrom;
        private Fix homeAngle, returnAngle;
        /// <summary>
        /// Applied at the start of the next successful Step; pendingRequest tells Step whether to
        /// keep the freshly read baseline instead of the snapshot's.
        /// </summary>
        private Snapshot pending;
        private bool pendingRequest;
        /// <summary>
        /// The ability-form body a player currently occupies, with that body's own gravity and drag
        /// read when it was taken over, so RestoreForm can write them back.
        /// </summary>
        private BoplBody playerForm;
        private Fix formGravity, formDrag;

        private void Awake()
        {
            Bind();
        }

        private void Bind()
        {
            if (bound) return;
            bound = true;
            body = GetComponent<BoplBody>();
            slime = GetComponent<SlimeController>();
            terrain = GetComponent<StickyRoundedRectangle>();
            hole = GetComponent<BlackHole>();
            active.Add(this);
        }

        internal Fix Progress { get { return ExpansionMath.GravityProgress(remaining); } }
        internal bool Inverted { get { return flip; } }
        internal SlimeController Slime { get { return slime; } }

        /// <summary>
        /// Non-player objects use their own renderer and an active player uses its player sprite.
        /// When the player object is inactive, the first active ability's largest usable sprite is
        /// chosen, and null is returned if no ability is active.
        /// </summary>
        internal SpriteRenderer VisualSource()
        {
            if (slime == null) return GetComponent<SpriteRenderer>();
            if (slime.gameObject.activeInHierarchy) return slime.GetPlayerSprite();

            GameObject found = null;
            foreach (AbilityMonoBehaviour ability in slime.abilities)
                if (ability != null && ability.gameObject.activeInHierarchy) { found = ability.gameObject; break; }
            if (found == null) return null;

            // Starting at -1 lets even a zero-sized sprite win when it is the only candidate.
            SpriteRenderer best = null; float bestArea = -1f;
            foreach (SpriteRenderer candidate in found.GetComponentsInChildren<SpriteRenderer>())
            {
                if (!candidate.enabled || !candidate.gameObject.activeInHierarchy ||
                    candidate.sprite == null || candidate.name.StartsWith("Shift frost"))
                    continue;
                Vector3 size = candidate.sprite.bounds.size;
                Vector3 scale = candidate.transform.lossyScale;
                // This is the squared diagonal of the scaled sprite, used only to compare
                // candidates: size 1×2 at scale 2×1 gives 4+4=8.
                float area = size.x * size.x * scale.x * scale.x +
                    size.y * size.y * scale.y * scale.y;
                if (area > bestArea) { bestArea = area; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Black holes get a cube centred on their circle with side 2.4 times the radius, so radius
        /// 5 gives 12. Otherwise the four corners of the sprite's local bounds are transformed to
        /// world space, so the axis-aligned result covers a rotated or scaled sprite.
        /// </summary>
        internal Bounds VisualBounds(SpriteRenderer source)
        {
            if (hole != null && hole.dCircle != null)
                return new Bounds((Vector3)hole.dCircle.position,
                    Vector3.one * (float)hole.dCircle.radius * 2.4f);
            Bounds bounds = source.sprite.bounds;
            Vector3 min = bounds.min, max = bounds.max;
            Bounds result = new Bounds(source.transform.TransformPoint(min), Vector3.zero);
            result.Encapsulate(source.transform.TransformPoint(max));
            result.Encapsulate(source.transform.TransformPoint(new Vector3(min.x, max.y, 0f)));
            result.Encapsulate(source.transform.TransformPoint(new Vector3(max.x, min.y, 0f)));
            return result;
        }

        /// <summary>
        /// Returns One when the hole has no running effect (no status, or remaining at or below
        /// zero), else the mode's factor from ExpansionMath.
        /// </summary>
        internal static Fix HoleFactor(BlackHole source)
        {
            GravityStatus status = source.GetComponent<GravityStatus>();
            return status == null || status.remaining <= Fix.Zero ?
                Fix.One : ExpansionMath.BlackHoleEffectFactor(status.flip);
        }

        /// <summary>
        /// Reads the baseline once and returns false while a plain body is not yet initialized, so
        /// callers defer. Players and black holes skip the body reads and take One as original. The
        /// motion and animation enabled states are recorded so Restore turns back on only what was
        /// on.
        /// </summary>
        private bool Initialize()
        {
            if (initialized) return true;
            if (slime != null || hole != null)
            { initialized = true; original = Fix.One; return true; }
            if (body == null || !body.HasBeenInitialized) return false;
            original = body.GetComponent<IPhysicsCollider>().GetBody().gravityScale;
            drag = body.GetComponent<IPhysicsCollider>().GetBody().airDrag;
            home = body.position; homeAngle = body.rotation;
            motion = GetComponent<AnimateVelocity>(); animation = GetComponent<AnimateGround>();
            motionEnabled = motion != null && motion.enabled;
            animationEnabled = animation != null && animation.enabled;
            initialized = true;
            return true;
        }

        /// <summary>
        /// Starts or refreshes an effect: an existing status just receives the new mode and
        /// duration, and any glide home is cancelled.
        /// </summary>
        internal static void Apply(GameObject target, bool invert, Fix duration)
        {
            // Portal gates are never affected. A player part is redirected to its
            // SlimeController's object, and anything that is neither a player, a BoplBody nor a
            // BlackHole is ignored.
            if (target == null || target.GetComponent<PortalGate>() != null) return;
            SlimeController player = ExpansionActors.Slime(target);
            if (player != null) target = player.gameObject;
            if (player == null && target.GetComponent<BoplBody>() == null &&
                target.GetComponent<BlackHole>() == null) return;
            IPhysicsCollider live = target.GetComponent<IPhysicsCollider>();
            // Initialized composite colliders are rejected unless their shape is a rounded
            // rectangle.
            if (player == null && live != null && live.initHasBeenCalled &&
                live.IsComposite() && live.shape != Shape.RoundedRect) return;
            GravityStatus status = target.GetComponent<GravityStatus>();
            // Inverting a plain body whose natural gravity is zero is dropped. The natural value
            // comes from the recorded baseline if there is one, else from the live physics body,
            // else from the BoplBody field before physics initialization.
            if (invert && player == null && target.GetComponent<BlackHole>() == null)
            {
                Fix natural = status != null && status.initialized ? status.original :
                    live != null && live.initHasBeenCalled ? live.GetBody().gravityScale :
                    target.GetComponent<BoplBody>().gravityScale;
                if (natural == Fix.Zero) return;
            }
            // Bind is also called directly because Initialize needs the cached components, and
            // Unity does not run Awake on an inactive object.
            if (status == null) status = target.AddComponent<GravityStatus>();
            status.Bind();
            if (!status.Initialize())
            {
                // Not ready yet: a Request snapshot replaces any earlier pending one, and Step
                // applies it once initialization succeeds.
                status.pending = new Snapshot { Flip = invert, Time = duration, Request = true };
                status.pendingRequest = true;
                return;
            }
            status.flip = invert;
            status.remaining = duration;
            status.returning = false;
            status.ApplyPhysics();
            // A grounded player is ungrounded at once.
            if (status.slime != null)
            {
                PlayerBody current = ExpansionActors.CurrentBody(status.slime);
                PlayerPhysics physics = current == null ? null : current.GetComponent<PlayerPhysics>();
                if (physics != null && physics.IsGrounded()) physics.UnGround(true, false);
            }
        }

        /// <summary>
        /// Attaches the aura on the first call. Black holes get nothing more here because
        /// HoleFactor is read instead, and players are delegated to FollowPlayerForm.
        /// </summary>
        private void ApplyPhysics()
        {
            if (aura == null) aura = GravityAura.Attach(this);
            if (hole != null) return;
            if (slime != null) { FollowPlayerForm(); return; }
            if (body == null || !body.HasBeenInitialized) return;
            // Gravity is held at zero during the glide home; otherwise ExpansionMath derives it
            // from the baseline and mode.
            Fix value = returning ? Fix.Zero : ExpansionMath.GravityValue(original, flip);
            body.gravityScale = value; SetGravity(value);
            // Unflipped bodies get an air drag of One, while flipped ones keep their baseline
            // drag.
            SetDrag(!flip ? Fix.One : drag);
            // Terrain has its velocity and ground animations turned off while affected; Restore
            // sets them back to their recorded states.
            if (terrain != null)
            {
                if (motion != null) motion.enabled = false;
                if (animation != null) animation.enabled = false;
            }
        }

        private void SetGravity(Fix value) { WriteNative(body, value, true); }
        private void SetDrag(Fix value) { WriteNative(body, value, false); }

        /// <summary>
        /// Writes gravity (when gravity is true) or air drag into the PhysicsBody stored in
        /// DetPhysics, found by the physics parent's instance id in the array for the collider's
        /// shape. Shapes other than Circle and Box go to the rounded-rectangle array, and destroyed
        /// or uninitialized bodies are skipped.
        /// </summary>
        private static void WriteNative(BoplBody target, Fix value, bool gravity)
        {
            if (target == null || target.IsDestroyed || !target.HasBeenInitialized) return;
            IPhysicsCollider collider = target.GetComponent<IPhysicsCollider>();
            DetPhysics physics = DetPhysics.Get();
            int id = collider.GetPhysicsParent().instanceId;
            if (collider.shape == Shape.Circle)
                Write(ref physics.circles.physicsBodies[physics.circles.ColliderIndex(id)], value, gravity);
            else if (collider.shape == Shape.Box)
                Write(ref physics.boxes.physicsBodies[physics.boxes.ColliderIndex(id)], value, gravity);
            else
                Write(ref physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(id)], value, gravity);
        }

        /// <summary>
        /// A body inside a composite gets the value on the composite's combined body instead of its
        /// own.
        /// </summary>
        private static void Write(ref PhysicsBody raw, Fix value, bool gravity)
        {
            if (raw.IsComposite())
            {
                if (gravity) raw.compositeParent.combinedBody.gravityScale = value;
                else raw.compositeParent.combinedBody.airDrag = value;
                return;
            }
            if (gravity) raw.gravityScale = value; else raw.airDrag = value;
        }

        /// <summary>
        /// Removes the aura and any taken-over player form, then, if a baseline was read, writes
        /// back gravity and drag, resets the motion home to the recorded pose and restores the
        /// enabled states. Because initialized is cleared, a later call, such as from OnDestroy
        /// after Step, writes nothing again.
        /// </summary>
        private void Restore()
        {
            if (aura != null) { aura.Remove(); aura = null; }
            RestoreForm();
            if (!initialized) return;
            if (initialized && body != null && !body.IsDestroyed && body.HasBeenInitialized)
            {
                body.gravityScale = original; SetGravity(original); SetDrag(drag);
            }
            if (motion != null) { motion.HomePosition = home; motion.homeRotation = homeAngle; motion.enabled = motionEnabled; }
            if (animation != null) animation.enabled = animationEnabled;
            initialized = false;
        }

        private void Step(Fix delta)
        {
            // Ends the effect as soon as the affected object is destroyed.
            if (body != null && body.IsDestroyed || slime != null && slime.IsDestroyed || hole != null && hole.IsDestroyed)
            { Restore(); Destroy(this); return; }
            if (!Initialize()) return;
            // The pending snapshot is consumed only after Initialize succeeds. A copied effect
            // takes its baseline from the snapshot, while an Apply request keeps the baseline just
            // read.
            if (pending != null)
            {
                Snapshot copy = pending; pending = null;
                if (!pendingRequest)
                {
                    original = copy.Original; drag = copy.Drag;
                    motionEnabled = copy.Motion; animationEnabled = copy.Animation;
                }
                pendingRequest = false;
                flip = copy.Flip; remaining = copy.Time; ApplyPhysics();
            }
            // Players use their own fixed delta from GameTime and other objects use the delta
            // scaled by PlayerTimeScale; a zero or negative result pauses the effect for this
            // tick.
            if (slime != null) delta = GameTime.FixedDeltaTime(slime.playerNumber, delta);
            else delta = delta * GameTime.PlayerTimeScale;
            if (delta <= Fix.Zero) return;
            if (returning)
            {
                // The glide lasts one unit of scaled time: returnAge 0.25 gives p 0.25, a quarter
                // of the way from returnFrom to home in both position and angle.
                returnAge += delta; Fix p = Fix.Clamp01(returnAge);
                Vec2 next = Vec2.Lerp(returnFrom, home, p);
                Vec2 step = next - body.position;
                // GlueRigid.Move is tried first, and the position is set directly only when it
                // returns false. Zeroing the velocities and refreshing the physics positions keeps
                // the body on the path.
                if (!GlueRigid.Move(body, step)) body.position = next;
                body.rotation = Fix.Lerp(returnAngle, homeAngle, p);
                body.velocity = Vec2.zero; body.angularVelocity = Fix.Zero;
                body.GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
                // Fix.Clamp01 caps p at One, so the glide ends exactly at home.
                if (p == Fix.One) { Restore(); Destroy(this); }
                return;
            }
            remaining -= delta;
            // Expired: unflipped terrain that still exists starts gliding back to its
            // initialization pose, with gravity zeroed by ApplyPhysics, and everything else is
            // restored and destroyed.
            if (remaining <= Fix.Zero)
            {
                if (terrain != null && !flip && body != null && !body.IsDestroyed)
                {
                    returning = true; returnAge = Fix.Zero;
                    returnFrom = body.position; returnAngle = body.rotation;
                    ApplyPhysics();
                }
                else { Restore(); Destroy(this); }
                return;
            }
            // Re-applied every tick so that a player switching between body and ability forms is
            // followed.
            ApplyPhysics();
        }

        [HarmonyPatch(typeof(Gravity), "UpdateSim")]
        private static class FormGravity
        {
            /// <summary>
            /// For a player under an effect, the unflipped mode skips Gravity.UpdateSim entirely.
            /// The flipped mode runs it with the vertical selfImposedVelocity negated, and
            /// Finalizer negates it back, so a change of +1 made during the call ends as -1.
            /// </summary>
            private static bool Prefix(Gravity __instance, PlayerBody ___body, out PlayerBody __state)
            {
                __state = null;
                IPlayerIdHolder holder = __instance.GetComponent<IPlayerIdHolder>();
                GravityStatus status = holder == null ? null : Player(holder.GetPlayerId());
                if (status == null) return true;
                if (!status.flip) return false;
                __state = ___body;
                ___body.selfImposedVelocity = new Vec2(___body.selfImposedVelocity.x,
                    -___body.selfImposedVelocity.y);
                return true;
            }

            /// <summary>
            /// Finalizer runs even when UpdateSim throws; __state is null when nothing was
            /// mirrored.
            /// </summary>
            private static Exception Finalizer(PlayerBody __state, Exception __exception)
            {
                if (__state != null)
                    __state.selfImposedVelocity = new Vec2(__state.selfImposedVelocity.x,
                        -__state.selfImposedVelocity.y);
                return __exception;
            }
        }
        [HarmonyPatch(typeof(Updater), "TickSimulation")]
        private static class Clock
        {
            /// <summary>
            /// Runs after each simulation tick and steps every active instance from the end of the
            /// list, skipping entries whose Unity object is destroyed.
            /// </summary>
            private static void Postfix(Fix deltaTime)
            { for (int i = active.Count - 1; i >= 0; i--) { GravityStatus status = active[i]; if (status != null) status.Step(deltaTime); } }
        }
        [HarmonyPatch(typeof(PlayerPhysics), "AddGravityFactor")]
        private static class PlayerGravity
        {
            /// <summary>
            /// Same scheme as FormGravity, applied to PlayerPhysics.AddGravityFactor: skipped when
            /// unflipped and mirrored vertically when flipped.
            /// </summary>
            private static bool Prefix(PlayerPhysics __instance, out PlayerBody __state)
            {
                __state = null;
                IPlayerIdHolder holder = __instance.GetComponent<IPlayerIdHolder>();
                GravityStatus status = holder == null ? null : Player(holder.GetPlayerId());
                if (status == null) return true;
                if (!status.flip) return false;
                __state = __instance.GetPlayerBody();
                __state.selfImposedVelocity = new Vec2(__state.selfImposedVelocity.x,
                    -__state.selfImposedVelocity.y);
                return true;
            }

            private static Exception Finalizer(PlayerBody __state, Exception __exception)
            {
                if (__state != null)
                    __state.selfImposedVelocity = new Vec2(__state.selfImposedVelocity.x,
                        -__state.selfImposedVelocity.y);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(PlayerPhysics), "AirealMovement")]
        private static class NoAirDrag
        {
            /// <summary>
            /// An unflipped player without horizontal input skips AirealMovement; with input, in
            /// flipped mode or without an effect, it runs normally.
            /// </summary>
            private static bool Prefix(PlayerPhysics __instance, Fix inputHorz)
            {
                IPlayerIdHolder holder = __instance.GetComponent<IPlayerIdHolder>();
                GravityStatus status = holder == null ? null : Player(holder.GetPlayerId());
                return status == null || status.flip || inputHorz != Fix.Zero;
            }
        }

        [HarmonyPatch(typeof(PlayerBody), "UpdateSim")]
        private static class PreserveMomentum
        {
            /// <summary>
            /// Under the unflipped mode, unless the player is frozen, externalVelocity is divided
            /// by 0.95 after every tick, so 10 becomes about 10.53.
            /// </summary>
            private static void Postfix(PlayerBody __instance)
            {
                IPlayerIdHolder holder = __instance.GetComponent<IPlayerIdHolder>();
                GravityStatus status = holder == null ? null : Player(holder.GetPlayerId());
                LivingStatus living = __instance.GetComponent<LivingStatus>();
                if (status != null && !status.flip && (living == null || !living.PlayerFrozen))
                    __instance.externalVelocity /= (Fix)0.95m;
            }
        }

        [HarmonyPatch(typeof(Drill), "UpdateSim")]
        private static class DrillGravity
        {
            /// <summary>
            /// For the call only, the drill's gravity strengths are scaled by -1 in flipped mode
            /// and by 0 in unflipped mode, so 2 becomes -2 or 0. Finalizer restores the saved
            /// values even if UpdateSim throws.
            /// </summary>
            private static void Prefix(Ability ___ability, ref Fix ___gravityStr,
                ref Fix ___strongGravity, out Saved __state)
            {
                __state = default(Saved);
                GravityStatus status = ___ability == null ? null : Player(___ability.GetPlayerId());
                if (status == null) return;
                __state = new Saved { Active = true, Gravity = ___gravityStr, Strong = ___strongGravity };
                Fix sign = status.flip ? -Fix.One : Fix.Zero;
                ___gravityStr *= sign;
                ___strongGravity *= sign;
            }

            private static Exception Finalizer(ref Fix ___gravityStr, ref Fix ___strongGravity,
                Saved __state, Exception __exception)
            {
                if (__state.Active) { ___gravityStr = __state.Gravity; ___strongGravity = __state.Strong; }
                return __exception;
            }

            /// <summary>
            /// Active distinguishes saved values from the default, so Finalizer leaves the fields
            /// alone when the ability's player has no effect.
            /// </summary>
            private struct Saved { internal bool Active; internal Fix Gravity, Strong; }
        }

        /// <summary>
        /// Returns the first live player status with time remaining for player number id. Expired
        /// entries are ignored, which switches off every player patch once the time is up.
        /// </summary>
        internal static GravityStatus Player(int id)
        {
            foreach (GravityStatus status in active)
                if (status != null && status.slime != null && !status.slime.IsDestroyed &&
                    status.slime.playerNumber == id && status.remaining > Fix.Zero)
                    return status;
            return null;
        }

        /// <summary>
        /// A pending snapshot is returned as it is, so a request that has not started stays a
        /// request. Otherwise a running effect is copied together with its baseline, and an expired
        /// or absent effect gives null.
        /// </summary>
        internal static Snapshot Capture(GameObject source)
        {
            GravityStatus status = source.GetComponent<GravityStatus>();
            if (status != null && status.pending != null) return status.pending;
            return status != null && status.remaining > Fix.Zero ? new Snapshot
            {
                Flip = status.flip, Time = status.remaining, Original = status.original,
                Drag = status.drag, Motion = status.motionEnabled, Animation = status.animationEnabled
            } : null;
        }

        internal static void Queue(GameObject target, Snapshot copy)
        {
            // Attaches a status if needed and leaves the snapshot for the next Step without
            // touching the target's physics now. The Snapshot object may also be the source's
            // pending one, but Step only reads it.
            if (copy == null || target == null) return;
            GravityStatus status = target.GetComponent<GravityStatus>();
            if (status == null) status = target.AddComponent<GravityStatus>();
            // Unless the snapshot is a request that has not started, Step takes the baseline from
            // the snapshot rather than the new object.
            status.Bind(); status.pending = copy; status.pendingRequest = copy.Request;
        }

        /// <summary>
        /// Copies a running or pending effect from source to target; nothing happens when the
        /// source has none.
        /// </summary>
        internal static void Copy(GameObject source, GameObject target)
        {
            Snapshot copy = Capture(source);
            if (copy == null || target == null) return;
            Queue(target, copy);
        }

        /// <summary>
        /// Restores and destroys every instance. The list is cleared at once because Unity destroys
        /// components later, so Clock does not step them in the meantime.
        /// </summary>
        internal static void Reset()
        {
            foreach (GravityStatus status in active.ToArray()) if (status != null) { status.Restore(); Destroy(status); }
            active.Clear();
        }

        [HarmonyPatch(typeof(ShootDuplicator), "DuplicateObject")]
        private static class Duplicate
        {
            /// <summary>
            /// Before duplication the source's baseline physics and animation states are written
            /// back so the copy starts from them.
            /// </summary>
            private static void Prefix(GameObject obj, out Snapshot __state)
            {
                __state = Capture(obj);
                if (__state != null) obj.GetComponent<GravityStatus>().PrepareClone(false);
            }
            /// <summary>
            /// Afterwards the source's effect is re-applied, and its snapshot is queued on the
            /// copy, whose Step then takes the baseline from the snapshot.
            /// </summary>
            private static void Postfix(GameObject obj, GameObject __result, Snapshot __state)
            {
                if (__state == null) return;
                obj.GetComponent<GravityStatus>().PrepareClone(true);
                if (__result != null) Queue(__result, __state);
            }
            /// <summary>
            /// Finalizer re-applies the source's effect even when duplication throws.
            /// </summary>
            private static Exception Finalizer(GameObject obj, Snapshot __state, Exception __exception)
            {
                if (__state != null && obj != null) { GravityStatus status = obj.GetComponent<GravityStatus>(); if (status != null) status.PrepareClone(true); }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(PlayerCollision), "SpawnAbilityLessClone")]
        private static class ClonePlayer
        {
            /// <summary>
            /// A revived ability-less clone inherits the effect of the player it was spawned from.
            /// </summary>
            private static void Postfix(SlimeController slimeContToRevive, SlimeController __result)
            { if (__result != null) Copy(slimeContToRevive.gameObject, __result.gameObject); }
        }

        private void OnDestroy()
        {
            // Restores on every path of destruction, not only after Step or Reset.
            Restore(); active.Remove(this);
        }

        private void RestoreForm()
        {
            // Writes the taken-over form's recorded gravity and drag back if it is still alive,
            // and releases it either way.
            if (playerForm != null && !playerForm.IsDestroyed && playerForm.HasBeenInitialized)
            {
                playerForm.gravityScale = formGravity;
                WriteNative(playerForm, formGravity, true);
                WriteNative(playerForm, formDrag, false);
            }
            playerForm = null;
        }

        private void FollowPlayerForm()
        {
            // When the player object is inactive, the BoplBody of the first live, active ability
            // is treated as the player's form. A change of form restores the previous body and
            // records the new one's gravity and drag before the mode is written, as ApplyPhysics
            // does for plain bodies.
            AbilityMonoBehaviour selected = null;
            if (!slime.gameObject.activeInHierarchy)
                foreach (AbilityMonoBehaviour ability in slime.abilities)
                    if (ability != null && !ability.IsDestroyed && ability.gameObject.activeInHierarchy)
                    { selected = ability; break; }
            BoplBody current = selected == null ? null : selected.GetComponent<BoplBody>();
            if (current != playerForm)
            {
                RestoreForm();
                if (current != null && current.HasBeenInitialized)
                {
                    playerForm = current;
                    PhysicsBody physics = current.GetComponent<IPhysicsCollider>().GetBody();
                    formGravity = physics.gravityScale;
                    formDrag = physics.airDrag;
                }
            }
            if (playerForm == null) return;
            Fix value = ExpansionMath.GravityValue(formGravity, flip);
            playerForm.gravityScale = value;
            WriteNative(playerForm, value, true);
            WriteNative(playerForm, flip ? formDrag : Fix.One, false);
        }

        private void PrepareClone(bool resume)
        {
            // resume false puts the baseline back for duplication and resume true re-applies the
            // effect; objects without an initialized body are left alone.
            if (body == null || !body.HasBeenInitialized) return;
            if (resume) { ApplyPhysics(); return; }
            body.gravityScale = original; SetGravity(original); SetDrag(drag);
            if (motion != null) motion.enabled = motionEnabled;
            if (animation != null) animation.enabled = animationEnabled;
        }
    }
}
