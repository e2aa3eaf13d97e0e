/*
 * Implements linked portal gates for the fixed-point simulation, and a small holder for the two
 * most recent portals. CreatePrefab assembles an inactive template with a gravity-free physics
 * circle, a body and the PortalGate component. Each gate's Awake builds its layered sprites and
 * two manually driven particle systems, then joins the static Active list. On every simulation
 * tick, UpdateSim and LateUpdateSim push the gate out of rounded-rectangle terrain, cancel its
 * physics motion apart from one force step, and advance its age, pulse and closing timers; Unity's
 * LateUpdate only turns that state into visuals. Callers find a ready gate along a path with Find,
 * map the exit through Output and report transits with Pulse.
 */
using System;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Debug = UnityEngine.Debug;

namespace BoplArsenal
{
    /// <summary>
    /// Component behind each portal, driven from two sides: Unity callbacks (Awake, LateUpdate,
    /// OnDestroy) and simulation overrides (UpdateSim, LateUpdateSim). The two sides share state
    /// only through fields such as age, pulse, closeTime and Closing.
    /// </summary>
    public sealed class PortalGate : MonoUpdatable
    {
        /// <summary>
        /// Every gate that has run Awake and has not yet been destroyed. Find scans this list in
        /// insertion order, so that order decides ties.
        /// </summary>
        internal static readonly List<PortalGate> Active = new List<PortalGate>();
        public Sprite Opening, Loop, Transfer, Core;
        public Texture2D SparkTexture;
        public PortalGate Partner;
        public int OwnerId { get; private set; }
        public int SlotIndex { get; private set; }
        public bool Closing { get; private set; }
        /// <summary>
        /// Both sides must be open, not closing and at least 0.35 old, the same age at which
        /// LateUpdate's formation value reaches 1. When one side closes, the other also becomes
        /// unready, because its Partner is then Closing.
        /// </summary>
        public bool Ready => !Closing && age >= .35 && Partner != null && !Partner.IsDestroyed && !Partner.Closing && Partner.age >= .35;
        public Vec2 Center => body.position;
        /// <summary>
        /// Transit radius used by Find and Output: 1.3 times the collider scale. It is separate
        /// from the circle's radius of 1.7, which terrain resolution casts with.
        /// </summary>
        public Fix Radius => 1.3 * circle.Scale;
        public int TransitCount { get; private set; }
        BoplBody body;
        DPhysicsCircle circle;
        SpriteRenderer root, rim, halo, ripple, marker, core;
        ParticleSystem sparks, mist;
        Fix age, closeTime, pulse, audioDelay;
        /// <summary>
        /// Last position where a relaxation pass found no wall to push out of. It is the first
        /// fallback when later relaxation does not settle.
        /// </summary>
        Vec2 lastClearPosition;
        bool hasClearPosition;
        Sprite[] colored;
        bool newestRole;
        static Material spriteMaterial;
        static Sprite markerSprite;
        /// <summary>
        /// Tinted sprite sets shared by all gates and keyed by role: true is the magenta newest
        /// role, false the cyan one.
        /// </summary>
        static readonly Dictionary<bool, Sprite[]> palette = new Dictionary<bool, Sprite[]>();
        /// <summary>
        /// One hit buffer for every gate, overwritten by each cast, so its entries hold only until
        /// the next circleCastRoundedRect call.
        /// </summary>
        static PhysicsParent[] terrainHits = new PhysicsParent[32];
        internal static GameObject CreatePrefab(Sprite opening, Sprite loop, Sprite transfer, Sprite interior, Texture2D spark, SpriteRenderer reference)
        {
            GameObject gate = new GameObject("Bopl linked portal gate");
            // The object is created inactive, so Unity defers Awake until a copy is activated;
            // Awake reads SparkTexture, which is assigned further down.
            gate.SetActive(false);
            gate.layer = LayerMask.NameToLayer("weapon");
            gate.AddComponent<FixTransform>();
            var coreCircle = gate.AddComponent<DPhysicsCircle>();
            coreCircle.HierarchyNumber = 1;
            coreCircle.radius = 1.7;
            var coreBody = gate.AddComponent<BoplBody>();
            coreBody.HierarchyNumber = 2;
            // Writes the body's non-public mass field through HarmonyLib reflection.
            AccessTools.Field(typeof(BoplBody), "mass").SetValue(coreBody, (Fix)(-1L));
            coreBody.gravityScale = Fix.Zero;
            var visual = gate.AddComponent<SpriteRenderer>();
            visual.sprite = loop;
            visual.sortingLayerID = reference.sortingLayerID;
            visual.sortingOrder = reference.sortingOrder + 1;
            var registered = gate.AddComponent<PortalGate>();
            registered.HierarchyNumber = 3;
            registered.Opening = opening; registered.Loop = loop; registered.Transfer = transfer; registered.Core = interior; registered.SparkTexture = spark;
            // Built once, from the first spark texture. A pixelsPerUnit of width/4.5 makes the
            // sprite 4.5 units wide, and the 0.3 local scale set in Awake shows it at 1.35 units.
            if (markerSprite == null) markerSprite = Sprite.Create(spark, new Rect(0, 0, spark.width, spark.height), .5f * Vector2.one, spark.width / 4.5f);
            // Calling SetRole for both roles fills the static palette cache for each tint up
            // front, and leaves the prefab in the newest role.
            registered.SetRole(false); registered.SetRole(true);
            DontDestroyOnLoad(gate);
            gate.hideFlags = HideFlags.DontSave;
            return gate;
        }
        void Awake()
        {
            Updater.RegisterUpdatable(this);
            body = GetComponent<BoplBody>();
            circle = GetComponent<DPhysicsCircle>();
            root = GetComponent<SpriteRenderer>();
            // One material shared by all gate sprite renderers; unlike the particle materials,
            // OnDestroy does not destroy it.
            if (spriteMaterial == null) spriteMaterial = new Material(Shader.Find("Sprites/Default"));
            // The root renderer only supplies the sorting layer and order; the visible layers are
            // the child renderers created below.
            root.enabled = false;
            var coreGo = new GameObject("Portal rotating inner vortex"); coreGo.transform.SetParent(transform, false);
            core = coreGo.AddComponent<SpriteRenderer>(); core.sharedMaterial = spriteMaterial;
            var rimGo = new GameObject("Portal animated energy rim"); rimGo.transform.SetParent(transform, false);
            rim = rimGo.AddComponent<SpriteRenderer>(); rim.sharedMaterial = spriteMaterial;
            var haloGo = new GameObject("Portal counter-rotating halo"); haloGo.transform.SetParent(transform, false);
            halo = haloGo.AddComponent<SpriteRenderer>(); halo.sharedMaterial = spriteMaterial;
            var rippleGo = new GameObject("Portal expanding transit ripple"); rippleGo.transform.SetParent(transform, false);
            ripple = rippleGo.AddComponent<SpriteRenderer>(); ripple.sharedMaterial = spriteMaterial;
            var markerGo = new GameObject("Portal owner marker"); markerGo.transform.SetParent(transform, false);
            marker = markerGo.AddComponent<SpriteRenderer>(); marker.sharedMaterial = spriteMaterial; marker.sprite = markerSprite;
            markerGo.transform.localPosition = new Vector3(0, 2f, 0); markerGo.transform.localScale = Vector3.one * .3f;
            var fxGo = new GameObject("Portal circulating motes");
            fxGo.transform.SetParent(transform, false);
            sparks = fxGo.AddComponent<ParticleSystem>();
            // Automatic playback and emission are switched off. Particles appear only through
            // explicit Emit calls and advance only through Simulate in LateUpdateSim, so they
            // follow simulation ticks rather than frame time.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sparks.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.35f, .65f);
            main.startSize = new ParticleSystem.MinMaxCurve(.08f, .22f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(.2f, .8f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 48;
            var fade = sparks.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to 1 over the first 15% of a particle's life and falls back to 0
            // at its end; the mist reuses this gradient.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .15f), new GradientAlphaKey(0, 1) });
            fade.color = grad;
            var emission = sparks.emission; emission.enabled = false;
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.6f;
            shape.radiusThickness = 0;
            var swirl = sparks.velocityOverLifetime;
            swirl.enabled = true;
            swirl.orbitalZ = 1.6f;
            swirl.radial = .12f;
            var renderer = fxGo.GetComponent<ParticleSystemRenderer>();
            renderer.sortingLayerID = root.sortingLayerID;
            renderer.sortingOrder = root.sortingOrder + 1;
            // Per-gate material, destroyed in OnDestroy.
            var material = new Material(Shader.Find("Sprites/Default"));
            material.mainTexture = SparkTexture;
            renderer.sharedMaterial = material;
            var mistGo = new GameObject("Portal native smoke wisps"); mistGo.transform.SetParent(transform, false);
            mist = mistGo.AddComponent<ParticleSystem>(); mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mainMist = mist.main; mainMist.playOnAwake = false; mainMist.loop = true; mainMist.maxParticles = 24;
            mainMist.startLifetime = new ParticleSystem.MinMaxCurve(.7f, 1.15f); mainMist.startSize = new ParticleSystem.MinMaxCurve(.25f, .5f);
            mainMist.startSpeed = .12f; mainMist.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emitMist = mist.emission; emitMist.enabled = false;
            var shapeMist = mist.shape; shapeMist.shapeType = ParticleSystemShapeType.Circle; shapeMist.radius = 1.05f; shapeMist.radiusThickness = .55f;
            var velocityMist = mist.velocityOverLifetime; velocityMist.enabled = true; velocityMist.orbitalZ = -.65f; velocityMist.radial = -.25f;
            var colorMist = mist.colorOverLifetime; colorMist.enabled = true; colorMist.color = grad;
            var rendererMist = mistGo.GetComponent<ParticleSystemRenderer>();
            // Uses MotorSource's second child as a template when it exists. With no source, or
            // fewer than two children, the mist falls back to a copy of the spark material and
            // gets no sprite sheet.
            var source = ExpansionCatalog.MotorSource ? ExpansionCatalog.MotorSource.transform.childCount > 1 ? ExpansionCatalog.MotorSource.transform.GetChild(1) : null : null;
            var sheet = source ? source.GetComponent<ParticleSystemRenderer>() : null;
            // Both branches create a new material, so the Destroy in OnDestroy never removes the
            // source's material or the sparks' material.
            rendererMist.sharedMaterial = sheet == null || sheet.sharedMaterial == null ? new Material(material) : new Material(sheet.sharedMaterial);
            var sheetSystem = source ? source.GetComponent<ParticleSystem>() : null;
            if (sheetSystem != null)
            {
                var copiedSheet = sheetSystem.textureSheetAnimation;
                var sheetAnimation = mist.textureSheetAnimation;
                sheetAnimation.enabled = copiedSheet.enabled;
                sheetAnimation.mode = copiedSheet.mode;
                sheetAnimation.numTilesX = copiedSheet.numTilesX;
                sheetAnimation.numTilesY = copiedSheet.numTilesY;
                sheetAnimation.animation = copiedSheet.animation;
                sheetAnimation.frameOverTime = copiedSheet.frameOverTime;
                sheetAnimation.startFrame = copiedSheet.startFrame;
                sheetAnimation.cycleCount = copiedSheet.cycleCount;
                // Sprite frames are copied one by one, so the mist animates through the same sheet
                // as the template.
                for (int frame = 0; frame < copiedSheet.spriteCount; frame++) sheetAnimation.AddSprite(copiedSheet.GetSprite(frame));
            }
            Active.Add(this);
        }
        internal void Configure(int owner, Fix scale, Color color, int slot = 0)
        {
            OwnerId = owner;
            SlotIndex = slot;
            circle.Scale = scale;
            marker.color = color;
            sparks.useAutoRandomSeed = false;
            // Seeds are fixed from HierarchyNumber and owner, so repeated runs emit the same
            // particles. For HierarchyNumber 3 and owner 0, the sparks seed is 4 and the mist seed
            // is 41.
            sparks.randomSeed = (uint)HierarchyNumber + (uint)owner + 1;
            mist.useAutoRandomSeed = false;
            mist.randomSeed = sparks.randomSeed + 37;
            // Spawn burst of 24 motes.
            sparks.Emit(24);
        }
        internal void SetRole(bool newest)
        {
            newestRole = newest;
            // The first gate to request a role builds its four tinted sprites; later gates reuse
            // the cached array, so all gates in a role share the same textures.
            if (!palette.TryGetValue(newest, out colored))
            {
                Color tint = newest ? new Color(1, .35f, .8f) : new Color(.05f, .9f, 1);
                // The order matters: LateUpdate reads index 0 as opening, 1 as loop, 2 as transfer
                // and 3 as core.
                colored = new[] { Recolor(Opening, tint), Recolor(Loop, tint), Recolor(Transfer, tint), Recolor(Core, tint) };
                palette.Add(newest, colored);
            }
        }
        static Sprite Recolor(Sprite source, Color tint)
        {
            // Reads the whole source texture, so the texture must be CPU-readable. A sprite packed
            // in an atlas gets a full-size copy, and its rect is kept.
            var pixels = source.texture.GetPixels32();
            TintPixels(pixels, tint);
            var texture = new Texture2D(source.texture.width, source.texture.height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            // Uploads the texture without mipmaps and releases the CPU copy, leaving the new
            // texture non-readable.
            texture.Apply(false, true);
            return Sprite.Create(texture, source.rect, new Vector2(.5f, .5f), source.pixelsPerUnit);
        }
        static void TintPixels(Color32[] pixels, Color tint)
        {
            // Lookup table from brightness 0–255 to the tint scaled by that brightness. Each
            // pixel's own alpha is restored below.
            var map = new Color32[256];
            for (int value = 0; value < map.Length; value++)
            {
                float brightness = value / 255f;
                map[value] = new Color(tint.r * brightness, tint.g * brightness, tint.b * brightness, 1);
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                // Only pixels whose green or blue exceeds red by more than 35 are recoloured; the
                // sum is int arithmetic, so it cannot wrap. For example, (20, 200, 180) matches
                // and, with the cyan tint, becomes map[200], about (0.04, 0.71, 0.78) at its own
                // alpha. (200, 210, 220) does not match and is left unchanged.
                if (pixel.g > pixel.r + 35 || pixel.b > pixel.r + 35)
                {
                    var replacement = map[Mathf.Max(pixel.g, pixel.b)];
                    replacement.a = pixel.a;
                    pixels[i] = replacement;
                }
            }
        }
        public override void Init() { }
        public override void UpdateSim(Fix delta)
        {
            // A closed gate is never pushed out of terrain again.
            if (Closing || !circle.initHasBeenCalled || GameTime.FixedDeltaTime(OwnerId, delta) <= Fix.Zero) return;
            // A paused round advances no gates.
            ResolveTerrain();
        }
        void ResolveTerrain()
        {
            // One contact can slide into a second wall, so finalize through a
            // small local relaxation. If even that fails, return to the last
            // known-clear position. Every branch remains integer-deterministic.
            const int maxAttempts = 8;
            // Each pass pushes the circle out of every overlapping wall, in hit order. A pass that
            // moves nothing means the position is clear.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                int count = DetPhysics.Get().circleCastRoundedRect(body.position, circle.radius, ref terrainHits);
                bool moved = false;
                for (int i = 0; i < count; i++)
                {
                    if (terrainHits[i].fixTrans == null || terrainHits[i].fixTrans.IsDestroyed || !terrainHits[i].fixTrans.gameObject.activeInHierarchy) continue;
                    var wall = terrainHits[i].fixTrans.GetComponent<StickyRoundedRectangle>();
                    // Only enabled StickyRoundedRectangle walls count; any other hit object is
                    // ignored here.
                    if (wall == null || wall.IsDestroyed || !wall.rr.enabled) continue;
                    Vec2 corrected;
                    // SeparateTerrain returns false when this wall needs no correction. The hit
                    // list still comes from the start of the pass, even after body.position has
                    // moved.
                    if (!PortalMath.SeparateTerrain(body.position, circle.radius, wall.GetGroundBody().position, wall.GetGroundBody().right, wall.rr.CalcExtents(), wall.rr.radius, out corrected)) continue;
                    body.position = corrected;
                    moved = true;
                }
                if (!moved)
                {
                    lastClearPosition = body.position;
                    hasClearPosition = true;
                    return;
                }
            }
            // After eight unsettled passes, return to the last clear spot, but only if a fresh
            // cast there finds no hits of any kind.
            if (hasClearPosition && DetPhysics.Get().circleCastRoundedRect(lastClearPosition, circle.radius, ref terrainHits) == 0)
            {
                body.position = lastClearPosition;
                return;
            }
            // An unmoved port can first become overlapped by a wall sliding
            // beneath it. Test a few fixed-point outward micro-lifts before
            // falling back to closure; both clients evaluate the same order.
            var origin = body.position;
            // Tries 32 candidates, ring by ring and then direction by direction, one direction per
            // multiple of Pi/4. Each ring is 2×(radius + Clearance) further out, so with radius
            // 1.7 the first ring lies 2×(1.7 + Clearance) away and the fourth at four times that.
            // The first candidate whose cast comes back empty wins.
            for (int radius = 1; radius <= 4; radius++)
                for (int side = 0; side < 8; side++)
                {
                    var direction = new Vec2(Fix.Pi / 4 * side);
                    var candidate = origin + direction * ((circle.radius + PortalMath.Clearance) * radius * 2);
                    if (DetPhysics.Get().circleCastRoundedRect(candidate, circle.radius, ref terrainHits) > 0) continue;
                    // The lifted spot also becomes the new clear position.
                    body.position = lastClearPosition = candidate;
                    hasClearPosition = true;
                    return;
                }
            // With no free spot found, the gate starts closing rather than staying inside terrain.
            Close();
        }
        public override void LateUpdateSim(Fix delta)
        {
            // The owner-scaled delta also drives age, the timers and particle simulation, so a
            // zero delta freezes the whole gate.
            delta = GameTime.FixedDeltaTime(OwnerId, delta);
            if (delta <= Fix.Zero) return;
            age += delta; pulse = Fix.Max(Fix.Zero, pulse - delta); audioDelay = Fix.Max(Fix.Zero, audioDelay - delta);
            // Finds this circle's entry in the physics circle list by instance id, so the force
            // accumulated on it can be read and reset.
            int index = DetPhysics.Get().circles.ColliderIndex(circle.pp.instanceId);
            var physical = DetPhysics.Get().circles.physicsBodies[index];
            // A held portal may receive explosive impulses while it is being
            // carried. Editing body.position every layered callback would then
            // apply that impulse repeatedly and tunnel the portal through walls.
            if (!body.IsBeingHeld() && physical.force != Vec2.zero) body.position += physical.force * delta * delta;
            // Positional ports are never dynamic manifold bodies. Once their
            // gravity-induced velocity is gone, ordinary explosion blast
            // impulses must not continue treating them as loose dynamic bodies.
            DetPhysics.Get().circles.physicsBodies[index].force = Vec2.zero;
            // Velocity is cleared every tick, so the gate moves only by that force step, by
            // terrain correction, or by code that sets its position.
            body.velocity = Vec2.zero; body.angularVelocity = Fix.Zero;
            if (!Closing) ResolveTerrain(); // Deterministic spawn/carry containment; collapse only after bounded retries.
            // Pushes the final position into the collider after all of this tick's edits.
            circle.UpdatePhysicsPositions();
            if (Closing)
            {
                closeTime += delta;
                // After 0.3 of closing time the object is destroyed, and no more particles are
                // simulated.
                if (closeTime >= .3) { Updater.DestroyFix(gameObject); return; }
            }
            sparks.Simulate((float)delta, false, false, false);
            mist.Simulate((float)delta, false, false, false);
            // Sparks emit every 2nd tick while ready and every 8th tick otherwise; mist emits
            // every 12th tick, and only while ready.
            if (!Closing && Updater.SimulationTicks % (Ready ? 2 : 8) == 0) sparks.Emit(1);
            if (Ready && !Closing && Updater.SimulationTicks % 12 == 0) mist.Emit(1);
        }
        void LateUpdate()
        {
            // colored stays null until SetRole runs, and rim stays null until Awake runs; a frame
            // before either draws nothing.
            if (colored == null || rim == null) return;
            // Formation rises from 0 to 1 as age goes from 0 to 0.35. While closing, visibility
            // instead falls from 1 to 0 over 0.3 of closeTime.
            float formation = Mathf.Clamp01((float)age / .35f), visibility = Closing ? 1 - Mathf.Clamp01((float)closeTime / .3f) : formation;
            // Shows the opening frame while closing or below formation 0.7 (age 0.245). It shows
            // the transfer frame while pulse is above 0.12, about the first 0.13 after a transit,
            // and the loop frame otherwise.
            rim.sprite = Closing || formation < .7f ? colored[0] : pulse > .12 ? colored[2] : colored[1];
            // Roll wobbles 3.5% around 1 and adds half the pulse. The rim uses roll on x and 2 −
            // roll on y, so with pulse 0.25 and a zero sine it is 1.125 wide and 0.875 tall.
            float roll = 1 + Mathf.Sin((float)age * 5) * .035f + (float)pulse * .5f;
            core.sprite = colored[3];
            core.enabled = visibility > 0;
            core.transform.localScale = Vector3.one * visibility * (.7f + Mathf.Sin((float)age * 2) * .015f);
            core.transform.localRotation = Quaternion.Euler(0, 0, -(float)age * 35);
            core.color = new Color(1, 1, 1, Ready ? .9f : .5f);
            core.sortingLayerID = root.sortingLayerID;
            core.sortingOrder = root.sortingOrder - 2;
            rim.transform.localScale = new Vector3(visibility * roll, visibility * (2 - roll), 1);
            rim.transform.localRotation = Quaternion.Euler(0, 0, (float)age * (Ready ? 65 : 20));
            rim.color = Ready || Closing ? Color.white : new Color(.6f, .65f, .7f, .75f);
            halo.sprite = colored[1];
            halo.transform.localRotation = Quaternion.Euler(0, 0, -(float)age * 45);
            halo.transform.localScale = Vector3.one * visibility * (1.12f + (float)pulse * .3f);
            halo.color = new Color(1, 1, 1, (Ready ? .1f : .04f) * visibility + (float)pulse * .7f);
            // Ripple strength is the larger of a pulse flash (pulse/0.25) and a spawn fade that
            // reaches 0 at age 0.55. As strength drops, the ripple grows from scale 1 to 1.7 and
            // fades out.
            float startFlash = Mathf.Clamp01((float)pulse / .25f), formationPulse = 1 - Mathf.Clamp01((float)age / .55f);
            float rippleStrength = Mathf.Max(startFlash, formationPulse);
            ripple.enabled = rippleStrength > 0 && !Closing;
            ripple.sprite = colored[1];
            ripple.transform.localScale = Vector3.one * (1 + (1 - rippleStrength) * .7f);
            ripple.transform.localRotation = Quaternion.Euler(0, 0, (float)age * 80);
            ripple.color = new Color(1, 1, 1, rippleStrength * .45f);
            marker.enabled = !Closing;
            // Draw order relative to root, back to front: core at −2; halo, ripple and mist at −1;
            // rim at 0; marker and sparks at +1.
            rim.sortingLayerID = marker.sortingLayerID = halo.sortingLayerID = ripple.sortingLayerID = root.sortingLayerID;
            halo.sortingOrder = ripple.sortingOrder = root.sortingOrder - 1;
            rim.sortingOrder = root.sortingOrder;
            marker.sortingOrder = root.sortingOrder + 1;
            var fxMain = sparks.main;
            fxMain.startColor = newestRole ? new Color(1, .35f, .8f) : Color.cyan;
            var mistMain = mist.main; mistMain.startColor = newestRole ? new Color(.8f, .35f, 1, .25f) : new Color(.3f, .9f, 1, .25f);
            var mistRenderer = mist.GetComponent<ParticleSystemRenderer>();
            mistRenderer.sortingLayerID = root.sortingLayerID; mistRenderer.sortingOrder = root.sortingOrder - 1;
        }
        internal void Close()
        {
            // Setting Closing makes both this gate and its former partner unready, so Find skips
            // both.
            Closing = true;
            // Only this side's link is cleared; the partner still references this gate.
            Partner = null;
            circle.enabled = false;
            body.Drop();
            sparks.Emit(28);
        }
        internal void Pulse(bool sound)
        {
            TransitCount++;
            // The flash restarts only after the previous one has run out, so rapid transits do not
            // prolong it; TransitCount still counts every transit.
            if (pulse <= Fix.Zero) { pulse = .25; sparks.Emit(24); }
            if (mist != null) mist.Emit(4);
            // Sound is throttled to once per 0.4 of simulated time per gate.
            if (sound && audioDelay <= Fix.Zero) { AudioManager.Get().Play("swap"); audioDelay = .4; }
        }
        /// <summary>
        /// Dereferences Partner directly, so call this only while Ready, which guarantees a live
        /// partner.
        /// </summary>
        internal Vec2 Output(Vec2 contact, Vec2 direction, Fix padding) => PortalMath.Exit(contact, direction, Center, Partner.Center, Partner.Radius, padding);
        internal static bool Find(Vec2 origin, Vec2 direction, Fix max, Fix padding, PortalGate previous, out PortalGate gate, out Fix distance)
        {
            // distance starts at max, and each accepted hit becomes the new limit passed to Hit,
            // so the search narrows toward the closest gate.
            gate = null; distance = max;
            foreach (var candidate in Active)
            {
                // previous lets a caller exclude the gate it has just passed through.
                if (candidate == null || candidate.IsDestroyed || !candidate.gameObject.activeInHierarchy || !candidate.Ready || candidate == previous) continue;
                if (!PortalMath.Hit(origin, direction, candidate.Center, candidate.Radius + padding, distance, out var hit)) continue;
                // On an equal distance, the gate found first in Active order is kept.
                if (gate == null || hit != distance) { gate = candidate; distance = hit; }
            }
            return gate != null;
        }
        /// <summary>
        /// Both destruction paths remove the gate; the second Remove simply finds nothing.
        /// </summary>
        public override void OnDestroyUpdatable() => Active.Remove(this);
        void OnDestroy()
        {
            Active.Remove(this);
            // Destroys the per-gate particle materials created in Awake.
            if (sparks != null) UnityEngine.Object.Destroy(sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial);
            if (mist != null) UnityEngine.Object.Destroy(mist.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        }
    }
    /// <summary>
    /// Keeps the two most recently added items, with the older one in First.
    /// </summary>
    public sealed class PortalPair<T> where T : class
    {
        public T First { get; private set; }
        public T Second { get; private set; }
        /// <summary>
        /// Returns the item pushed out, or null while there is still room. Adding A, B and C
        /// returns null, null and then A, leaving First as B and Second as C. Adding the same item
        /// twice puts it in both slots.
        /// </summary>
        public T Add(T portal)
        {
            if (First == null) { First = portal; return null; }
            T removed = Second != null ? First : null;
            if (Second != null) First = Second;
            Second = portal;
            return removed;
        }
    }
}
