/*
 * Fires ability projectiles and resolves what they hit. The first shot builds a hidden template
 * once, and Fire clones it and sets layer, velocity, gravity and sprite by kind. Each time-scaled
 * simulation step checks the live shot in order: water contact, lifetime and scene bounds, molotov
 * smoke ignition, then a swept search for projectiles it would meet; after that it turns and
 * animates the sprite and leaves a trail. Hits come from that search, from OnCollide and from the
 * Harmony prefix on DetPhysics, which also drops contacts with placed gadgets, frozen projectiles
 * and parrying abilities. The spent flag makes the end of a shot happen once, and the static shot
 * list and effect holder are cleared by ResetForLevel between levels.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal
{
    // A projectile with behaviour. Molotovs set fire where they land or meet smoke, ice
    // freezes a hit or forms a platform on water, swap skills exchange bodies, and life
    // skills wake inanimate objects.
    public sealed class ExpansionShot : MonoUpdatable, ICollisionCallback
    {
        /// <summary>
        /// Every live shot: Awake adds it, either destroy hook removes it, and ResetForLevel
        /// destroys and empties the whole list.
        /// </summary>
        private static readonly List<ExpansionShot> shots = new List<ExpansionShot>();

        /// <summary>
        /// Built lazily and shared by all shots. Because the template is inactive when its
        /// components are added, Unity runs no Awake on it, so it is never registered with Updater
        /// or put in the shot list.
        /// </summary>
        private static GameObject prefab;

        public ExpansionKind Kind;
        public int Owner;
        public SlimeController Firer;

        private BoplBody body;
        private DPhysicsCircle collider;
        private SpriteRenderer image;
        /// <summary>
        /// Time-scaled seconds since firing; past 6 the shot ends.
        /// </summary>
        private Fix age;
        /// <summary>
        /// Set only by DestroyShot. It stops later updates, hits and repeated destruction in the
        /// same step.
        /// </summary>
        private bool spent;

        public override void Init() { }

        // The prefab stays inactive until Fire configures its clone.
        private static void EnsurePrefab()
        {
            if (prefab != null) return;
            prefab = new GameObject("Bopl Shift ability projectile");
            prefab.SetActive(false);
            prefab.layer = LayerMask.NameToLayer("Projectile");
            prefab.AddComponent<FixTransform>();
            DPhysicsCircle circle = prefab.AddComponent<DPhysicsCircle>();
            circle.HierarchyNumber = 1;
            circle.radius = (Fix)0.28m;
            BoplBody shotBody = prefab.AddComponent<BoplBody>();
            shotBody.HierarchyNumber = 2;
            // Shots fly straight by default; Fire turns gravity on for molotovs only.
            shotBody.gravityScale = Fix.Zero;
            // Mass is written through Harmony reflection. If the field name does not match,
            // AccessTools.Field returns null and SetValue throws.
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(shotBody, Fix.One);
            shotBody.airFriction01 = Fix.One;
            Projectile projectile = prefab.AddComponent<Projectile>();
            projectile.HierarchyNumber = 3;
            projectile.IgnitesExplosives = false;
            Item item = prefab.AddComponent<Item>();
            item.nrOfClonesWhenDuplicated = 3;
            item.duplicate_spacing = (Fix)2;
            item.duplicatePattern = DuplicatePattern.Star;
            prefab.AddComponent<SpriteRenderer>();
            ExpansionShot shot = prefab.AddComponent<ExpansionShot>();
            shot.HierarchyNumber = 4;
            // DontDestroyOnLoad keeps the template across scene loads; Fire clears the hide flags
            // on each clone and moves it to the active scene, so the template persists while the
            // shots belong to the level.
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            prefab.hideFlags = HideFlags.DontSave;
        }

        /// <summary>
        /// Clones the template at the start point, stamps the firer's player number on the Item and
        /// Projectile, and launches it. With a unit direction (1,0), a molotov leaves at
        /// (28,0)+(0,7) = (28,7) with gravity 1 and spin 4, while every other kind leaves at (38,0)
        /// with no gravity.
        /// </summary>
        internal static ExpansionShot Fire(ExpansionKind kind, SlimeController firer,
            Vec2 at, Vec2 direction, Fix scale)
        {
            EnsurePrefab();
            ExpansionShot shot = FixTransform.InstantiateFixed(prefab, at).GetComponent<ExpansionShot>();
            shot.gameObject.hideFlags = HideFlags.None;
            SceneManager.MoveGameObjectToScene(shot.gameObject, SceneManager.GetActiveScene());
            shot.Kind = kind;
            shot.Firer = firer;
            shot.Owner = firer.playerNumber;
            // Molotovs go on the "item" layer and every other kind on "Projectile"; the name
            // lookup runs once per shot.
            shot.gameObject.layer = LayerMask.NameToLayer(kind == ExpansionKind.Molotov
                ? "item" : "Projectile");
            shot.GetComponent<Item>().OwnerId = shot.Owner;
            shot.collider.Scale = scale;
            shot.GetComponent<Projectile>().PlayerOwnerId = shot.Owner;
            Vec2 velocity = direction * (kind == ExpansionKind.Molotov ? (Fix)28 : (Fix)38);
            if (kind == ExpansionKind.Molotov) {
                velocity += Vec2.up * (Fix)7;
                shot.body.gravityScale = Fix.One;
                shot.body.StartAngularVelocity = (Fix)4;
            }
            // StartVelocity covers a body that has not been initialised yet. When it already has
            // been, the current velocity is set as well, so the launch applies either way.
            shot.body.StartVelocity = velocity;
            if (shot.body.HasBeenInitialized) shot.body.velocity = velocity;
            shot.GetComponent<FixTransform>().right = direction;
            // Molotovs start on animation frame 0, which UpdateSim then cycles; ice uses element
            // sprite 0 and the other kinds use frame 5 of their art.
            shot.image.sprite = kind == ExpansionKind.Molotov ? ExpansionCatalog.Art(kind).Frames[0]
                : kind == ExpansionKind.Ice ? ExpansionCatalog.Elements[0]
                : ExpansionCatalog.Art(kind).Frames[5];
            shot.image.color = Color.white;
            shot.gameObject.SetActive(true);
            return shot;
        }

        /// <summary>
        /// Caches the body, collider and renderer, draws one order above the catalog's sorting
        /// order, and registers for collision callbacks so OnCollide receives contacts.
        /// </summary>
        private void Awake()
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

        public override void UpdateSim(Fix delta)
        {
            // Game speed scales the step. A zero or negative step, as when time is stopped, does
            // nothing and does not age the shot.
            delta *= GameTime.PlayerTimeScale;
            if (delta <= Fix.Zero || spent) return;
            age += delta;
            // A shot that ends in water skips the rest of the step; kinds that pass through water
            // fall through to the checks below.
            if (TouchesWater(delta)) return;
            if (age > (Fix)6 || !SceneBounds.IsInSceneBounds(body.position)) {
                DestroyShot();
                return;
            }
            // A thrown molotov ignites the moment it touches smoke.
            if (Kind == ExpansionKind.Molotov &&
                ExpansionActors.IgniteSmoke(body.position, collider.radius * collider.Scale)) {
                PlacedGadget.FireArea(Owner, body.position, null, collider.Scale);
                DestroyShot();
                return;
            }
            // Interception can end the shot through Hit, so spent is checked again before the
            // visual steps.
            InterceptProjectile(delta);
            if (spent) return;
            // A molotov keeps its physical spin. Other kinds face their velocity, and a zero
            // velocity is skipped because it has no direction.
            if (Kind != ExpansionKind.Molotov && body.velocity != Vec2.zero) {
                GetComponent<FixTransform>().right = Vec2.NormalizedSafe(body.velocity);
            }
            if (Kind == ExpansionKind.Molotov) {
                // Twelve frames per second over frames 0 to 3: at age 0.5, 0.5 × 12 = 6 and 6 % 4
                // = 2.
                image.sprite = ExpansionCatalog.Art(Kind).Frames[
                    (int)((long)(age * (Fix)12) % 4)];
            }
            // A trail mote every 3 simulation ticks for ice and every 5 for the others. It lives
            // 0.2 s and drifts backwards at 3% of the shot's velocity.
            if (Updater.SimulationTicks % (Kind == ExpansionKind.Ice ? 3 : 5) == 0) {
                ExpansionVfx.Emit(Kind, body.position,
                    Kind == ExpansionKind.Ice ? 0.35f : Kind == ExpansionKind.Molotov ? 0.12f : 0.09f,
                    (Fix)0.2m, -body.velocity * (Fix)0.03m, 180f);
            }
        }

        // A falling shot that reaches the water surface along a clear path: ice leaves a
        // platform there, and both ice and molotov shots end.
        private bool TouchesWater(Fix delta)
        {
            // Space levels have no water, and rising or level shots cannot cross the surface from
            // above.
            if (Constants.isSpaceLevel || body.velocity.y >= Fix.Zero) return false;
            Fix surface = SceneBounds.WaterHeight;
            Vec2 end = body.position + body.velocity * delta;
            // Both the current and the predicted end positions are above the surface, so this step
            // does not reach the water.
            if (body.position.y > surface && end.y > surface) return false;
            // Getting here with the shot above the surface means end.y is at or below it, so the
            // divisor is positive. With y = 2, surface 0 and end y = −2, fraction = 2 / 4 = 0.5
            // and the contact is the midpoint; a shot already at or below the surface touches
            // where it is.
            Fix fraction = body.position.y <= surface ? Fix.Zero
                : (body.position.y - surface) / (body.position.y - end.y);
            Vec2 touch = body.position + (end - body.position) * fraction;
            // Something else lies first on the path, so the water is not reached this step and the
            // normal update continues.
            if (!ExpansionActors.ClearPath(body.position, touch, collider)) return false;
            if (Kind == ExpansionKind.Ice) WaterIcePlatform.Create(touch, collider.Scale, Owner);
            // Swap and life shots fly on over water.
            if (Kind == ExpansionKind.Ice || Kind == ExpansionKind.Molotov) {
                DestroyShot();
                return true;
            }
            return false;
        }

        private void LateUpdate()
        {
            // Guards against components that are missing or already destroyed.
            if (image == null || collider == null) return;
            // Visual scale is per kind times the collider scale: an ice shot at scale 2 draws at
            // (0.6, 0.36, 1).
            transform.localScale = (Kind == ExpansionKind.Ice
                ? new Vector3(0.3f, 0.18f, 1f)
                : Vector3.one * (Kind == ExpansionKind.Molotov ? 0.65f : 0.22f))
                * (float)collider.Scale;
        }

        // Finds the earliest projectile the shot would meet during this step along a path
        // free of walls and portals, moves the shot to that contact and hits it.
        private void InterceptProjectile(Fix delta)
        {
            BoplBody target = null;
            // One means a contact at the very end of this step. A candidate only replaces the
            // current target when it is earlier.
            Fix fraction = Fix.One;
            foreach (MonoUpdatable updatable in Updater.updatables) {
                BoplBody otherBody = updatable as BoplBody;
                if (otherBody == body || !ExpansionActors.IsProjectile(otherBody)) continue;
                if (otherBody.GetComponent<Boulder>() != null) continue;
                IPhysicsCollider c = otherBody.GetComponent<IPhysicsCollider>();
                if (c == null || !c.enabled || !c.initHasBeenCalled) continue;
                // Working in the shot's motion relative to the other body treats that body as
                // still. The sweep is a ray of length relative speed × delta against a circle of
                // both radii added.
                Vec2 relative = body.velocity - otherBody.velocity;
                Fix speed = Vec2.Magnitude(relative);
                Fix distance = speed * delta;
                if (!PortalMath.Hit(body.position,
                        speed > (Fix)0.001m ? relative / speed : Vec2.right, otherBody.position,
                        collider.radius + ExpansionActors.Radius(c), distance,
                        out Fix hitDistance)) {
                    continue;
                }
                // Share of the step at which contact happens: relative speed 40 over delta 0.02
                // gives distance 0.8, and a hit at 0.2 gives 0.25.
                Fix candidateFraction = distance > (Fix)0.00001m ? hitDistance / distance : Fix.Zero;
                if (target != null && candidateFraction >= fraction) continue;
                // The contact point uses the shot's own velocity, because it is the shot that will
                // be moved there.
                Vec2 crossingEnd = body.position + body.velocity * delta * candidateFraction;
                if (!ExpansionActors.ClearPath(body.position, crossingEnd, c)) continue;
                Vec2 portalDisplacement = crossingEnd - body.position;
                Fix portalDistance = Vec2.Magnitude(portalDisplacement);
                // A portal along the way to the contact rules out this candidate.
                if (portalDistance > Fix.Zero && PortalGate.Find(body.position, portalDisplacement /
                        portalDistance, portalDistance, collider.radius, null, out _, out _)) {
                    continue;
                }
                target = otherBody;
                fraction = candidateFraction;
            }
            if (target == null) return;
            // Moves the shot to the earliest contact and refreshes its collider positions before
            // resolving the hit there.
            body.position += body.velocity * delta * fraction;
            collider.UpdatePhysicsPositions();
            Hit(target.gameObject);
        }

        internal void Hit(GameObject target)
        {
            // The early returns skip DestroyShot, so an ignored target leaves the shot flying.
            // Portal gates and the firer's own slime are ignored in the same way.
            if (spent || IsDestroyed || target == null || target == gameObject ||
                !target.activeInHierarchy) return;
            if (target.GetComponent<PortalGate>() != null) return;
            SlimeController hitSlime = ExpansionActors.Slime(target);
            if (hitSlime != null && hitSlime.playerNumber == Owner) return;
            BoplBody dynamicBody = target.GetComponent<BoplBody>();
            // A swap shot ends even when the target is neither a slime nor a body, but then
            // nothing is exchanged.
            if (Kind == ExpansionKind.Swap) {
                if (hitSlime != null || dynamicBody != null) ExpansionActors.Swap(Firer, target);
            } else if (Kind == ExpansionKind.Ice) {
                if (hitSlime != null) {
                    // The freeze of 1.5 lands on whatever controller ReturnToBody gives back; a
                    // null result freezes nothing.
                    SlimeController restored = ExpansionActors.ReturnToBody(target);
                    if (restored != null) LivingStatus.ApplyIce(restored.gameObject, (Fix)1.5m);
                } else if (dynamicBody != null) {
                    // Bodies are frozen for 3 unless they carry a StickyRoundedRectangle, though
                    // boulders are frozen either way.
                    if (target.GetComponent<StickyRoundedRectangle>() == null ||
                        target.GetComponent<Boulder>() != null) LivingStatus.ApplyIce(target, (Fix)3);
                }
                ExpansionVfx.Burst(Kind, body.position, 0.6f);
                AbilityAudio.Play("ice-freeze", 0.5f, 1f);
            } else if (Kind == ExpansionKind.Molotov) {
                // Impact lights whatever smoke the blast is set against.
                ExpansionActors.IgniteSmoke(body.position, collider.radius * collider.Scale);
                // The sticky surface of the target, if any, is passed to FireArea along with the
                // impact point.
                PlacedGadget.FireArea(Owner, body.position, target.GetComponent<StickyRoundedRectangle>(),
                    collider.Scale);
            } else if (Kind == ExpansionKind.Life) {
                if (dynamicBody != null && target.GetComponent<PortalGate>() == null)
                    LivingStatus.Awaken(target, (Fix)8, Owner);
                ExpansionVfx.Burst(Kind, body.position, 0.6f);
                AbilityAudio.Play("life-awaken", 0.4f, 1.3f);
            }
            DestroyShot();
        }
        private void DestroyShot()
        {
            // Repeated calls do nothing, so the several paths that end a shot can overlap in the
            // same step.
            if (spent) return;
            spent = true;
            Updater.DestroyFix(gameObject);
        }

        public void OnCollide(CollisionInformation collision)
        {
            // Contacts without a FixTransform are ignored.
            if (collision.colliderPP.fixTrans != null) Hit(collision.colliderPP.fixTrans.gameObject);
        }

        /// <summary>
        /// Both hooks remove the shot; removing an entry that is already gone only returns false.
        /// </summary>
        public override void OnDestroyUpdatable() => shots.Remove(this);
        private void OnDestroy() => shots.Remove(this);

        internal static void ResetForLevel()
        {
            // A copy is iterated so the list is not changed under the loop. Entries already
            // destroyed compare equal to null and are skipped.
            ExpansionShot[] snapshot = shots.ToArray();
            foreach (ExpansionShot shot in snapshot) {
                if (shot == null) continue;
                // Object.Destroy is deferred, so deactivating first hides the shot and stops it
                // taking part right away.
                shot.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(shot.gameObject);
            }
            shots.Clear();
        }
    }

    // A parrying ability cancels the body it meets, and ability shots resolve their own hits.
    [HarmonyPatch(typeof(DetPhysics), "PrepareCollisionCallBacks")]
    static class ExpansionContacts
    {
        // Contacts with placed gadgets or frozen projectiles are ignored; portal gates keep
        // the normal contact rules.
        static bool Prefix(PhysicsParent p1, PhysicsParent p2)
        {
            // A false return makes Harmony skip the original method for this pair; true keeps
            // normal handling. A pair without two FixTransforms is left alone.
            if (p1.fixTrans == null || p2.fixTrans == null) return true;
            GameObject first = p1.fixTrans.gameObject;
            GameObject second = p2.fixTrans.gameObject;
            // This check comes before the gadget check, so a gate touching a gadget still gets
            // normal handling.
            if (first.GetComponent<PortalGate>() != null || second.GetComponent<PortalGate>() != null)
                return true;
            if (first.GetComponent<PlacedGadget>() != null ||
                second.GetComponent<PlacedGadget>() != null) {
                return false;
            }
            LivingStatus firstStatus = first.GetComponent<LivingStatus>();
            LivingStatus secondStatus = second.GetComponent<LivingStatus>();
            if ((firstStatus != null && firstStatus.FrozenProjectile) ||
                (secondStatus != null && secondStatus.FrozenProjectile)) {
                return false;
            }
            foreach (ExpansionAbility ability in ExpansionAbility.Active) {
                if (ability == null || !ability.Parrying) continue;
                BoplBody other = ability.gameObject == first ? second.GetComponent<BoplBody>()
                    : ability.gameObject == second ? first.GetComponent<BoplBody>() : null;
                // The contact is consumed only when the parry succeeds; otherwise later abilities
                // and the shot checks still run.
                if (other != null && ability.TryParry(other)) return false;
            }
            ExpansionShot shotA = first.GetComponent<ExpansionShot>();
            ExpansionShot shotB = second.GetComponent<ExpansionShot>();
            // When both bodies are shots, only the first resolves, by hitting the second.
            if (shotA != null) {
                shotA.Hit(second);
                return false;
            }
            if (shotB != null) {
                shotB.Hit(first);
                return false;
            }
            return true;
        }
    }

    // Short-lived sprite effects, advanced in game-speed aware simulation time.
    internal sealed class ExpansionVfx : MonoUpdatable
    {
        /// <summary>
        /// State of one effect sprite, advanced by LateUpdateSim. Flame motes cycle two sprites,
        /// smoke motes grow more, and a mote with a source dies with that gadget.
        /// </summary>
        private sealed class Mote
        {
            internal SpriteRenderer Renderer;
            internal Vec2 Position, Velocity;
            internal Fix Age, Life;
            internal float Scale, Spin, Heading;
            internal Color Color;
            internal bool Flame, Smoke;
            internal PlacedGadget Source;
        }

        private readonly List<Mote> motes = new List<Mote>();
        /// <summary>
        /// Shared holder created by the first Emit. Every mote is its child, so destroying it
        /// clears all effects.
        /// </summary>
        private static ExpansionVfx current;

        private void Awake()
        {
            HierarchyNumber = 700000000 + Updater.AddedUpdatables;
            Updater.RegisterUpdatable(this);
        }

        public override void Init() { }
        /// <summary>
        /// Motes advance in LateUpdateSim instead.
        /// </summary>
        public override void UpdateSim(Fix delta) { }

        internal static void Emit(ExpansionKind kind, Vec2 position, float scale, Fix life,
            Vec2 velocity, float spin, int element = -1, PlacedGadget source = null)
        {
            if (current == null) {
                GameObject holder = new GameObject("Bopl Shift transient VFX");
                current = holder.AddComponent<ExpansionVfx>();
            }
            // At 192 live motes new requests are dropped and not queued.
            if (current.motes.Count >= 192) return;
            GameObject go = new GameObject("Shift " + kind + " effect");
            go.transform.SetParent(current.transform, false);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            // An explicit element index takes precedence over the per-kind default sprite.
            r.sprite = element >= 0 ? ExpansionCatalog.Elements[element]
                : kind == ExpansionKind.Molotov ? ExpansionCatalog.Elements[3]
                : kind == ExpansionKind.Fan ? ExpansionCatalog.Wind
                : kind == ExpansionKind.Ice ? ExpansionCatalog.Spark
                : ExpansionCatalog.Art(kind).Frames[5];
            r.sortingLayerID = ExpansionCatalog.SortingLayer;
            r.sortingOrder = ExpansionCatalog.SortingOrder + 3;
            go.transform.position = position;
            go.transform.localScale = Vector3.one * scale;
            // A directional gust effect inherits the fan's motion direction.
            float travel = kind == ExpansionKind.Fan && velocity != Vec2.zero
                ? Mathf.Atan2((float)velocity.y, (float)velocity.x) * 57.29578f : 0f;
            // Ice is tinted cyan, element 4 smoke is nearly transparent, and fan gusts are partly
            // transparent.
            Color color = kind == ExpansionKind.Ice ? new Color(0.6f, 0.95f, 1f, 0.75f)
                : element == 4 ? new Color(1f, 1f, 1f, 0.28f)
                : kind == ExpansionKind.Fan ? new Color(1f, 1f, 1f, 0.65f) : Color.white;
            current.motes.Add(new Mote {
                Renderer = r, Position = position, Velocity = velocity, Life = life,
                Scale = scale, Spin = spin,
                Heading = travel, Color = color,
                Flame = element == 1 || element == 2,
                Smoke = element == 4, Source = source
            });
        }

        /// <summary>
        /// Ice gets only the ring of five small motes. Molotov adds an element 5 flash at 0.8 size,
        /// and the other kinds add a core spinning 60 degrees per second. The ring velocities are
        /// built from i·2π/5 for i = 0..4 and scaled by 5.
        /// </summary>
        internal static void Burst(ExpansionKind kind, Vec2 at, float size)
        {
            if (kind == ExpansionKind.Molotov) {
                Emit(kind, at, size * 0.8f, (Fix)0.3m, Vec2.zero, 0, 5);
            } else if (kind != ExpansionKind.Ice) {
                Emit(kind, at, size, (Fix)0.35m, Vec2.zero, 60);
            }
            for (int i = 0; i < 5; i++) {
                Emit(kind, at, size * 0.2f, (Fix)0.5m,
                    new Vec2(Fix.PiTimes2 * (Fix)i / (Fix)5) * (Fix)5, 200);
            }
        }

        public override void LateUpdateSim(Fix delta)
        {
            delta *= GameTime.PlayerTimeScale;
            // Iterating backwards lets RemoveAt drop a mote without skipping the next one.
            for (int i = motes.Count - 1; i >= 0; i--) {
                Mote mote = motes[i];
                mote.Age += delta;
                // A mote tied to a placed gadget disappears with it.
                bool sourceGone = !ReferenceEquals(mote.Source, null) &&
                    (mote.Source == null || mote.Source.IsDestroyed || !mote.Source.SurfaceVisible);
                if (mote.Renderer == null || mote.Age >= mote.Life || sourceGone) {
                    if (mote.Renderer != null) UnityEngine.Object.Destroy(mote.Renderer.gameObject);
                    motes.RemoveAt(i);
                    continue;
                }
                mote.Position += mote.Velocity * delta;
                // Life progress from 0 to 1, which drives growth and fading.
                float t = (float)(mote.Age / mote.Life);
                if (mote.Flame)
                    mote.Renderer.sprite = ExpansionCatalog.Elements[1 + (int)((float)mote.Age * 14) % 2];
                mote.Renderer.transform.position = mote.Position;
                float flicker = mote.Flame
                    ? 0.8f + Mathf.Sin(t * Mathf.PI) * 0.25f : 1f + t * (mote.Smoke ? 1.5f : 0.3f);
                mote.Renderer.transform.localScale = new Vector3(
                    mote.Scale * flicker, mote.Scale * flicker * (mote.Flame ? 1.1f - t * 0.25f : 1), 1);
                mote.Renderer.transform.localRotation = Quaternion.Euler(0f, 0f,
                    mote.Heading + (float)mote.Age * mote.Spin);
                mote.Renderer.color = new Color(mote.Color.r, mote.Color.g, mote.Color.b,
                    mote.Color.a * (mote.Flame ? Mathf.Min(1f, (1f - t) * 3f) : 1f - t));
            }
        }

        internal static void ResetForLevel()
        {
            if (current != null) {
                current.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(current.gameObject);
            }
            // The next Emit builds a fresh holder.
            current = null;
        }
    }
}
