/*
 * Attaches mines, fans and fire puddles to terrain surfaces and simulates them each tick. Place
 * builds an instance from a lazily created template and stores where it sits as a fraction around
 * a stone's perimeter. It also stores its facing in the stone's own frame. UpdateSim and
 * LateUpdateSim turn those stored values back into a world position every tick, advance the
 * gadget's age and run the behaviour for its kind. Mines arm, warn and explode; fans blow smoke,
 * stones, projectiles and players and turn when stomped; fire kills players and sets off grenades
 * for four seconds. A static registry is shared by placement limits, pickup for throwing, the
 * duplication cap and level reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

using Fix = BoplFixedMath.Fix;

namespace BoplArsenal
{
    /// <summary>
    /// A mine, fan or fire puddle fixed to a terrain surface.
    /// </summary>
    public sealed class PlacedGadget : MonoUpdatable
    {
        /// <summary>
        /// Inactive template built once by EnsurePrefab; every gadget is a clone of it.
        /// </summary>
        static GameObject prefab;
        /// <summary>
        /// Registry of live gadgets. Awake adds to it, both destroy callbacks remove from it, and
        /// ResetForLevel empties it. Loops still skip null or destroyed entries.
        /// </summary>
        static readonly List<PlacedGadget> gadgets = new List<PlacedGadget>();
        /// <summary>
        /// Scaled seconds of age before a mine can trigger. The same value picks the arming sprite
        /// and the moment of the armed sound.
        /// </summary>
        static readonly Fix MineArmDelay = (Fix)1.5m;

        public ExpansionKind Kind;
        public int Owner;
        public int Turns { get; private set; }
        StickyRoundedRectangle ground;
        /// <summary>
        /// Position as a fraction around the ground stone's perimeter. FireSurface wraps it into
        /// [0, 1), and PickUpForThrow multiplies it by the circumference to get a distance.
        /// </summary>
        Fix localPosition;
        /// <summary>
        /// scale mirrors shape.Scale; offset is how far the centre sits above the surface, and it
        /// grows with scale.
        /// </summary>
        Fix scale, offset;
        /// <summary>
        /// Facing in the stone's rotating frame, or in world space when there is no stone.
        /// Direction rotates it into the world.
        /// </summary>
        Vec2 localDirection;
        /// <summary>
        /// age is scaled time since placement, warning is the mine's time since it began
        /// detonating, and lastTurn is the age at the fan's last stomp turn.
        /// </summary>
        Fix age, warning, lastTurn;
        bool detonating, fanDuplicated;
        FixTransform position;
        SpriteRenderer image;
        Sprite[] frames;
        BoplBody body;
        DPhysicsCircle shape;
        bool surfaceHidden;
        MolotovFireVisual fireVisual;
        FanVisual fanVisual;
        AbilityAudio.Voice ambientSound;

        /// <summary>True when it is both enabled and mounted on an enabled stone.</summary>
        internal bool SurfaceVisible
        {
            get
            {
                // A gadget without a stone counts as visible whenever it is active itself.
                return !surfaceHidden && gameObject.activeInHierarchy &&
                    (ground == null || ground.gameObject.activeInHierarchy);
            }
        }
        public Vec2 Center { get { return position.position; } }
        /// <summary>
        /// ComplexMul rotates the stored facing by the stone's current rotation, so a fan turns
        /// with a spinning stone. For example, right = (0,1) and localDirection = (1,0) give (0,1).
        /// </summary>
        public Vec2 Direction { get { return ground == null ? localDirection : Vec2.ComplexMul(ground.GetGroundBody().right, localDirection); } }
        public Vec2 Normal { get { return ground == null ? Vec2.up : ground.currentNormal(Center); } }
        public bool Detonating { get { return detonating; } }
        internal Fix EffectScale { get { return scale; } }
        internal Fix FireWidth
        {
            get
            {
                // The puddle is capped at 80% of the perimeter so it cannot wrap around onto
                // itself. At scale 1 on a stone with circumference 5, the width is min(4.8, 4.0) =
                // 4.0.
                return ground == null ? (Fix)4.8m * scale :
                    Fix.Min((Fix)4.8m * scale, ground.Circumference() * (Fix)0.8m);
            }
        }

        /// <summary>
        /// Indices 0 to 4 become fractions 0.1, 0.3, 0.5, 0.7 and 0.9, the midpoints of five equal
        /// slices of the puddle.
        /// </summary>
        internal void FirePoint(int index, out Vec2 surface, out Vec2 normal)
        { FireSurface((Fix)(long)(index * 2 + 1) / (Fix)10L, out surface, out normal); }

        internal void FireSurface(Fix fraction, out Vec2 surface, out Vec2 normal)
        {
            // Signed offset from the puddle's middle, ranging from -width/2 to +width/2. Fraction
            // 0.1 with width 4.8 gives -1.92.
            Fix sideways = FireWidth * (fraction - (Fix)0.5m);
            if (ground != null && !ground.IsDestroyed)
            {
                // Converts arc length into a perimeter fraction and wraps it. Max keeps a zero
                // circumference from dividing by zero.
                Fix offset = (localPosition + sideways / Fix.Max((Fix)0.001m, ground.Circumference())) % Fix.One;
                // A sum below zero stays negative after %, so it is lifted back into range. For
                // example, 0.02 - 0.05 = -0.03 becomes 0.97.
                if (offset < Fix.Zero) offset += Fix.One;
                surface = ground.PositionFromLocalPlayerPos(offset, Fix.Zero);
                normal = ground.currentNormal(surface);
                return;
            }
            // Without a usable stone, the points lie on a straight tangent through the surface
            // point 0.35*scale below Center.
            normal = Normal;
            surface = Center - normal * (Fix)0.35m * scale + new Vec2(normal.y, -normal.x) * sideways;
        }

        /// <summary>Whether a source reaches a fire node through unobstructed space.</summary>
        bool TouchesFire(Vec2 at, Fix radius)
        {
            // Each flame node sits 0.6*scale above one of the five fire points. A source touches
            // it when it is within 0.75*scale plus its own radius and the line between them is
            // clear.
            for (int i = 0; i < 5; i++)
            {
                Vec2 surface, normal; FirePoint(i, out surface, out normal);
                Vec2 flame = surface + normal * (Fix)0.6m * scale;
                if (Vec2.Distance(at, flame) <= (Fix)0.75m * scale + radius &&
                    ExpansionActors.ClearPath(flame, at, null))
                    return true;
            }
            return false;
        }

        public override void Init() { }

        /// <summary>
        /// Unity prefabs can be instantiated while a static constructor is
        /// still running.  Defer prefab construction until the first real
        /// expansion object is used.
        /// </summary>
        static void EnsurePrefab()
        {
            // Building the template is deferred to first use; later calls return at once.
            if (prefab != null) return;
            prefab = new GameObject("Bopl Shift placed gadget");
            // The template stays inactive so it takes no part in the game itself.
            prefab.SetActive(false);
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<FixTransform>();
            DPhysicsCircle physicsShape = prefab.AddComponent<DPhysicsCircle>();
            physicsShape.HierarchyNumber = 1;
            physicsShape.radius = (Fix)0.9m;
            BoplBody rigidBody = prefab.AddComponent<BoplBody>();
            rigidBody.HierarchyNumber = 2;
            rigidBody.gravityScale = Fix.Zero;
            rigidBody.momentOfInertia = Fix.Zero;
            // Writes the private mass field through reflection, since the component keeps it
            // private.
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(rigidBody, -Fix.One);
            Item item = prefab.AddComponent<Item>();
            // Item settings used when the gadget is duplicated: three clones spaced 2 apart, in a
            // health-aware pattern.
            item.nrOfClonesWhenDuplicated = 3;
            item.duplicate_spacing = (Fix)2L;
            item.duplicatePattern = DuplicatePattern.healthAware;
            prefab.AddComponent<SpriteRenderer>();
            prefab.AddComponent<PlacedGadget>().HierarchyNumber = 3;
            // The template survives scene loads and is never saved. Place clears these flags on
            // each clone and moves it into the active scene.
            DontDestroyOnLoad(prefab);
            prefab.hideFlags = HideFlags.DontSave;
        }

        /// <summary>
        /// Passing limit = false skips evicting the owner's older gadgets; Duplicate uses this for
        /// its copies.
        /// </summary>
        internal static PlacedGadget Place(ExpansionKind kind, int owner, StickyRoundedRectangle terrain,
            Vec2 at, Vec2 direction, Fix playerScale, Material material, bool limit = true)
        {
            EnsurePrefab();
            PlacedGadget gadget = FixTransform.InstantiateFixed(prefab, at).GetComponent<PlacedGadget>();
            gadget.gameObject.hideFlags = HideFlags.None;
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                gadget.gameObject,
                UnityEngine.SceneManagement.SceneManager.GetActiveScene());
            gadget.Kind = kind;
            gadget.Owner = owner;
            gadget.ground = terrain;
            gadget.scale = playerScale;
            gadget.GetComponent<Item>().OwnerId = owner;
            // Collider radius per kind: 1.4 for fire, 1.3 for fans, 0.9 for mines, all multiplied
            // by playerScale on the next line.
            gadget.shape.radius = kind == ExpansionKind.Molotov ? (Fix)1.4m :
                kind == ExpansionKind.Fan ? (Fix)1.3m : (Fix)0.9m;
            gadget.shape.Scale = playerScale;
            gadget.offset = (kind == ExpansionKind.Fan ? (Fix)1.05m : (Fix)0.35m) * playerScale;
            gadget.frames = ExpansionCatalog.Art(kind).ForPlayer(material);
            // The fire puddle starts with the shared fire element sprite.
            gadget.image.sprite = kind == ExpansionKind.Molotov ?
                ExpansionCatalog.Elements[1] : gadget.frames[0];
            if (terrain != null)
            {
                terrain.UpdateBounds();
                // Stores the closest surface point as a perimeter fraction, at zero height.
                gadget.localPosition = terrain.LocalPlayerPosFromPos(terrain.GetClosestPoint(at), Fix.Zero);
                Vec2 right = terrain.GetGroundBody().right;
                // Projects the world direction onto the stone's right axis and its 90-degree
                // rotation, which is the inverse of the ComplexMul in Direction. The facing
                // therefore stays fixed relative to the stone.
                gadget.localDirection = new Vec2(Vec2.Dot(direction, right), Vec2.Dot(direction, Vec2.MulByI(right)));
            }
            else gadget.localDirection = direction;
            gadget.gameObject.SetActive(true);
            // Snaps the new gadget onto the surface at its offset before any visuals attach to it.
            gadget.SyncPosition();
            if (kind == ExpansionKind.Molotov) gadget.fireVisual = MolotovFireVisual.Attach(gadget);
            if (kind == ExpansionKind.Fan)
            {
                // The fan's tint comes from the player material's _ShadowColor.
                Color32 playerColor = material.GetColor("_ShadowColor");
                gadget.fanVisual = FanVisual.Attach(gadget.transform, gadget.image, playerColor);
            }
            if (kind == ExpansionKind.Fan || kind == ExpansionKind.Molotov)
                gadget.ambientSound = AbilityAudio.Loop(gadget.transform,
                    kind == ExpansionKind.Fan ? "fan-loop" : "fire-loop",
                    kind == ExpansionKind.Fan ? 0.05f : 0.1f, kind == ExpansionKind.Fan);
            // Only mines and fans play a placement sound; fire plays its break sound in FireArea.
            if (kind == ExpansionKind.Mine || kind == ExpansionKind.Fan)
                AbilityAudio.Play(kind == ExpansionKind.Mine ? "mine-place" : "fan-place", 0.45f);

            // Per-owner limits: 2 fans, 3 mines, 4 fires. When more than that are counted, the
            // first other live gadget of the same owner and kind in registry order is destroyed.
            // Only one is removed per placement, and the new gadget is never the one removed.
            int maximum = kind == ExpansionKind.Fan ? 2 : kind == ExpansionKind.Mine ? 3 : 4;
            int count = 0;
            foreach (PlacedGadget existing in gadgets)
                if (existing != null && !existing.IsDestroyed && existing.Owner == owner && existing.Kind == kind)
                    count++;
            if (limit && count > maximum)
                foreach (PlacedGadget existing in gadgets)
                    if (existing != null && !existing.IsDestroyed && existing.Owner == owner &&
                        existing.Kind == kind && existing != gadget)
                    {
                        Updater.DestroyFix(existing.gameObject);
                        break;
                    }
            // Mines get a small puff of particles pushed out along the surface normal.
            if (kind != ExpansionKind.Fan && kind != ExpansionKind.Molotov)
                ExpansionVfx.Emit(kind, gadget.Center, 0.2f, (Fix)0.2m, gadget.Normal * (Fix)2L, 20f, -1, null);
            return gadget;
        }

        /// <summary>
        /// Places a fire puddle where a thrown bottle broke.
        /// </summary>
        internal static void FireArea(int owner, Vec2 at, StickyRoundedRectangle terrain, Fix scale)
        {
            AbilityAudio.Play("molotov-break", 0.45f);
            // With no stone given, a ray is cast 3 units down from 0.2 above the point to find
            // one. If nothing is hit, the puddle is placed without a stone.
            if (terrain == null)
            {
                RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(
                    at + Vec2.up * (Fix)0.2m, Vec2.down, (Fix)3L);
                if (hit.pp.fixTrans != null) terrain = hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
            }
            Player player = PlayerHandler.Get().GetPlayer(owner);
            // The owner must still exist, since the puddle takes that player's material.
            if (player == null) return;
            Place(ExpansionKind.Molotov, owner, terrain, at, Vec2.right, scale, player.Color);
            ExpansionVfx.Burst(ExpansionKind.Molotov, at, 0.8f);
        }

        /// <summary>
        /// Caches the components and registers the gadget with the updater and the registry. The
        /// sprite's sort order is one above the catalog's order.
        /// </summary>
        void Awake()
        {
            Updater.RegisterUpdatable(this);
            position = GetComponent<FixTransform>();
            image = GetComponent<SpriteRenderer>();
            body = GetComponent<BoplBody>();
            shape = GetComponent<DPhysicsCircle>();
            image.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            image.sortingLayerID = ExpansionCatalog.SortingLayer;
            image.sortingOrder = ExpansionCatalog.SortingOrder + 1;
            gadgets.Add(this);
        }

        /// <summary>
        /// Recomputes the world pose from the stored perimeter fraction, so the gadget follows its
        /// stone as it moves or rotates.
        /// </summary>
        void SyncPosition()
        {
            // Bopl changes an item's shape while it is held.  Follow that scale
            // when it is returned to its remembered stone surface.
            scale = shape.Scale;
            // The offset is recomputed because scale may have changed.
            offset = (Kind == ExpansionKind.Fan ? (Fix)1.05m : (Fix)0.35m) * scale;
            if (ground != null && !ground.IsDestroyed)
            {
                ground.UpdateBounds();
                position.position = ground.PositionFromLocalPlayerPos(localPosition, offset);
                Vec2 normal = ground.currentNormal(position.position);
                // The transform's right axis is set perpendicular to the normal, so the sprite
                // stands upright on the surface.
                position.right = new Vec2(normal.y, -normal.x);
            }
            // Physics calls wait until the collider has been initialised. Zeroing velocity keeps
            // the body from drifting away from the surface pose.
            if (shape.initHasBeenCalled)
            {
                body.velocity = Vec2.zero;
                body.angularVelocity = Fix.Zero;
                shape.UpdatePhysicsPositions();
            }
        }

        /// <summary>
        /// Hide and return the visible mines and fans on a terrain that lie
        /// within range of the given surface position.
        /// </summary>
        internal static List<PlacedGadget> PickUpForThrow(StickyRoundedRectangle terrain, Fix playerPosition, Fix range)
        {
            List<PlacedGadget> picked = new List<PlacedGadget>();
            terrain.UpdateBounds();
            Fix circumference = terrain.Circumference();
            foreach (PlacedGadget gadget in gadgets)
            {
                // Only active gadgets that are not hidden and sit on this exact stone qualify.
                // Fire puddles are never picked up.
                if (gadget == null || gadget.IsDestroyed || !gadget.SurfaceVisible ||
                    gadget.ground != terrain) continue;
                if (gadget.Kind != ExpansionKind.Mine && gadget.Kind != ExpansionKind.Fan) continue;
                // Takes the shorter way around the perimeter. Fractions 0.95 and 0.05 give
                // min(0.9, 0.1) = 0.1, which on a circumference of 10 is 1 unit. A gadget exactly
                // at range is left in place.
                Fix distance = Fix.Abs(gadget.localPosition - playerPosition);
                if (Fix.Min(distance, Fix.One - distance) * circumference >= range) continue;
                picked.Add(gadget);
                // Picked gadgets are deactivated. AttachToThrownStone or ResumeAfterThrow brings
                // them back.
                gadget.gameObject.SetActive(false);
            }
            return picked;
        }

        internal SpriteRenderer ThrowImage { get { return image; } }
        /// <summary>
        /// Matches the base sprite scale LateUpdate uses for each kind.
        /// </summary>
        internal Fix ThrowScale { get { return shape.Scale * (Kind == ExpansionKind.Fan ? (Fix)0.6m : (Fix)0.4m); } }

        /// <summary>Move a held gadget onto the newly thrown rock's surface.</summary>
        internal void AttachToThrownStone(StickyRoundedRectangle stone, Vec2 normal, Vec2 direction)
        {
            ground = stone;
            ground.UpdateBounds();
            // Takes a point 1000 units out along the normal from the stone's centre, then the
            // surface point closest to it. This picks the side of the stone that faces the normal.
            Vec2 surface = ground.GetClosestPoint(ground.GetGroundBody().position + normal * (Fix)1000L);
            localPosition = ground.LocalPlayerPosFromPos(surface, Fix.Zero);
            Vec2 right = ground.GetGroundBody().right;
            localDirection = new Vec2(Vec2.Dot(direction, right), Vec2.Dot(direction, Vec2.MulByI(right)));
            ResumeAfterThrow();
        }

        /// <summary>Return a previously removed gadget to its remembered stone.</summary>
        internal void ResumeAfterThrow()
        {
            // A gadget whose stone is gone is destroyed rather than left floating.
            if (ground == null || ground.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
            surfaceHidden = !ground.gameObject.activeInHierarchy;
            gameObject.SetActive(true);
            SyncPosition();
        }

        public override void UpdateSim(Fix delta)
        {
            // ReferenceEquals tells a gadget that never had a stone apart from one whose stone
            // Unity now reports as destroyed. Unity's == null is true for destroyed objects, while
            // ReferenceEquals is not.
            if (!ReferenceEquals(ground, null))
            {
                if (ground == null || ground.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
            }
            // While the stone is inactive, the collider and sprite are switched off and age stops
            // advancing.
            surfaceHidden = ground != null && !ground.gameObject.activeInHierarchy;
            shape.enabled = !surfaceHidden;
            image.enabled = !surfaceHidden;
            if (surfaceHidden) return;
            // Age runs on player time scale, so a zero or negative scaled delta freezes the
            // gadget.
            delta *= GameTime.PlayerTimeScale;
            if (delta <= Fix.Zero) return;
            Fix previousAge = age;
            age += delta;
            SyncPosition();
            // The armed sound plays only on the tick where age crosses the delay.
            if (Kind == ExpansionKind.Mine && previousAge < MineArmDelay && age >= MineArmDelay)
                AudioManager.Get().Play("mineArmed");
            if (Kind == ExpansionKind.Mine) UpdateMine(delta);
            else if (Kind == ExpansionKind.Fan) UpdateFan(delta);
            else if (Kind == ExpansionKind.Molotov) UpdateFire();
        }

        // Some platform components write their final position in LateUpdate.
        // Reapply ours afterwards so the gadget stays attached to its chosen
        // surface instead of drifting back to its spawn point.
        public override void LateUpdateSim(Fix delta)
        {
            // Reapplies the surface pose in the late pass, unless the gadget is hidden.
            if (!surfaceHidden) SyncPosition();
        }

        void UpdateMine(Fix delta)
        {
            // Once triggered, a mine waits 0.16 scaled seconds of warning and then detonates.
            if (detonating)
            {
                warning += delta;
                if (warning >= (Fix)0.16m) Detonate();
                return;
            }
            if (age < MineArmDelay) return;
            // The first trigger found starts the warning, and the scan stops there.
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
                PlayerBody player = updatable as PlayerBody;
                // A player triggers the mine when close to it and not well
                // below its surface.
                bool trigger = player != null && Vec2.Distance(player.position, Center) <= (Fix)1.7m * scale &&
                    Vec2.Dot(player.position - Center, Normal) > -(Fix)0.6m * scale;
                Drill drill = updatable as Drill;
                // A drill triggers from 3*scale away, measured from the PlayerBody on the drill's
                // own object.
                if (drill != null) trigger |= Vec2.Distance(drill.GetComponent<PlayerBody>().position, Center) <= (Fix)3L * scale;
                SpikeAttack spike = updatable as SpikeAttack;
                if (spike != null) trigger |= ExpansionActors.Touches(spike.GetHitbox(), Center, (Fix)0.8m * scale);
                if (trigger)
                {
                    detonating = true;
                    AudioManager.Get().Play("mineAnticipation");
                    return;
                }
            }
        }

        void Detonate()
        {
            // Guards against a second detonation once the gadget is already being destroyed.
            if (IsDestroyed) return;
            if (!string.IsNullOrEmpty(ExpansionCatalog.MineExplosionSound))
                AudioManager.Get().Play(ExpansionCatalog.MineExplosionSound);
            if (ExpansionCatalog.ExplosionPrefab != null)
            {
                // The explosion belongs to the mine's owner, and its collider scale is 0.65 times
                // the gadget scale.
                Explosion blast = FixTransform.InstantiateFixed<Explosion>(ExpansionCatalog.ExplosionPrefab, Center);
                blast.gameObject.SetActive(true);
                blast.PlayerOwnerId = Owner;
                blast.GetComponent<IPhysicsCollider>().Scale = scale * (Fix)0.65m;
            }
            else
                foreach (MonoUpdatable updatable in Updater.updatables)
                {
                    PlayerCollision player = updatable as PlayerCollision;
                    if (player != null && !player.IsDestroyed && player.gameObject.activeInHierarchy &&
                        Vec2.Distance(player.GetComponent<PlayerBody>().position, Center) < (Fix)3L * scale)
                        player.killPlayer(Owner);
                }
            ExpansionVfx.Burst(ExpansionKind.Mine, Center, 1.2f * (float)scale);
            Updater.DestroyFix(gameObject);
        }

        /// <summary>
        /// Makes one pass over all updatables and applies each effect to the matching kind.
        /// </summary>
        void UpdateFan(Fix delta)
        {
            Vec2 direction = Direction;
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;

                // Carry enabled smoke particles along the wind by the current
                // tick, as long as nothing blocks the way, and write the new
                // position back to the physics shape.
                FlammableSmoke smoke = updatable as FlammableSmoke;
                if (smoke != null && !smoke.IsDestroyed && smoke.gameObject.activeInHierarchy)
                {
                    DPhysicsCircle smokeShape = smoke.GetComponent<DPhysicsCircle>();
                    FixTransform smokeTransform = smoke.GetComponent<FixTransform>();
                    if (smokeShape.enabled && ExpansionMath.InFan(smokeTransform.position - Center, direction, scale) &&
                        ExpansionActors.ClearPath(Center, smokeTransform.position, null))
                    {
                        // Smoke moves 14 units per second along the wind, but only if the step
                        // itself is unobstructed.
                        Vec2 displaced = smokeTransform.position + direction * (Fix)14L * delta;
                        if (ExpansionActors.ClearPath(smokeTransform.position, displaced, null))
                        {
                            smokeTransform.position = displaced;
                            smokeShape.UpdatePhysicsPositions();
                        }
                    }
                }
                BoplBody body = updatable as BoplBody;
                if (body != null)
                {
                    // Push movable stones other than the one the fan stands on;
                    // boulders are blown like projectiles instead.
                    StickyRoundedRectangle stone = body == null ? null : body.GetComponent<StickyRoundedRectangle>();
                    bool boulder = body != null && body.GetComponent<Boulder>() != null;
                    // The stone the fan stands on and immovable stones (zero inverse mass) are
                    // never pushed.
                    if (stone != null && stone != ground && !boulder && body.HasBeenInitialized && body.InverseMass > Fix.Zero)
                    {
                        Vec2 closest = stone.GetClosestPoint(Center);
                        if (ExpansionMath.InFan(closest - Center, direction, scale) &&
                            ExpansionActors.ClearPath(Center, closest, stone.rr))
                        {
                            // Per tick, speed along the wind rises by at most 0.8*delta and stops
                            // rising at 1.5. Dividing by InverseMass turns that speed change into
                            // an impulse. For example, speed 1.2 and delta 1/60 give min(0.0133,
                            // 0.3).
                            Fix push = Fix.Min(delta * (Fix)0.8m, (Fix)1.5m - Vec2.Dot(body.velocity, direction));
                            if (push > Fix.Zero) body.AddForce(direction * push / body.InverseMass, ForceMode2D.Impulse);
                            AnimateVelocity animation = stone.GetComponent<AnimateVelocity>();
                            if (animation != null && !animation.inSuddenDeath && !animation.isBeingControlled)
                                animation.HomePosition += direction * delta * (Fix)0.25m;
                        }
                    }
                    // Only free projectiles, or boulders other than the fan's own stone, are
                    // affected. They are set to 95 units per second along the wind unless frozen.
                    if (ExpansionActors.IsProjectile(body) && (stone == null || boulder && stone != ground) &&
                        ExpansionMath.InFan(body.position - Center, direction, scale) &&
                        ExpansionActors.ClearPath(Center, body.position, body.GetComponent<IPhysicsCollider>()))
                    {
                        LivingStatus status = body.GetComponent<LivingStatus>();
                        if (status == null || !status.FrozenProjectile)
                            body.velocity = direction * (Fix)95L;
                    }
                }
                PlayerBody player = updatable as PlayerBody;
                if (player != null && ExpansionMath.InFan(player.position - Center, direction, scale) &&
                    ExpansionActors.ClearPath(Center, player.position, null))
                {
                    // Accelerate the player along the wind up to a capped speed.
                    Fix thrust = Fix.Min(delta * (Fix)8L, (Fix)5L - Vec2.Dot(player.Velocity, direction));
                    if (thrust > Fix.Zero) player.externalVelocity += direction * thrust;
                }
                if (player == null || player.IsDestroyed || !player.gameObject.activeInHierarchy ||
                    age - lastTurn < (Fix)0.4m) continue;
                Vec2 fromCenter = player.position - Center;
                // Trigger when a player lands on the fan from above.
                if (Vec2.Distance(player.position, Center + Normal * (Fix)0.7m * scale) > (Fix)1.9m * scale ||
                    Vec2.Dot(fromCenter, Normal) < Fix.Zero ||
                    Vec2.Dot(player.Velocity, Normal) >= -(Fix)1L) continue;
                // Always advance a nonzero eighth-turn from the current rotation.
                int current = (int)(long)Fix.Round(Fix.Atan2(localDirection.y, localDirection.x) / (Fix.Pi / (Fix)4L));
                int advance = (current + Updater.RandomInt(1, 8) + 8) % 8;
                localDirection = new Vec2((Fix.Pi / (Fix)4L) * (Fix)(long)advance);
                Turns += 1;
                lastTurn = age;
                // Bump the player away from the fan.
                player.externalVelocity += Normal * (Fix)10L;
                ExpansionVfx.Burst(ExpansionKind.Fan, Center, 0.45f);
                AbilityAudio.Play("fan-place", 0.35f, 1.3f);
            }
            // Occasional wind particles show which way the fan blows.
            if (Updater.SimulationTicks % 12 == 0)
                ExpansionVfx.Emit(ExpansionKind.Fan, Center + direction, 0.24f * (float)scale,
                    (Fix)0.28m, direction * (Fix)16L, 0f, -1, this);
        }

        void UpdateFire()
        {
            // The puddle lasts 4 scaled seconds.
            if (age >= (Fix)4L) { Updater.DestroyFix(gameObject); return; }
            // Ignite smoke above every other fire point.
            for (int i = 0; i < 5; i += 2)
            {
                Vec2 surface, normal; FirePoint(i, out surface, out normal);
                ExpansionActors.IgniteSmoke(surface + normal * (Fix)0.6m * scale, (Fix)1.15m * scale);
            }
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                if (updatable == null || updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
                PlayerCollision player = updatable as PlayerCollision;
                if (player != null)
                {
                    PlayerBody body = player.GetComponent<PlayerBody>();
                    if (body == null) continue;
                    // Players are tested with their physics radius against the flame nodes.
                    if (TouchesFire(body.position, body.GetComponent<PlayerPhysics>().radius))
                        player.killPlayer(Owner);
                    continue;
                }
                Grenade grenade = updatable as Grenade;
                if (grenade != null && grenade.body != null &&
                    TouchesFire(grenade.body.position, ExpansionActors.Radius(grenade.GetComponent<IPhysicsCollider>())))
                    grenade.Detonate();
            }

            // Emit occasional flames along the puddle.
            if (Updater.SimulationTicks % 16 == 0)
            {
                Vec2 tangent = new Vec2(Normal.y, -Normal.x);
                // Steps through five spots, one every 16 ticks. Tick 48 gives index 3, which is
                // 0.9*scale along the tangent from Center.
                int index = Updater.SimulationTicks / 16 % 5;
                Fix along = (Fix)(long)(index - 2) * (Fix)0.9m * scale;
                ExpansionVfx.Emit(ExpansionKind.Molotov, Center + tangent * along,
                    0.12f * (float)scale, (Fix)0.5m, Normal * (Fix)4L + tangent, 70f, 3, this);
            }
        }

        void LateUpdate()
        {
            // frames is set in Place, so until then there is nothing to draw.
            if (frames == null) return;
            if (ambientSound != null)
                ambientSound.Enabled = SurfaceVisible &&
                    (Kind != ExpansionKind.Molotov || age < (Fix)3.8m);
            if (Kind == ExpansionKind.Molotov)
            {
                // Fire hides the plain sprite and draws through its own visual, as does the fan
                // below.
                image.enabled = false;
                transform.localScale = Vector3.one * (0.6f * (float)shape.Scale);
                if (fireVisual != null) fireVisual.Render((float)age, SurfaceVisible);
                return;
            }
            if (Kind == ExpansionKind.Fan)
            {
                transform.localScale = Vector3.one * (0.6f * (float)shape.Scale);
                fanVisual.Render(Direction, Normal, (float)age, SurfaceVisible);
                return;
            }
            image.enabled = SurfaceVisible;
            if (!image.enabled) return;
            // Mine frames: 0 while arming, 1 when armed, and 2 and 3 alternating every tick while
            // detonating. Other kinds cycle through four frames at 12 per second of age.
            int frame = Kind == ExpansionKind.Mine
                ? (detonating ? 2 + Updater.SimulationTicks % 2 : age < MineArmDelay ? 0 : 1)
                : (int)((long)(age * (Fix)12L) % 4L);
            image.sprite = frames[frame];
            // The arming and warning phases briefly expand/contract the sprite.
            float baseScale = (Kind == ExpansionKind.Fan ? 0.6f : 0.4f) * (float)shape.Scale;
            float pulse = 1f + Mathf.Sin((float)age * (detonating ? 55 : 7)) * (detonating ? 0.12f : 0.025f);
            // Width and height are multiplied by pulse and 2 - pulse, so the sprite squashes
            // instead of growing. A pulse of 1.12 gives 1.12 wide and 0.88 tall.
            transform.localScale = new Vector3(baseScale * pulse, baseScale * (2f - pulse), 1f);
        }

        // Cleanup may happen through Bopl's normal destruction route or by a
        // direct GameObject.Destroy path, so remove the registry entry from
        // both callbacks.
        public override void OnDestroyUpdatable() { gadgets.Remove(this); }
        void OnDestroy() { gadgets.Remove(this); }
        /// <summary>
        /// Iterates over a copy because destruction callbacks remove entries from the registry.
        /// Each gadget is deactivated first so it vanishes at once, since Destroy is deferred.
        /// </summary>
        internal static void ResetForLevel()
        {
            ThrowGadgetTransfer.Clear();
            foreach (PlacedGadget gadget in gadgets.ToArray())
                if (gadget != null)
                {
                    gadget.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(gadget.gameObject);
                }
            gadgets.Clear();
        }

        internal void Duplicate(bool single)
        {
            // A fan duplicates only once, always into a single copy, and not at all when 64
            // gadgets already exist.
            if (Kind == ExpansionKind.Fan && fanDuplicated) return;
            Player owner = PlayerHandler.Get().GetPlayer(Owner);
            if (owner == null) return;
            if (Kind == ExpansionKind.Fan)
            {
                if (gadgets.Count >= 64) return;
                fanDuplicated = true;
                single = true;
            }
            Vec2 sideways = new Vec2(Normal.y, -Normal.x);
            // Copies alternate sides and step outward: clone 0 at +2.4, clone 1 at -2.4, clone 2
            // at +4.8, times scale. Placement stops as soon as the registry holds 64.
            for (int clone = 0; clone < (single ? 1 : 3) && gadgets.Count < 64; clone++)
            {
                Fix offset = (Fix)(long)(clone / 2 + 1) * (Fix)2.4m * shape.Scale;
                if (clone % 2 != 0) offset = -offset;
                PlacedGadget copy = Place(Kind, Owner, ground, Center + sideways * offset,
                    Direction, shape.Scale, owner.Color, false);
                // A copy inherits age and warning state, so copies of a warning mine explode on
                // the same schedule as the original.
                copy.age = age;
                copy.detonating = detonating;
                copy.warning = warning;
                if (Kind == ExpansionKind.Fan) copy.fanVisual.SetColor(fanVisual.BladeColor);
                ExpansionVfx.Burst(ExpansionKind.Swap, copy.Center, 0.3f);
            }
        }
    }
}
