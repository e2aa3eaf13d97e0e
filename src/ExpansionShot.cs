/*
 * Fires and simulates ability shots that fly on the fixed-point physics bodies, checks each tick
 * for water crossings and for other bodies along the step, applies a kind-specific effect on hit
 * and then destroys the shot. A Harmony prefix on DetPhysics.PrepareCollisionCallBacks steers
 * contacts involving portals, placed gadgets, frozen projectiles, parrying abilities and shots
 * before the game's own callbacks run. ExpansionVfx is a presentation-only particle pool that
 * shots and bursts feed, and FanVisual draws a fan from a base sprite and eight recolored head
 * frames. Shared static state is the live shot list, the VFX host and the per-color head cache;
 * the two ResetForLevel methods clear the first two. FanVisual.LoadArt must fill the catalog
 * sprites before SetColor or Attach reads them.
 */
using BoplFixedMath;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
    /// <summary>Throwable &amp; flying Shift projectile: fire, ice, life, swap.</summary>
    public sealed class ExpansionShot : MonoUpdatable, ICollisionCallback
    {
        /// <summary>
        /// Built lazily by EnsurePrefab and kept across scene loads; every shot is a clone of this
        /// one template.
        /// </summary>
        static GameObject prefab;
        /// <summary>
        /// Live shots, added in Awake and removed on destroy, so ResetForLevel can tear down any
        /// still in flight.
        /// </summary>
        static readonly List<ExpansionShot> shots = new List<ExpansionShot>();

        public ExpansionKind Kind;
        public int Owner;
        public SlimeController Firer;
        BoplBody body;
        DPhysicsCircle collider;
        SpriteRenderer image;
        /// <summary>
        /// Player-scaled simulation time since the shot began updating; drives the lifetime limit
        /// and the Molotov frame animation.
        /// </summary>
        Fix age;
        /// <summary>
        /// Set once by DestroyShot; afterwards UpdateSim and Hit do nothing, so a shot can never
        /// apply its effect twice.
        /// </summary>
        bool spent;

        public override void Init() { }

        /// <summary>
        /// Builds the template once and leaves it inactive: circle radius 0.28, zero gravity, mass
        /// set to one by reflection on the field name, air friction one, and an Item that makes
        /// three clones spaced 2 apart along a raycast when duplicated. The components take
        /// HierarchyNumber 1 to 4 in the order they are added.
        /// </summary>
        static void EnsurePrefab()
        {
            if (prefab != null) return;
            prefab = new GameObject("Bopl Shift ability projectile");
            prefab.SetActive(false);
            prefab.layer = LayerMask.NameToLayer("Projectile");
            prefab.AddComponent<FixTransform>();
            var circle = prefab.AddComponent<DPhysicsCircle>();
            circle.HierarchyNumber = 1;
            circle.radius = (Fix)0.28m;
            var shotBody = prefab.AddComponent<BoplBody>();
            shotBody.HierarchyNumber = 2;
            shotBody.gravityScale = Fix.Zero;
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(shotBody, Fix.One);
            shotBody.airFriction01 = Fix.One;
            Projectile projectile = prefab.AddComponent<Projectile>();
            projectile.HierarchyNumber = 3;
            projectile.IgnitesExplosives = false;
            Item projectileItem = prefab.AddComponent<Item>();
            projectileItem.nrOfClonesWhenDuplicated = 3;
            projectileItem.duplicate_spacing = (Fix)2;
            projectileItem.duplicatePattern = DuplicatePattern.Raycast;
            prefab.AddComponent<SpriteRenderer>();
            var shot = prefab.AddComponent<ExpansionShot>();
            shot.HierarchyNumber = 4;
            // Survives scene loads, and DontSave keeps it out of saved scenes; Fire clears the
            // flag on each clone.
            Object.DontDestroyOnLoad(prefab);
            prefab.hideFlags = HideFlags.DontSave;
        }

        /// <summary>
        /// Every kind except Molotov flies straight on the Projectile layer with radius 0.51 and
        /// speed 38, so a unit direction gives a velocity of length 38. Molotov goes on the item
        /// layer with radius 0.28 and uses throwSpeed when positive. Otherwise its speed comes from
        /// ExpansionMath.ThrowSpeed over the catalog's throw source settings, with a first argument
        /// of zero.
        /// </summary>
        internal static ExpansionShot Fire(ExpansionKind kind, SlimeController firer, Vec2 at,
            Vec2 direction, Fix scale, Fix throwSpeed = default(Fix))
        {
            EnsurePrefab();
            var instance = FixTransform.InstantiateFixed(prefab, at).GetComponent<ExpansionShot>();
            instance.gameObject.hideFlags = HideFlags.None;
            // Places the clone in the active scene so it is unloaded along with the level, unlike
            // the persistent template.
            SceneManager.MoveGameObjectToScene(instance.gameObject, SceneManager.GetActiveScene());
            instance.Kind = kind;
            instance.Firer = firer;
            instance.Owner = firer.playerNumber;
            instance.gameObject.layer = LayerMask.NameToLayer(kind == ExpansionKind.Molotov ? "item" : "Projectile");
            instance.GetComponent<Item>().OwnerId = instance.Owner;
            instance.collider.radius = kind == ExpansionKind.Molotov
                ? (Fix)0.28m : (Fix)0.51m;
            instance.collider.Scale = scale;
            instance.GetComponent<Projectile>().PlayerOwnerId = instance.Owner;
            Vec2 velocity = direction * (kind == ExpansionKind.Molotov
                ? (throwSpeed > Fix.Zero ? throwSpeed
                   : ExpansionMath.ThrowSpeed(Fix.Zero, ExpansionCatalog.ThrowSource.ThrowForceGainSpeed,
                       ExpansionCatalog.ThrowSource.minThrowForce, ExpansionCatalog.ThrowSource.maxThrowForce,
                       ExpansionCatalog.ThrowSource.ItemPrefab.StartingMass))
                : (Fix)38L);
            // Molotov borrows gravity and air friction from the throw source's item prefab and
            // spins at 4, so it arcs like a thrown item; other kinds keep the template's zero
            // gravity.
            if (kind == ExpansionKind.Molotov)
            {
                BoplBody itemPrefab = ExpansionCatalog.ThrowSource.ItemPrefab;
                instance.body.gravityScale = itemPrefab.gravityScale;
                instance.body.airFriction01 = itemPrefab.airFriction01;
                instance.body.StartAngularVelocity = (Fix)4L;
            }
            instance.body.StartVelocity = velocity;
            // StartVelocity only helps a body that has not initialized yet, so an already
            // initialized body also gets its velocity written directly.
            if (instance.body.HasBeenInitialized) instance.body.velocity = velocity;
            instance.GetComponent<FixTransform>().right = direction;
            // Molotov starts on frame 0 and UpdateSim animates it; Ice uses element sprite 0; all
            // others show frame 5 of their art.
            instance.image.sprite = kind == ExpansionKind.Molotov ? ExpansionCatalog.Art(kind).Frames[0]
                                   : kind == ExpansionKind.Ice ? ExpansionCatalog.Elements[0]
                                   : ExpansionCatalog.Art(kind).Frames[5];
            instance.image.color = Color.white;
            instance.gameObject.SetActive(true);
            return instance;
        }

        /// <summary>
        /// Caches the components that Fire and UpdateSim use and sorts one step above the catalog
        /// order. It also registers the collision callback, so contacts reach OnCollide and then
        /// Hit.
        /// </summary>
        void Awake()
        {
            Updater.RegisterUpdatable(this);
            body = GetComponent<BoplBody>();
            collider = GetComponent<DPhysicsCircle>();
            image = GetComponent<SpriteRenderer>();
            image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            image.sortingLayerID = ExpansionCatalog.SortingLayer;
            image.sortingOrder = ExpansionCatalog.SortingOrder + 1;
            collider.RegisterCollisionCallback(this);
            shots.Add(this);
        }

        /// <summary>
        /// Runs each tick in this order: time scaling, the paused or spent check, aging, water, the
        /// lifetime and bounds checks, Molotov smoke, the swept interception, then facing and
        /// particles. Molotov lasts 12 time units and other kinds last 8.
        /// </summary>
        public override void UpdateSim(Fix delta)
        {
            delta *= GameTime.PlayerTimeScale;
            // A scaled delta of zero or less means player time is stopped, so the shot neither
            // ages nor moves its logic on.
            if (delta <= Fix.Zero || spent) return;
            age += delta;
            if (TouchesWater(delta)) return;
            if (age > (Kind == ExpansionKind.Molotov ? (Fix)12L : (Fix)8L) ||
                ProjectileBounds.Outside(body.position))
            {
                DestroyShot();
                return;
            }
            // A Molotov that reaches smoke turns into a fire area at its own position, with no
            // attached surface and its collider scale.
            if (Kind == ExpansionKind.Molotov && ExpansionActors.IgniteSmoke(body.position, collider.radius))
            {
                PlacedGadget.FireArea(Owner, body.position, null, collider.Scale);
                DestroyShot();
                return;
            }
            InterceptProjectile(delta);
            // InterceptProjectile may already have called Hit, which spends the shot, so the
            // visual steps are skipped.
            if (spent) return;
            // Non-Molotov shots face their velocity; the Molotov keeps the spin it started with.
            if (Kind != ExpansionKind.Molotov && body.velocity != Vec2.zero)
                GetComponent<FixTransform>().right = Vec2.NormalizedSafe(body.velocity);
            if (Kind == ExpansionKind.Molotov)
                image.sprite = ExpansionCatalog.Art(Kind).Frames[(int)((long)(age * (Fix)12L) % 4)];
            // Ice puffs every third tick and other kinds every fifth. Mote sizes are 0.35 for Ice,
            // 0.12 for Molotov and 0.09 otherwise, each with life 0.2, drifting backward at 3% of
            // the shot's velocity.
            if (Updater.SimulationTicks % (Kind == ExpansionKind.Ice ? 3 : 5) == 0)
                ExpansionVfx.Emit(Kind, body.position, Kind == ExpansionKind.Ice ? 0.35f
                    : Kind == ExpansionKind.Molotov ? 0.12f : 0.09f,
                    (Fix)0.2m, -body.velocity * (Fix)0.03m, 180f);
        }

        /// <summary>
        /// Only handles downward motion outside space levels. A step that starts and ends above the
        /// water line does not cross it. Example: y 2, end y -2, water 0 gives time 0.5 and a
        /// surface point halfway along the step. A shot already at or below the line uses its
        /// current position. Ice leaves a platform and is consumed, Molotov is consumed, and other
        /// kinds return false and keep flying. Returning true tells UpdateSim the shot is gone.
        /// </summary>
        bool TouchesWater(Fix delta)
        {
            if (Constants.isSpaceLevel || body.velocity.y >= Fix.Zero) return false;
            Fix waterHeight = SceneBounds.WaterHeight;
            Vec2 end = body.position + body.velocity * delta;
            if (body.position.y > waterHeight && end.y > waterHeight) return false;
            Fix time = body.position.y <= waterHeight ? Fix.Zero
                       : (body.position.y - waterHeight) / (body.position.y - end.y);
            Vec2 surface = body.position + (end - body.position) * time;
            // A blocked path to the surface point means the shot meets something else first, so
            // the water is ignored.
            if (!ExpansionActors.ClearPath(body.position, surface, collider)) return false;
            if (Kind == ExpansionKind.Ice) WaterIcePlatform.Create(surface, collider.Scale, Owner);
            if (Kind != ExpansionKind.Ice && Kind != ExpansionKind.Molotov) return false;
            DestroyShot();
            return true;
        }

        /// <summary>
        /// Frame-rate presentation: Ice and Swap get a trace attached. Scale is a squashed 0.55 by
        /// 0.33 for Ice, 0.65 for Molotov and 0.4 otherwise, all times the collider scale; Molotov
        /// at scale 2 draws at 1.3.
        /// </summary>
        void LateUpdate()
        {
            // Skips the frame if either cached component is missing.
            if (image == null || collider == null) return;
            if (Kind == ExpansionKind.Ice || Kind == ExpansionKind.Swap)
                ProjectileTrace.Attach(this);
            transform.localScale = (Kind == ExpansionKind.Ice
                ? new Vector3(0.55f, 0.33f, 1f)
                : Vector3.one * (Kind == ExpansionKind.Molotov ? 0.65f : 0.4f)) * (float)collider.Scale;
        }

        /// <summary>
        /// Sweeps this tick's movement against every registered body and keeps the earliest valid
        /// contact. It uses relative velocity and the sum of both radii for the ray test, and
        /// rejects a target when the path is blocked or a portal gate lies on the way. If a target
        /// is found, the shot is moved to the contact point and Hit runs.
        /// </summary>
        void InterceptProjectile(Fix delta)
        {
            BoplBody nearest = null;
            Fix nearestFraction = Fix.One;
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                if (!(updatable is BoplBody target) || target == body || target.IsDestroyed ||
                    !target.gameObject.activeInHierarchy) continue;
                PlacedGadget gadget = target.GetComponent<PlacedGadget>();
                // Life, Ice and Swap may also target placed gadgets that are not Molotov gadgets;
                // otherwise only bodies that ExpansionActors.IsProjectile accepts count.
                bool intentionalGadget = (Kind == ExpansionKind.Life || Kind == ExpansionKind.Ice
                    || Kind == ExpansionKind.Swap) && gadget != null
                    && gadget.Kind != ExpansionKind.Molotov;
                if (!ExpansionActors.IsProjectile(target) && !intentionalGadget) continue;
                if (target.GetComponent<Boulder>() != null) continue;
                if (!(target.GetComponent<IPhysicsCollider>() is IPhysicsCollider other) || !other.enabled ||
                    !other.initHasBeenCalled) continue;
                Vec2 relative = body.velocity - target.velocity;
                Fix speed = Vec2.Magnitude(relative), travel = speed * delta;
                // With near-zero relative speed, Vec2.right is used as the ray direction; travel
                // is then about zero, so only an overlapping target can be hit.
                if (!PortalMath.Hit(body.position, speed > (Fix)0.001m ? relative / speed : Vec2.right,
                    target.position, collider.radius + ExpansionActors.Radius(other), travel, out Fix time)) continue;
                // The fraction is the part of the step before contact: travel 2 and time 0.5 give
                // 0.25. Very small travel counts as contact at the start.
                Fix fraction = travel > (Fix)0.00001m ? time / travel : Fix.Zero;
                // The comparison is strict, so on equal fractions the body met first in Updater
                // order wins.
                if (nearest != null && fraction >= nearestFraction) continue;
                // The contact point uses the shot's own velocity, which places it where the shot
                // itself will be at that moment.
                Vec2 at = body.position + body.velocity * delta * fraction;
                if (!ExpansionActors.ClearPath(body.position, at, other)) continue;
                Vec2 remaining = at - body.position;
                Fix remainingDistance = Vec2.Magnitude(remaining);
                if (remainingDistance > Fix.Zero && PortalGate.Find(body.position, remaining / remainingDistance,
                    remainingDistance, collider.radius, null, out _, out _)) continue;
                nearest = target;
                nearestFraction = fraction;
            }
            if (nearest == null) return;
            // Moving to the contact point and refreshing the collider before Hit lets bursts and
            // fire areas appear where the hit happened.
            body.position += body.velocity * delta * nearestFraction;
            collider.UpdatePhysicsPositions();
            Hit(nearest.gameObject);
        }

        /// <summary>
        /// This is the single effect path, reached from the sweep, OnCollide and the contact
        /// prefix. Spent, destroyed, self, inactive and portal targets are ignored and the shot
        /// stays alive. After the owner check, every branch ends in DestroyShot, including a Swap
        /// that hits something with neither slime nor body.
        /// </summary>
        internal void Hit(GameObject target)
        {
            if (spent || IsDestroyed) return;
            if (target == null || target == gameObject || !target.activeInHierarchy) return;
            if (target.GetComponent<PortalGate>() != null) return;
            // Ice hitting a black hole only vanishes and applies no freeze.
            if (Kind == ExpansionKind.Ice && target.GetComponent<BlackHole>() != null)
            {
                DestroyShot();
                return;
            }
            SlimeController slime = ExpansionActors.Slime(target);
            // The firer's own slime is passed through, and the shot keeps flying.
            if (slime != null && slime.playerNumber == Owner) return;
            BoplBody targetBody = target.GetComponent<BoplBody>();
            if (Kind == ExpansionKind.Swap)
            {
                if (slime != null || targetBody != null) SwapPending.Begin(Firer, target);
            }
            else if (Kind == ExpansionKind.Ice)
            {
                if (slime != null)
                {
                    // A slime is resolved through ExpansionActors.ReturnToBody and frozen for 1.5.
                    // Other colliders freeze for 3, except sticky rectangles that are not
                    // boulders.
                    slime = ExpansionActors.ReturnToBody(target);
                    if (slime != null) LivingStatus.ApplyIce(slime.gameObject, (Fix)1.5m);
                }
                else if (target.GetComponent<IPhysicsCollider>() is IPhysicsCollider &&
                    (target.GetComponent<StickyRoundedRectangle>() == null || target.GetComponent<Boulder>() != null))
                    LivingStatus.ApplyIce(target, (Fix)3L);
                ExpansionVfx.Burst(Kind, body.position, 0.6f);
                AbilityAudio.Play("ice-freeze", 0.5f, 1f);
            }
            else if (Kind == ExpansionKind.Molotov)
            {
                ExpansionActors.IgniteSmoke(body.position, collider.radius);
                // Passes the target's StickyRoundedRectangle, or null when it has none, so the
                // fire area can bind to that surface.
                PlacedGadget.FireArea(Owner, body.position, target.GetComponent<StickyRoundedRectangle>(), collider.Scale);
            }
            else if (Kind == ExpansionKind.Life)
            {
                // Life awakens any body that is not a portal gate for 8, credited to the owner;
                // the burst and sound play either way.
                if (targetBody != null && targetBody.GetComponent<PortalGate>() == null)
                    LivingStatus.Awaken(target, (Fix)8L, Owner);
                ExpansionVfx.Burst(Kind, body.position, 0.6f);
                AbilityAudio.Play("life-awaken", 0.4f, 1.3f);
            }
            DestroyShot();
        }

        void DestroyShot()
        {
            // The spent flag makes repeated calls harmless, because several paths can reach this
            // in one tick.
            if (spent) return;
            spent = true;
            Updater.DestroyFix(gameObject);
        }

        public void OnCollide(CollisionInformation collision) { if (collision.colliderPP.fixTrans != null) Hit(collision.colliderPP.fixTrans.gameObject); }
        /// <summary>
        /// Both teardown paths remove the shot; removing an entry that is already gone is a no-op
        /// for List.
        /// </summary>
        public override void OnDestroyUpdatable() { shots.Remove(this); }
        void OnDestroy() { shots.Remove(this); }
        /// <summary>
        /// Iterates a copy because destruction removes entries from the list. Deactivating first
        /// hides the shots at once, since Object.Destroy only completes at the end of the frame.
        /// Null entries are Unity objects that are already destroyed.
        /// </summary>
        internal static void ResetForLevel()
        {
            foreach (ExpansionShot shot in shots.ToArray())
                if (shot != null)
                {
                    shot.gameObject.SetActive(false);
                    Object.Destroy(shot.gameObject);
                }
            shots.Clear();
        }
    }

    /// <summary>
    /// Returning false skips the original callback preparation for the pair, and true lets it run.
    /// The checks go in priority order: missing transforms and portals pass, then gadgets, frozen
    /// projectiles, successful parries and shots suppress the pair. When both objects are shots,
    /// only the first one's Hit runs.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), "PrepareCollisionCallBacks")]
    internal static class ExpansionContacts
    {
        static bool Prefix(PhysicsParent p1, PhysicsParent p2)
        {
            if (p1.fixTrans == null || p2.fixTrans == null) return true;
            GameObject a = p1.fixTrans.gameObject, b = p2.fixTrans.gameObject;
            if (a.GetComponent<PortalGate>() != null || b.GetComponent<PortalGate>() != null) return true;
            if (a.GetComponent<PlacedGadget>() != null || b.GetComponent<PlacedGadget>() != null) return false;
            LivingStatus sa = a.GetComponent<LivingStatus>();
            LivingStatus sb = b.GetComponent<LivingStatus>();
            if (sa != null && sa.FrozenProjectile || sb != null && sb.FrozenProjectile) return false;
            foreach (ExpansionAbility ability in ExpansionAbility.Active)
            {
                if (ability == null || !ability.Parrying) continue;
                BoplBody projectile = ability.gameObject == a ? b.GetComponent<BoplBody>()
                    : ability.gameObject == b ? a.GetComponent<BoplBody>() : null;
                if (projectile != null && ability.TryParry(projectile)) return false;
            }
            ExpansionShot first = a.GetComponent<ExpansionShot>(), second = b.GetComponent<ExpansionShot>();
            if (first != null) { first.Hit(b); return false; }
            if (second != null) { second.Hit(a); return false; }
            return true;
        }
    }

    /// <summary>One transient visual transform pool.</summary>
    internal sealed class ExpansionVfx : MonoUpdatable
    {
        /// <summary>
        /// Host created lazily by Emit and torn down by ResetForLevel; every mote is its child.
        /// </summary>
        static ExpansionVfx current;
        /// <summary>
        /// Live motes, capped at 192 by Emit.
        /// </summary>
        readonly List<Mote> motes = new List<Mote>();

        void Awake()
        {
            HierarchyNumber = 700000000 + Updater.AddedUpdatables;
            Updater.RegisterUpdatable(this);
        }

        public override void Init() { }
        public override void UpdateSim(Fix delta) { }

        /// <summary>
        /// Creates the host when needed, then one renderer per mote positioned in Unity space. The
        /// sprite comes from an explicit element first, then Molotov, Fan, Ice or Roulette, then
        /// frame 4 of the art for Cake and frame 5 otherwise. Elements 1 and 2 mark flames and
        /// element 4 marks smoke, which only changes animation and fade.
        /// </summary>
        internal static void Emit(ExpansionKind kind, Vec2 position, float scale, Fix life,
            Vec2 velocity, float spin, int element = -1, PlacedGadget source = null)
        {
            if (current == null)
            {
                GameObject root = new GameObject("Bopl Shift transient VFX");
                current = root.AddComponent<ExpansionVfx>();
            }
            // At the cap a new emission is dropped rather than recycling an old mote.
            if (current.motes.Count >= 192) return;
            GameObject go = new GameObject("Shift " + kind + " effect");
            // No Fix position component: the pool is pure presentation and
            // advances only from deterministic Fix simulation time.
            go.transform.SetParent(current.transform, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            sr.sprite = element >= 0 ? ExpansionCatalog.Elements[element]
                : kind == ExpansionKind.Molotov ? ExpansionCatalog.Elements[3]
                : kind == ExpansionKind.Fan ? ExpansionCatalog.Wind
                : kind == ExpansionKind.Ice || kind == ExpansionKind.Roulette ? ExpansionCatalog.Spark
                : ExpansionCatalog.Art(kind).Frames[kind == ExpansionKind.Cake ? 4 : 5];
            sr.sortingLayerID = ExpansionCatalog.SortingLayer;
            sr.sortingOrder = ExpansionCatalog.SortingOrder + 3;
            go.transform.position = position;
            go.transform.localScale = Vector3.one * scale;
            // Fan motes point along their velocity, in degrees; all others start unrotated.
            float heading = kind == ExpansionKind.Fan && velocity != Vec2.zero
                ? Mathf.Atan2((float)velocity.y, (float)velocity.x) * Mathf.Rad2Deg : 0f;
            Color color = kind == ExpansionKind.Ice ? new Color(0.6f, 0.95f, 1f, 0.75f)
                : element == 4 ? new Color(1f, 1f, 1f, 0.28f) : kind == ExpansionKind.Fan ? new Color(1f, 1f, 1f, 0.65f)
                : Color.white;
            current.motes.Add(new Mote { Renderer = sr, Position = position, Velocity = velocity, Life = life,
                Scale = scale, Spin = spin, Heading = heading, Color = color, Flame = element == 1 || element == 2,
                Smoke = element == 4, Source = source });
        }

        /// <summary>
        /// Molotov emits element 5 at 0.8 size, Ice emits no central mote, and other kinds emit one
        /// mote with life 0.35 spinning at 60. Every kind then adds five small motes whose
        /// velocities come from the angles 2πi/5 for i from 0 to 4, scaled by 5.
        /// </summary>
        internal static void Burst(ExpansionKind kind, Vec2 at, float size)
        {
            if (kind == ExpansionKind.Molotov) Emit(kind, at, size * .8f, (Fix)0.3m, Vec2.zero, 0, 5);
            else if (kind != ExpansionKind.Ice)
                Emit(kind, at, size, (Fix)0.35m, Vec2.zero, 60);
            for (int i = 0; i < 5; i++) Emit(kind, at, size * .2f, (Fix)0.5m,
                new Vec2(Fix.PiTimes2 * (Fix)i / (Fix)5) * (Fix)5L, 200);
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip the next mote. ReferenceEquals separates motes
        /// that never had a source from ones whose Unity source was destroyed, since == treats
        /// destroyed objects as null. A mote ends when its renderer is gone, its life is spent or
        /// its source is gone or hidden.
        /// </summary>
        public override void LateUpdateSim(Fix delta)
        {
            delta *= GameTime.PlayerTimeScale;
            for (int index = motes.Count - 1; index >= 0; index--)
            {
                Mote mote = motes[index];
                mote.Age += delta;
                bool detached = !ReferenceEquals(mote.Source, null) &&
                    (mote.Source == null || mote.Source.IsDestroyed || !mote.Source.SurfaceVisible);
                if (mote.Renderer == null || mote.Age >= mote.Life || detached)
                {
                    if (mote.Renderer != null) Destroy(mote.Renderer.gameObject);
                    motes.RemoveAt(index);
                    continue;
                }
                mote.Position += mote.Velocity * delta;
                float progress = (float)(mote.Age / mote.Life);
                if (mote.Flame)
                {
                    // Flames alternate elements 1 and 2 at 14 per second; at age 0.1, 1.4
                    // truncates to 1, which gives Elements[2].
                    mote.Renderer.sprite = ExpansionCatalog.Elements[1 + ((int)((float)mote.Age * 14f) % 2)];
                }
                mote.Renderer.transform.position = mote.Position;
                // Flames pulse from 0.8 up to 1.05 at mid-life and narrow in height toward the
                // end. Smoke grows to 2.5 times its size and other motes to 1.3 times by the end
                // of life.
                float grow = mote.Flame ? .8f + Mathf.Sin(progress * Mathf.PI) * .25f
                    : 1f + progress * (mote.Smoke ? 1.5f : .3f);
                mote.Renderer.transform.localScale = new Vector3(mote.Scale * grow,
                    mote.Scale * grow * (mote.Flame ? 1.1f - progress * .25f : 1f), 1f);
                mote.Renderer.transform.localRotation =
                    Quaternion.Euler(0f, 0f, mote.Heading + (float)mote.Age * mote.Spin);
                Color color = mote.Color;
                // Flame alpha stays full until two thirds of life, then falls linearly: progress
                // 0.8 gives 0.6. Other motes fade linearly from the start.
                color.a *= mote.Flame ? Mathf.Min(1f, (1f - progress) * 3f) : 1f - progress;
                mote.Renderer.color = color;
            }
        }

        /// <summary>
        /// Destroying the host also removes every mote object under it; clearing current makes the
        /// next Emit build a new host.
        /// </summary>
        internal static void ResetForLevel()
        {
            if (current != null)
            {
                current.gameObject.SetActive(false);
                Object.Destroy(current.gameObject);
            }
            current = null;
        }

        sealed class Mote
        {
            public SpriteRenderer Renderer;
            public Vec2 Position;
            public Vec2 Velocity;
            public Fix Age, Life;
            public float Scale, Spin, Heading;
            public Color Color;
            public bool Flame, Smoke;
            public PlacedGadget Source;
        }
    }

    /// <summary>Single owning child rendering Bopl assets as wind-vane body + selectable head.</summary>
    internal sealed class FanVisual : MonoBehaviour
    {
        SpriteRenderer pedestal, head;
        Sprite[] heads;
        /// <summary>
        /// Shared by every fan, so each blade color builds its texture and sprites only once.
        /// </summary>
        static readonly Dictionary<Color32, Sprite[]> coloredHeads = new Dictionary<Color32, Sprite[]>();
        internal int Facing { get; private set; }
        internal Color32 BladeColor { get; private set; }

        /// <summary>
        /// The base is trimmed to its opaque pixels, pivoted at bottom centre and sized so its
        /// trimmed height is 1.75 units. The head sheet is a 4 by 2 grid; index i uses column i%4
        /// and row (1 - i/4), because texture y grows upward, so heads 0 to 3 come from the top
        /// row. Each trimmed head uses width/4.5 pixels per unit, so a full cell spans 4.5 units.
        /// </summary>
        internal static void LoadArt()
        {
            Texture2D baseSheet = Plugin.LoadTexture("fan-base.png");
            Rect baseBounds = OpaqueBounds(baseSheet.GetPixels32(), baseSheet.width,
                new Rect(0, 0, baseSheet.width, baseSheet.height));
            ExpansionCatalog.FanBase = Sprite.Create(baseSheet, baseBounds, new Vector2(.5f, 1f), baseBounds.height / 1.75f,
                0, SpriteMeshType.FullRect);
            Texture2D headSheet = Plugin.LoadTexture("fan-heads.png");
            ExpansionCatalog.FanHeads = new Sprite[8];
            int width = headSheet.width / 4, height = headSheet.height / 2;
            Color32[] headPixels = headSheet.GetPixels32();
            for (int i = 0; i < 8; i++) ExpansionCatalog.FanHeads[i] = Sprite.Create(headSheet,
                OpaqueBounds(headPixels, headSheet.width, new Rect(i % 4 * width, (1 - i / 4) * height, width, height)),
                new Vector2(.5f, .5f), width / 4.5f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Finds the inclusive extent of pixels with alpha above 64 inside the cell, hence the +1;
        /// opaque columns 3 to 10 give a width of 8. Pixels are indexed row by row with the sheet's
        /// full width.
        /// </summary>
        internal static Rect OpaqueBounds(Color32[] pixels, int width, Rect cell)
        {
            int left = (int)cell.xMax, right = (int)cell.x, bottom = (int)cell.yMax, top = (int)cell.y;
            for (int y = (int)cell.y; y < cell.yMax; y++)
                for (int x = (int)cell.x; x < cell.xMax; x++) if (pixels[y * width + x].a > 64)
                    { left = Mathf.Min(left, x); right = Mathf.Max(right, x); bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y); }
            return new Rect(left, bottom, right - left + 1, top - bottom + 1);
        }

        internal void SetColor(Color32 color)
        {
            BladeColor = color;
            // Reuse immutable per-color atlas clones.
            if (coloredHeads.TryGetValue(color, out heads)) return;
            Texture2D source = ExpansionCatalog.FanHeads[0].texture;
            Color32[] pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Only bright warm pixels are replaced: red above 150, green above 100, and red
                // and green well above blue. The new color is scaled by the pixel's red as
                // brightness and keeps its alpha, so red 255 gives the exact color and red 200
                // about 78% of it.
                if (p.r > 150 && p.g > 100 && p.r - p.b > 100 && p.g - p.b > 75)
                    pixels[i] = new Color32((byte)(color.r * p.r / 255), (byte)(color.g * p.r / 255), (byte)(color.b * p.r / 255), p.a);
            }
            Texture2D recolored = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            recolored.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy; the pixels are never read again
            // because the cache reuses the sprites.
            recolored.Apply(false, true);
            recolored.filterMode = source.filterMode;
            heads = new Sprite[8];
            for (int i = 0; i < heads.Length; i++)
            {
                Sprite original = ExpansionCatalog.FanHeads[i];
                // The recolored texture copies the single head sheet's layout, so each original
                // rect and pixel density map onto it unchanged.
                heads[i] = Sprite.Create(recolored, original.rect, new Vector2(.5f, .5f), original.pixelsPerUnit,
                    0, SpriteMeshType.FullRect);
            }
            coloredHeads.Add(color, heads);
        }

        /// <summary>
        /// Must run after LoadArt. Recolors first so heads is set, puts the base sprite on the
        /// given renderer, and adds a child head renderer that shares its material and sorting
        /// layer and draws one step above.
        /// </summary>
        internal static FanVisual Attach(Transform root, SpriteRenderer body, Color32 color)
        {
            FanVisual visual = root.gameObject.AddComponent<FanVisual>();
            visual.pedestal = body;
            visual.SetColor(color);
            body.sprite = ExpansionCatalog.FanBase;
            GameObject headObject = new GameObject("Directional fan head");
            headObject.transform.SetParent(root, false);
            visual.head = headObject.AddComponent<SpriteRenderer>();
            visual.head.sharedMaterial = body.sharedMaterial;
            visual.head.sortingLayerID = body.sortingLayerID;
            visual.head.sortingOrder = body.sortingOrder + 1;
            return visual;
        }

        /// <summary>
        /// across is the 2D cross product of direction and normal and along is their dot, so aiming
        /// along the normal gives 90 degrees. The angle snaps to the nearest 45 and wraps into 0 to
        /// 7; -90 gives octant -2 and Facing 6, and both ±180 give 4. The head bobs slightly above
        /// 0.65, and its rotation keeps the leftover within ±22.5 degrees plus a small wobble, so
        /// the aim stays continuous between frames.
        /// </summary>
        internal void Render(Vec2 direction, Vec2 normal, float age, bool visible)
        {
            pedestal.enabled = head.enabled = visible;
            if (!visible) return;
            float across = (float)(direction.x * normal.y - direction.y * normal.x);
            float along = (float)Vec2.Dot(direction, normal);
            float degrees = Mathf.Atan2(along, across) * Mathf.Rad2Deg;
            int octant = Mathf.RoundToInt(degrees / 45f);
            Facing = ((octant % 8) + 8) % 8;
            head.sprite = heads[Facing];
            head.transform.localPosition = new Vector3(0f, .65f + Mathf.Sin(age * 42f) * .012f, 0f);
            head.transform.localRotation = Quaternion.Euler(0f, 0f, degrees - octant * 45f + Mathf.Sin(age * 31f) * .5f);
        }
    }
}
