/*
 * Adds two timed statuses to game objects. Ice holds a body or player in place, and life pushes a
 * body along a changing direction with eyes drawn on it. ApplyIce and Awaken attach or reuse one
 * LivingStatus per object and extend its timers with Fix.Max; the visual and physics setup runs
 * only when the matching timer was at zero. UpdateSim counts the timers down in simulation time
 * and reapplies the freeze or the life motion each tick. When a timer runs out it calls Thaw or
 * EndLife to restore the saved state. ResetForLevel clears every tracked status, and two Harmony
 * patches stop a frozen player's controller and rescale its external velocity.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BoplArsenal
{
    public sealed class LivingStatus : MonoUpdatable
    {
        /// <summary>
        /// Every live instance is added in Awake and removed on destruction, so ResetForLevel can
        /// reach them all.
        /// </summary>
        static readonly List<LivingStatus> active = new List<LivingStatus>();
        /// <summary>
        /// Behaviours disabled by BeginIce, mapped to their earlier enabled flag so Thaw restores
        /// each one as it was rather than enabling all of them.
        /// </summary>
        readonly Dictionary<MonoBehaviour, bool> paused = new Dictionary<MonoBehaviour, bool>();
        BoplBody item; SlimeController slime; StickyRoundedRectangle terrain; SpriteRenderer original, casing, livingEyes; AnimateVelocity motion;
        /// <summary>
        /// frozen and alive are the seconds left of each status, where zero or less means inactive;
        /// lifeAge counts up while alive; the rest hold the body's values from before the freeze.
        /// </summary>
        Fix frozen, alive, lifeAge, inverseMass, savedAngularVelocity;
        Vec2 savedVelocity;
        PlatformType platformType; Color originalColor; bool motionEnabled;
        /// <summary>
        /// Player slipperiness values read by reflection in BeginIce and written back in Thaw.
        /// </summary>
        Fix normalFriction, normalIceFriction;

        public bool PlayerFrozen { get { return frozen > Fix.Zero && slime != null; } }
        bool IsTerrain { get { return terrain != null && GetComponent<Boulder>() == null; } }
        public bool FrozenProjectile { get { return frozen > Fix.Zero && item != null && !IsTerrain; } }
        public Fix FreezeRemaining { get { return frozen; } }
        public Fix LifeRemaining { get { return alive; } }

        void Awake()
        {
            // A large base plus the running count of added updatables gives each status its own
            // HierarchyNumber, which also feeds LifeDirection and the eye animator's number.
            HierarchyNumber = 600000000 + Updater.AddedUpdatables;
            Updater.RegisterUpdatable(this);
            item = GetComponent<BoplBody>(); slime = GetComponent<SlimeController>();
            terrain = GetComponent<StickyRoundedRectangle>();
            // For players the sprite comes from the slime controller instead of the root
            // SpriteRenderer; the casing is parented to it and sized from it.
            original = slime == null ? GetComponent<SpriteRenderer>() : slime.GetPlayerSprite();
            motion = GetComponent<AnimateVelocity>(); active.Add(this);
            // Any child already named like the casing or eye objects is destroyed and the original
            // sprite re-enabled, so a new status never starts with those visuals present.
            SpriteRenderer[] existing = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i].name == "Shift ice casing" || existing[i].name == "Shift living eyes")
                {
                    Updater.DestroyFix(existing[i].gameObject);
                    if (original != null) original.enabled = true;
                }
            }
        }
        public override void Init() { }

        /// <summary>
        /// Repeat calls on one object share a single component and so share its timers.
        /// </summary>
        static LivingStatus Get(GameObject target)
        {
            LivingStatus result = target.GetComponent<LivingStatus>();
            return result == null ? target.AddComponent<LivingStatus>() : result;
        }
        internal static void ApplyIce(GameObject target, Fix duration)
        {
            // A sticky rectangle without a Boulder is not affected by ice.
            if (target.GetComponent<StickyRoundedRectangle>() != null && target.GetComponent<Boulder>() == null) return;
            LivingStatus status = Get(target);
            // Setup runs only on the change from zero. With 2 s left, a call with 1 keeps 2 and a
            // call with 3 raises the timer to 3.
            if (status.frozen <= Fix.Zero) status.BeginIce();
            status.frozen = Fix.Max(status.frozen, duration);
        }
        void BeginIce()
        {
            if (IsTerrain)
            {
                platformType = terrain.platformType; originalColor = original.color;
                terrain.platformType = PlatformType.Ice;
                original.color = Color.Lerp(originalColor, new Color(.6f,1,1,originalColor.a), .35f);
                return;
            }
            else if (item != null && item.HasBeenInitialized)
            {
                // The motion is saved for Thaw, then zeroed; zero inverse mass is the usual
                // convention for a body that forces cannot move.
                inverseMass = item.InverseMass; savedVelocity = item.velocity; savedAngularVelocity = item.angularVelocity;
                item.velocity = Vec2.zero; item.angularVelocity = Fix.Zero; item.InverseMass = Fix.Zero;
                // Only the listed projectile and animator types are paused, each with its prior
                // enabled state recorded.
                foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                {
                    if (behaviour is Grenade || behaviour is Projectile || behaviour is Missile || behaviour is Arrow
                     || behaviour is Orb || behaviour is ExpansionShot || behaviour is SpriteAnimator)
                    { paused.Add(behaviour, behaviour.enabled); behaviour.enabled = false; }
                }
            }
            if (slime != null) { PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                // Private fields are read by name through reflection, then both are set to 0.999
                // for the duration of the freeze.
                normalFriction = (Fix)AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").GetValue(physics);
                normalIceFriction = (Fix)AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").GetValue(physics);
                AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").SetValue(physics, (Fix)0.999m);
                AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").SetValue(physics, (Fix)0.999m);
            }
            // Parenting to the original sprite's transform makes the casing follow that sprite.
            GameObject g = new GameObject("Shift ice casing"); g.transform.SetParent(original == null ? transform : original.transform, false);
            casing = g.AddComponent<SpriteRenderer>(); casing.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            casing.sprite = ExpansionCatalog.Elements[0];
            casing.sortingLayerID = original == null ? ExpansionCatalog.SortingLayer : original.sortingLayerID;
            casing.sortingOrder = (original == null ? ExpansionCatalog.SortingOrder : original.sortingOrder) + 2;
            IPhysicsCollider collider = GetComponent<IPhysicsCollider>();
            float radius = collider == null ? 1 : (float)ExpansionActors.Radius(collider);
            float width = original == null || original.sprite == null ? radius * 2 : Mathf.Max(original.sprite.bounds.size.x, original.sprite.bounds.size.y);
            // For a player the scale is max(0.7, width·1.2/(casingWidth·0.65)); for example, width
            // 2 and casing width 1 give about 3.69.
            if (slime != null) g.transform.localScale = Vector3.one * Mathf.Max(.7f, width*1.2f/(casing.sprite.bounds.size.x*.65f));
            else { Vector3 parentScale = g.transform.parent.lossyScale;
                // Dividing by the parent's world scale, floored at 0.001 against division by zero,
                // keeps the casing tied to the collider radius. With radius 1, parent scale 2 and
                // casing width 1, local scale is about 1.77, about 3.54 in world terms.
                float parent = Mathf.Max(.001f, Mathf.Max(Mathf.Abs(parentScale.x), Mathf.Abs(parentScale.y)));
                g.transform.localScale = Vector3.one * (radius*2.3f/(parent*casing.sprite.bounds.size.x*.65f)); }
            if (original != null && original.sprite != null) g.transform.localPosition = original.sprite.bounds.center;
        }
        /// <summary>
        /// Each part is restored only if its object still exists, since it may have been destroyed
        /// while frozen.
        /// </summary>
        void Thaw()
        {
            if (IsTerrain && !terrain.IsDestroyed) { terrain.platformType = platformType; if (original != null) original.color = originalColor; }
            if (item != null && !item.IsDestroyed && item.HasBeenInitialized && !IsTerrain)
            { item.InverseMass = inverseMass; item.velocity = savedVelocity; item.angularVelocity = savedAngularVelocity; }
            foreach (KeyValuePair<MonoBehaviour,bool> pair in paused) if (pair.Key != null) pair.Key.enabled = pair.Value;
            // Clearing lets a later BeginIce add the same behaviours again without duplicate keys.
            paused.Clear();
            if (slime != null && !slime.IsDestroyed) { PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01").SetValue(physics, normalFriction);
                AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01").SetValue(physics, normalIceFriction); }
            if (casing != null) { Updater.DestroyFix(casing.gameObject); casing = null; }
        }
        /// <summary>
        /// Life needs an initialized BoplBody and skips portal gates; owner picks the player whose
        /// material colours the eyes.
        /// </summary>
        internal static void Awaken(GameObject target, Fix duration, int owner)
        {
            BoplBody subject = target.GetComponent<BoplBody>();
            if (subject == null || !subject.HasBeenInitialized || target.GetComponent<PortalGate>() != null) return;
            LivingStatus status = Get(target);
            if (status.alive <= Fix.Zero)
            {
                status.lifeAge = Fix.Zero;
                // AnimateVelocity is switched off while alive, and its enabled state is kept for
                // EndLife.
                if (status.motion != null) { status.motionEnabled = status.motion.enabled; status.motion.enabled = false; }
                GameObject eyes = new GameObject("Shift living eyes");
                eyes.transform.SetParent(target.transform, false);
                status.livingEyes = eyes.AddComponent<SpriteRenderer>();
                status.livingEyes.sharedMaterial = PlayerHandler.Get().GetPlayer(owner).Color;
                SpriteRenderer rendered = target.GetComponent<SpriteRenderer>();
                status.livingEyes.sortingLayerID = rendered == null ? ExpansionCatalog.SortingLayer : rendered.sortingLayerID;
                status.livingEyes.sortingOrder = (rendered == null ? ExpansionCatalog.SortingOrder : rendered.sortingOrder) + 10;
                SpriteAnimator animator = eyes.AddComponent<SpriteAnimator>();
                // The animator is numbered just after this status and stops during time stop.
                animator.HierarchyNumber = status.HierarchyNumber + 1;
                animator.AlwaysStopDuringTimeStop = true;
                animator.beginAnimation(ExpansionCatalog.Faces.GetAnimation("WidthLoop"));
                // The eye width is the collider radius clamped to 1.2–3.5, and the scale converts
                // it into sprite widths.
                float eyeWidth = Mathf.Clamp((float)ExpansionActors.Radius(target.GetComponent<IPhysicsCollider>()),1.2f,3.5f);
                eyes.transform.localScale = Vector3.one * (eyeWidth / status.livingEyes.sprite.bounds.size.x);
            }
            status.alive = Fix.Max(status.alive, duration);
            ExpansionVfx.Burst(ExpansionKind.Life, subject.position, .65f);
        }
        void EndLife()
        {
            // Before AnimateVelocity is re-enabled, its home is moved to where the life motion
            // left the body.
            if (motion != null && item != null && !item.IsDestroyed) { motion.HomePosition = item.position; motion.homeRotation = item.rotation;
                motion.enabled = motionEnabled; }
            if (livingEyes != null) { Updater.DestroyFix(livingEyes.gameObject); livingEyes = null; }
        }
        public override void UpdateSim(Fix delta)
        {
            // Non-players use PlayerTimeScale and players use their own per-player delta; zero or
            // less freezes both timers for this tick.
            delta = slime == null ? delta * GameTime.PlayerTimeScale : GameTime.FixedDeltaTime(slime.playerNumber, delta);
            if (delta <= Fix.Zero) return;
            // Ice takes priority: while frozen, the life timer does not count down.
            if (frozen > Fix.Zero)
            {
                frozen = Fix.Max(Fix.Zero, frozen - delta);
                if (frozen <= Fix.Zero) { Thaw(); return; }
                if (slime != null) { PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
                    // A grounded frozen player gets a zero-input Move each tick, and the handler's
                    // position is synced to the body.
                    if (physics.IsGrounded()) physics.Move(Vec2.zero, delta, true); PlayerHandler.Get().GetPlayer(slime.playerNumber).SetPosition(slime.GetComponent<PlayerBody>().position, slime); }
                // Velocity is held at zero every tick, not only when the freeze began.
                if (FrozenProjectile) { item.velocity = Vec2.zero; item.angularVelocity = Fix.Zero; }
                if (IsTerrain && Updater.SimulationTicks % 15 == 0)
                    ExpansionVfx.Emit(ExpansionKind.Ice, item.position,.3f,(Fix)0.45m,Vec2.up*(Fix)2, 45f);
                return;
            }
            if (alive <= Fix.Zero) return;
            alive = Fix.Max(Fix.Zero, alive - delta); lifeAge += delta; if (alive <= Fix.Zero) { EndLife(); return; }
            // A held or destroyed item gets no life motion, but its timers still run.
            if (item == null || item.IsDestroyed || item.IsBeingHeld()) return;
            // The direction step changes every 0.065 s; for example, lifeAge 0.2 gives tick 3.
            int tick = (int)(long)(lifeAge / (Fix)0.065m);
            Vec2 direction = ExpansionMath.LifeDirection(HierarchyNumber, tick);
            // Terrain moves at 10 with spin 0.8·x, other bodies at 40 with spin 4.5·x.
            item.velocity = direction * (IsTerrain ? (Fix)10 : (Fix)40);
            item.angularVelocity = direction.x * (IsTerrain ? (Fix)0.8m : (Fix)4.5m);
            if (Updater.SimulationTicks % 16 == 0) ExpansionVfx.Emit(ExpansionKind.Life, item.position,.22f,(Fix)0.4m,Vec2.up*(Fix)3, 90f);
        }
        void LateUpdate()
        {
            // LateUpdate only touches visuals and runs while a casing exists and ice remains.
            if (casing == null || frozen <= Fix.Zero) return;
            // The wobble is sin(frozen·35)·1.3 degrees, so it follows the remaining time.
            casing.transform.localRotation = Quaternion.Euler(0,0,Mathf.Sin((float)frozen*35f)*1.3f);
            if (slime != null) Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(PlayerHandler.Get().GetPlayer(slime.playerNumber), casing);
            // Non-players get a fixed alpha of 0.4; players keep their invisibility alpha scaled
            // by 0.4.
            Color c = casing.color; c.a = slime == null ? .4f : c.a * .4f; casing.color = c;
        }
        void OnDestroy() { active.Remove(this); }
        public override void OnDestroyUpdatable() { active.Remove(this); }
        /// <summary>
        /// Iterates a copy, since statuses can leave active while the loop runs.
        /// </summary>
        internal static void ResetForLevel()
        {
            foreach (LivingStatus status in active.ToArray())
            {
                if (status == null || status.IsDestroyed) continue;
                if (status.frozen > Fix.Zero) status.Thaw();
                if (status.alive > Fix.Zero) status.EndLife();
                // Zeroed timers make UpdateSim return early from now on.
                status.frozen = status.alive = Fix.Zero;
            }
            active.Clear();
        }
    }

    [HarmonyPatch(typeof(SlimeController), "UpdateSim")]
    internal static class FrozenPlayerControls
    {
        /// <summary>
        /// Returning false skips the original SlimeController.UpdateSim, so a frozen player's
        /// controller does not run.
        /// </summary>
        static bool Prefix(SlimeController __instance)
        {
            LivingStatus status = __instance.GetComponent<LivingStatus>();
            return status == null || !status.PlayerFrozen;
        }
    }
    [HarmonyPatch(typeof(PlayerBody), "UpdateSim")]
    internal static class FrozenPlayerMomentum
    {
        /// <summary>
        /// After PlayerBody.UpdateSim, externalVelocity is multiplied by 0.999/0.95, about 1.0516;
        /// if the body scaled it by 0.95 that tick, the net factor is 0.999.
        /// </summary>
        static void Postfix(PlayerBody __instance, Fix __0)
        {
            LivingStatus status = __instance.GetComponent<LivingStatus>();
            if (status == null || !status.PlayerFrozen) return;
            SlimeController slime = __instance.GetComponent<SlimeController>();
            // Skipped when the player's own time is stopped.
            if (GameTime.FixedDeltaTime(slime.playerNumber, __0) <= Fix.Zero) return;
            __instance.externalVelocity *= (Fix)0.999m / (Fix)0.95m;
        }
    }
}
