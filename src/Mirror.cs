/*
 * Turns a player into a mirror that redirects beams. MirrorAbility holds the player while the
 * ability button stays down, and MirrorCycle alternates it between intact and broken phases with
 * durations 3 and 2. Before each beam update, the Split patch walks the frame's beams. It asks
 * MirrorHits and PortalGate for the nearest reflecting mirror or portal, checks the water line,
 * cuts the beam there and appends a child segment. Caps keyed by beam id let the raycast and
 * dimension patches keep those cut lengths. Protected hits stop a reflected beam from killing its
 * mirror's own player.
 */
namespace BoplArsenal
{
    using System;
    using System.Collections.Generic;
    using BepInEx;
    using BoplFixedMath;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>Intact-to-broken cycle; states alternate forever until toggled off.</summary>
    public sealed class MirrorCycle
    {
        static readonly Fix IntactDuration = 3L;
        static readonly Fix BrokenDuration = 2L;

        /// <summary>
        /// Starts false, so every new cycle begins in the intact phase.
        /// </summary>
        public bool Broken { get; private set; }
        public Fix Elapsed { get; private set; }

        /// <summary>
        /// Adds delta to Elapsed and flips Broken once Elapsed reaches the current phase's
        /// duration, keeping the overshoot: intact at 2.9 plus 0.2 gives 3.1, which flips to broken
        /// with Elapsed 0.1. Only one flip happens per call even if delta spans a whole phase, and
        /// non-positive deltas change nothing. Returns true only on a flip.
        /// </summary>
        public bool Advance(Fix delta)
        {
            if (delta <= Fix.Zero) return false;
            Elapsed += delta;
            var duration = Broken ? BrokenDuration : IntactDuration;
            if (Elapsed < duration) return false;
            Elapsed -= duration;
            Broken = !Broken;
            return true;
        }
    }

    internal static class MirrorPalette
    {
        /// <summary>
        /// Keyed by the player's shadow colour; each value is the recoloured pair, intact at index
        /// 0 and broken at index 1. The key ignores the sprite arguments, so the first pair built
        /// for a colour is what later calls get.
        /// </summary>
        static readonly Dictionary<Color32, Sprite[]> cache = new Dictionary<Color32, Sprite[]>();
        /// <summary>
        /// Created on the first ForPlayer call; AnimateTransform puts it on the body renderer
        /// during the second half of the transform.
        /// </summary>
        internal static Material Material;
        internal static Sprite[] ForPlayer(Material playerMaterial, Sprite intact, Sprite broken)
        {
            if (Material == null) Material = new Material(Shader.Find("Sprites/Default"));
            var tint = playerMaterial.GetColor("_ShadowColor");
            // Converting to Color32 rounds each channel to a byte, so float colours that round
            // alike share one cache entry.
            var key = (Color32)tint;
            if (cache.TryGetValue(key, out var sprites)) return sprites;
            sprites = new[] { Recolor(intact, tint), Recolor(broken, tint) };
            cache.Add(key, sprites);
            return sprites;
        }

        /// <summary>
        /// Replaces only strongly green pixels, those whose green exceeds both red and blue by more
        /// than 100, with the tint scaled by the green level. A pixel (20, 200, 30) becomes the
        /// tint times 200/255, about 0.78, with its own alpha; other pixels are copied unchanged.
        /// GetPixels32 reads the whole source texture, which Unity allows only for readable
        /// textures.
        /// </summary>
        static Sprite Recolor(Sprite source, Color tint)
        {
            var pixels = source.texture.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                if (p.g <= p.r + 100 || p.g <= p.b + 100) continue;
                float shade = p.g / 255f;
                pixels[i] = new Color(tint.r * shade, tint.g * shade, tint.b * shade, p.a / 255f);
            }

            var texture = new Texture2D(source.texture.width, source.texture.height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the new texture cannot be read
            // back afterwards.
            texture.Apply(false, true);
            texture.filterMode = FilterMode.Bilinear;
            // The new sprite keeps the source rect and pixels-per-unit but always pivots at its
            // centre.
            return Sprite.Create(texture, source.rect, new Vector2(.5f, .5f), source.pixelsPerUnit);
        }
    }

    public static class MirrorMath
    {
        /// <summary>
        /// Added to the mirror hit limit in Split and to the exit reach below, so an outgoing beam
        /// starts just outside the box; Split also uses it as the downward threshold for the water
        /// test.
        /// </summary>
        public static readonly Fix Epsilon = (Fix).02m;

        /// <summary>
        /// Tests an oriented box against a band of halfWidth on each side of the ray. Corners are
        /// moved into a frame whose x runs along direction and whose y is the sideways offset. Each
        /// edge then adds the x of a corner inside the band and of its crossings with either band
        /// line, and near and far become the least and greatest of these. A hit needs far at or
        /// past the origin and near within maxDistance; an origin inside the span gives distance
        /// zero.
        /// </summary>
        public static bool HitBody(Vec2 origin, Vec2 direction, Vec2 center, Vec2 right, Vec2 extents,
            Fix maxDistance, Fix halfWidth, out Fix distance)
        {
            distance = Fix.Zero;
            if (direction == Vec2.zero || maxDistance < Fix.Zero) return false;
            // Right turned a quarter turn counterclockwise, the box's second axis.
            var up = new Vec2(-right.y, right.x);
            var xHalf = right * extents.x;
            var yHalf = up * extents.y;
            var offset = center - origin;
            // Project the convex box corners into the beam frame before clipping.
            var a = Project(offset + xHalf + yHalf, direction);
            var b = Project(offset + xHalf - yHalf, direction);
            var c = Project(offset - xHalf - yHalf, direction);
            var d = Project(offset - xHalf + yHalf, direction);
            // With these starting values an edge set that adds nothing leaves far negative, so the
            // test below reports a miss.
            var near = Fix.MaxValue;
            var far = -Fix.MaxValue;
            // A negative half-width is treated as a zero-width line.
            halfWidth = Fix.Max(Fix.Zero, halfWidth);
            ClipEdge(a, b, halfWidth, ref near, ref far);
            ClipEdge(b, c, halfWidth, ref near, ref far);
            ClipEdge(c, d, halfWidth, ref near, ref far);
            ClipEdge(d, a, halfWidth, ref near, ref far);
            // Example: a box spanning x from 4 to 6 in the beam frame hits with distance 4 when
            // maxDistance is 10, and misses when maxDistance is 3.
            if (far < Fix.Zero || near > maxDistance) return false;
            distance = Fix.Max(Fix.Zero, near);
            return true;
        }

        /// <summary>
        /// Returns x as the dot product with direction, a true distance only when direction has
        /// unit length, and y along direction's left perpendicular.
        /// </summary>
        static Vec2 Project(Vec2 point, Vec2 direction)
        {
            return new Vec2(Vec2.Dot(point, direction),
                Vec2.Dot(point, new Vec2(-direction.y, direction.x)));
        }

        /// <summary>Box edge against the beam's two lane lines.</summary>
        static void ClipEdge(Vec2 a, Vec2 b, Fix width, ref Fix near, ref Fix far)
        {
            // Only the edge's start corner is tested; its end corner is the start of the next
            // edge, so all four corners are covered.
            if (Fix.Abs(a.y) <= width) Include(a.x, ref near, ref far);
            // An edge parallel to the beam crosses no lane line at a single point, and skipping it
            // also avoids dividing by zero below.
            if (a.y == b.y) return;
            for (var i = 0; i < 2; i++)
            {
                var lane = i == 0 ? -width : width;
                if (lane < Fix.Min(a.y, b.y) || lane > Fix.Max(a.y, b.y)) continue;
                // Interpolates where the edge meets the lane: from a (2, -1) to b (4, 1) with
                // width 0.5, lane -0.5 gives x 2.5 and lane 0.5 gives x 3.5.
                Include(a.x + (b.x - a.x) * (lane - a.y) / (b.y - a.y), ref near, ref far);
            }
        }

        static void Include(Fix value, ref Fix near, ref Fix far)
        {
            near = Fix.Min(near, value);
            far = Fix.Max(far, value);
        }

        /// <summary>
        /// Returns where a ray from center along aim leaves the box, pushed out by Epsilon. Reach
        /// is the smaller of extents.x over the aim's share of right and extents.y over its share
        /// of up. With extents (0.125, 0.155), right (1, 0) and aim (0, 1), reach is 0.155 and the
        /// point is center plus (0, 0.175). Axes with almost no share are skipped to avoid dividing
        /// by near zero, and a zero aim returns the centre.
        /// </summary>
        public static Vec2 ExitPoint(Vec2 center, Vec2 right, Vec2 extents, Vec2 aim)
        {
            if (aim == Vec2.zero) return center;
            var axisX = Fix.Abs(Vec2.Dot(aim, right));
            var axisY = Fix.Abs(Vec2.Dot(aim, new Vec2(-right.y, right.x)));
            var reach = Fix.MaxValue;
            if (axisX > (Fix).000001m) reach = Fix.Min(reach, extents.x / axisX);
            if (axisY > (Fix).000001m) reach = Fix.Min(reach, extents.y / axisY);
            return center + aim * (reach + Epsilon);
        }
    }

    /// <summary>
    /// Runs while the player holds the ability: OnEnterAbility shrinks the body and sets up
    /// visuals, UpdateSim plays the transform-in, the break cycle and the transform-out, and
    /// ExitAbility restores the radius and hands control back.
    /// </summary>
    public sealed class MirrorAbility : MonoUpdatable, IAbilityComponent
    {
        public Sprite IntactSprite, BrokenSprite;
        public AnimationData FaceAnimations;
        public Fix BeamAimStep;
        public AnimationCurveFixed BeamAimCurve;
        /// <summary>
        /// Mirrors currently in use, read by MirrorHits.Find and Split. OnEnterAbility, OnEnable,
        /// OnDisable, ExitAbility and ResetForLevel keep it current.
        /// </summary>
        internal static readonly List<MirrorAbility> Active = new List<MirrorAbility>();
        private Ability ability; private PlayerBody body; private PlayerPhysics physics;
        private SpriteRenderer rootRenderer, visual, face; private SpriteAnimator faceAnimator;
        private Sprite[] coloredBody; private PlayerInfo info; private Player player;
        /// <summary>
        /// The transition counter climbs from zero to this value on entry and falls from it back to
        /// zero on exit.
        /// </summary>
        private MirrorCycle cycle; private Vec2 direction; private static readonly Fix TransitionTime = (Fix).25m;
        private Fix transition; private bool exiting; private Fix normalRadius; private DPhysicsBox hitbox;
        /// <summary>
        /// beamContactRemaining is reset to 0.08 on each beam hit and counted down by the player's
        /// delta, so steering lasts 0.08 after the last hit; nextReflectionSound is in unscaled
        /// seconds.
        /// </summary>
        private Fix beamContactRemaining; private Fix beamAimElapsed; private float nextReflectionSound;
        /// <summary>
        /// True only after the full entry transform, while not exiting, and while the cycle is
        /// intact; only such mirrors are found by MirrorHits.
        /// </summary>
        public bool Reflecting { get { return !exiting && transition >= TransitionTime && cycle != null && !cycle.Broken; } }
        public bool Broken { get { return cycle != null && cycle.Broken; } }
        public Vec2 AimDirection { get { return direction; } }
        internal int PlayerId { get { return info.playerId; } }
        public Vec2 Center { get { return hitbox.physicsBox.center; } }
        public Vec2 BodyRight { get { return body.right; } }
        public Vec2 BodyExtents { get { return hitbox.CalcExtents(); } }
        public bool SteeringBeam { get { return Reflecting && beamContactRemaining > Fix.Zero; } }
        public Vec2 OutgoingOrigin { get { return MirrorMath.ExitPoint(Center, BodyRight, BodyExtents, direction); } }

        /// <summary>
        /// Split calls this for every segment it reflects here. The sound plays only when the
        /// contact window had lapsed, so a beam held on the mirror plays it once.
        /// </summary>
        internal void ReceiveBeam()
        {
            if (beamContactRemaining <= Fix.Zero) ReflectionSound();
            beamContactRemaining = (Fix).08m;
        }

        internal void ReflectionSound()
        {
            // Limits the sound to once per 0.3 seconds of unscaled time, which time scaling does
            // not stretch.
            if (Time.unscaledTime < nextReflectionSound) return;
            nextReflectionSound = Time.unscaledTime + .3f;
            AbilityAudio.Play("mirror-reflect", .25f, 1f);
        }

        /// <summary>
        /// Builds a persistent template from the Magnet ability object. The copy is made under an
        /// inactive staging parent and deactivated, so components added to it, this one included,
        /// do not wake while it is stripped. The MagnetGun component and every child object are
        /// removed, and the new MirrorAbility takes the sprites plus the beam's aim speed and
        /// curve.
        /// </summary>
        internal static GameObject CreatePrefab(MagnetGun source, Sprite intact, Sprite broken,
            AnimationData faces, Beam beam)
        {
            var staging = new GameObject("Mirror template staging");
            staging.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(source.gameObject, staging.transform);
            clone.SetActive(false);
            UnityEngine.Object.DestroyImmediate(clone.GetComponent<MagnetGun>());
            // Walks children from the last index down, since each immediate destroy shifts the
            // indices of those after it.
            for (var i = clone.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);
            // The mod sprites intentionally have a single frame. Leaving the
            // Magnet's frame loop active would replace the clone's sprite with
            // its highlight frame every LateUpdate while the ability is held.
            clone.GetComponent<SpriteAnimator>().enabled = false;
            AbilityAirControl.Configure(clone.GetComponent<PlayerPhysics>());
            var cloneAbility = clone.GetComponent<Ability>();
            // A 0.6 cooldown; the next flag keeps it from counting down during a time stop.
            cloneAbility.Cooldown = (Fix).6m;
            cloneAbility.cooldownStoppedDuringTimeStop = true;
            var mirror = clone.AddComponent<MirrorAbility>();
            mirror.HierarchyNumber = source.HierarchyNumber;
            mirror.IntactSprite = intact;
            mirror.BrokenSprite = broken;
            mirror.FaceAnimations = faces;
            mirror.BeamAimStep = beam.angularAimSpeed;
            mirror.BeamAimCurve = beam.angularAimSpeedAnim01;
            clone.name = "Bopl Mirror ability";
            // Detached to the scene root first, since Unity keeps an object across loads only when
            // it is a root object.
            clone.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(clone);
            clone.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.Destroy(staging);
            return clone;
        }

        /// <summary>
        /// Registers with Updater so UpdateSim runs and caches sibling components. It then builds a
        /// child renderer with the root renderer's sorting layer and order, and a face object drawn
        /// one order above it. The face has its own animator numbered one after this component.
        /// </summary>
        private void Awake()
        {
            Updater.RegisterUpdatable(this); ability = GetComponent<Ability>(); body = GetComponent<PlayerBody>();
            physics = GetComponent<PlayerPhysics>(); hitbox = GetComponent<DPhysicsBox>();
            rootRenderer = GetComponent<SpriteRenderer>();
            var root = new GameObject("Mirror transformed body"); root.transform.SetParent(transform, false);
            visual = root.AddComponent<SpriteRenderer>(); visual.sortingLayerID = rootRenderer.sortingLayerID;
            visual.sortingOrder = rootRenderer.sortingOrder;
            var faceObject = new GameObject("Mirror animated face"); faceObject.transform.SetParent(root.transform, false);
            // The face sits 0.2 above the body and slightly nearer the camera.
            faceObject.transform.localPosition = new Vector3(0f, .2f, -.01f);
            face = faceObject.AddComponent<SpriteRenderer>(); face.sortingLayerID = visual.sortingLayerID;
            face.sortingOrder = visual.sortingOrder + 1; faceAnimator = faceObject.AddComponent<SpriteAnimator>();
            faceAnimator.HierarchyNumber = HierarchyNumber + 1;
        }

        public override void Init() { }
        public void OnScaleChanged(Fix scaleMultiplier) { }
        /// <summary>
        /// Sets the mirror up for the player using it. The body radius shrinks to 0.155 and the box
        /// to 0.125 by 0.155, both times the player's scale, and the root renderer is hidden. Face
        /// animation, aim, cycle and timers are reset, and the mirror joins Active.
        /// </summary>
        public void OnEnterAbility()
        {
            gameObject.hideFlags = HideFlags.None;
            // A root-level instance is moved into the active scene so it belongs to the level.
            if (transform.parent == null)
                SceneManager.MoveGameObjectToScene(gameObject, SceneManager.GetActiveScene());
            info = ability.GetPlayerInfo(); player = PlayerHandler.Get().GetPlayer(info.playerId);
            // Stored without scale so ExitAbility can restore it at whatever scale the player then
            // has.
            physics.SyncPhysicsTo(info); normalRadius = physics.radius / player.Scale;
            physics.radius = (Fix).155m * player.Scale;
            // Re-place a grounded body on its ground for the smaller radius.
            if (physics.IsGrounded())
                body.position = physics.getAttachedGround().PositionFromLocalPlayerPos(physics.LocalPlatformPos, physics.radius);
            // Clears the transform offset, then resizes the box and refreshes its physics
            // positions so beam tests see the smaller box from the first tick.
            GetComponent<FixTransform>().offset = Vec2.zero;
            GetComponent<DPhysicsBox>().SetExtents(new Vec2((Fix).125m, (Fix).155m) * player.Scale);
            GetComponent<DPhysicsBox>().UpdatePhysicsPositions();
            body.rotation = Fix.Zero; rootRenderer.enabled = false;
            visual.sharedMaterial = info.playerMaterial; coloredBody = MirrorPalette.ForPlayer(info.playerMaterial, IntactSprite, BrokenSprite);
            visual.sprite = info.EntrySprite; face.sharedMaterial = info.playerMaterial; face.enabled = false;
            faceAnimator.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));
            // Scales the face so its sprite is 3 local units wide.
            face.transform.localScale = Vector3.one * (3f / face.sprite.bounds.size.x);
            // A zero forwards vector defaults to facing right.
            direction = info.forwardsVector == Vec2.zero ? Vec2.right : Vec2.NormalizedSafe(info.forwardsVector);
            cycle = new MirrorCycle(); transition = Fix.Zero; exiting = false;
            beamContactRemaining = beamAimElapsed = Fix.Zero;
            nextReflectionSound = 0f;
            AbilityAirControl.Enter(physics, body, info);
            if (!Active.Contains(this)) Active.Add(this);
            AudioManager.Get().Play("magnetEnter");
        }

        /// <summary>
        /// Each tick updates aim, the steering timers, air control and body orientation, then
        /// either runs the exit, the entry, or the break cycle and idle animation. A non-positive
        /// per-player delta skips the tick.
        /// </summary>
        public override void UpdateSim(Fix simDeltaTime)
        {
            var dt = GameTime.FixedDeltaTime(info.playerId, simDeltaTime);
            if (dt <= Fix.Zero) return;
            var aim = player.AimVector();
            if (Vec2.Magnitude(aim) > Constants.DEADZONE)
            {
                aim = Vec2.NormalizedSafe(aim);
                // While a beam is being steered, the aim turns toward the stick by BeamAimStep
                // times the curve value at the time spent steering, using the beam's own settings;
                // otherwise it snaps to the stick.
                direction = SteeringBeam ? Vec2.ApproachNormalizedVector(direction, aim, BeamAimStep * BeamAimCurve.Evaluate(beamAimElapsed)) : aim;
            }
            if (SteeringBeam) beamAimElapsed += simDeltaTime;
            else beamAimElapsed = Fix.Zero;
            beamContactRemaining = Fix.Max(Fix.Zero, beamContactRemaining - dt);
            AbilityAirControl.Step(physics, body, simDeltaTime, !exiting);
            // Turns the body so its up axis is the aim rotated a quarter turn counterclockwise,
            // and the next line moves the box to match.
            body.up = new Vec2(-direction.y, direction.x);
            GetComponent<DPhysicsBox>().UpdatePhysicsPositions();
            // Releasing the button sets the counter to its full value, so the exit always lasts
            // TransitionTime even when it interrupts the entry.
            if (!exiting && !player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012))
            { exiting = true; transition = TransitionTime; }
            if (exiting)
            {
                transition -= dt; AnimateTransform(transition);
                // ExitAbility runs on the tick the counter reaches zero, after the last transform
                // frame.
                if (transition <= Fix.Zero) ExitAbility(new AbilityExitInfo());
                return;
            }
            // The cycle does not advance during entry, so the first intact phase starts after the
            // full transform.
            if (transition < TransitionTime)
            {
                transition = Fix.Min(TransitionTime, transition + dt);
                AnimateTransform(transition); return;
            }
            // On each phase change, a break sound or the enter sound plays and the face switches
            // animation.
            if (cycle.Advance(dt))
            {
                if (cycle.Broken) AbilityAudio.Play("mirror-break", .45f);
                else AudioManager.Get().Play("magnetEnter");
                faceAnimator.beginAnimation(FaceAnimations.GetAnimation(cycle.Broken ? "ToExit" : "WidthLoop"));
            }
            visual.sprite = coloredBody[cycle.Broken ? 1 : 0];
            // A shake warns that the intact phase is about to end.
            float shake = !cycle.Broken && cycle.Elapsed > (Fix)2.5m
                ? .06f : 0f;
            // A gentle oscillation while intact; the broken mirror widens
            // steadily across its phase.
            float idle = Mathf.Sin((float)cycle.Elapsed * 7f) * .025f;
            // Broken width grows from 0.94 to 1.0 over the 2-long phase; intact width is 1 plus
            // the idle swing of up to 0.025.
            float width = cycle.Broken ? .94f + .06f * (float)(cycle.Elapsed / (Fix)2L) : 1f + idle;
            // Height is 2 minus width, so width 0.94 gives height 1.06. The shake adds 0.06 on two
            // sim ticks and subtracts it on the next two, and only after 2.5 of the 3-long intact
            // phase.
            visual.transform.localScale = new Vector3(width + (Updater.SimulationTicks % 4 < 2 ? shake : -shake), 2f - width, 1f);
        }

        /// <summary>
        /// Maps elapsed to t from 0 to 1. The first half shows the player's sprite and material,
        /// the second the recoloured mirror with the face. With d = |2t - 1|, scale runs from (1,
        /// 1) at the ends to (0.25, 1.25) at the midpoint. Entry counts t up and exit counts it
        /// down, so both play the same squash.
        /// </summary>
        private void AnimateTransform(Fix elapsed)
        {
            var t = Mathf.Clamp01((float)(elapsed / TransitionTime));
            visual.sprite = t < .5f ? info.EntrySprite : coloredBody[Broken ? 1 : 0];
            visual.sharedMaterial = t < .5f ? info.playerMaterial : MirrorPalette.Material;
            face.enabled = t >= .5f;
            var distance = Mathf.Abs(t * 2f - 1f);
            visual.transform.localScale = new Vector3(.25f + .75f * distance, 1.25f - .25f * distance, 1f);
        }

        private void LateUpdate()
        {
            // Returns until Awake has built the renderers, and after they are destroyed.
            if (visual == null || rootRenderer == null) return;
            // Copies the root renderer's colour onto both child renderers, then applies the
            // player's invisibility alpha to each.
            visual.color = face.color = rootRenderer.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, visual);
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, face);
        }

        /// <summary>
        /// Destroys every mirror that has entered the ability, including inactive ones, and empties
        /// Active. A null cycle marks the template and any copy never entered, and those are kept.
        /// </summary>
        internal static void ResetForLevel()
        {
            foreach (var mirror in Resources.FindObjectsOfTypeAll<MirrorAbility>())
            {
                if (mirror == null || mirror.cycle == null) continue;
                // Deactivate first so OnDisable drops the mirror from Active at once.
                mirror.gameObject.SetActive(false);
                // Unity destroys the object at the end of the frame; the earlier deactivation has
                // already taken it out of Active.
                UnityEngine.Object.Destroy(mirror.gameObject);
            }
            Active.Clear();
        }

        /// <summary>
        /// Re-adds only mirrors that have entered the ability and are not destroyed, so the
        /// template never joins Active.
        /// </summary>
        private void OnEnable() { if (cycle != null && !IsDestroyed && !Active.Contains(this)) Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }
        /// <summary>
        /// Leaves Active, sets gravity back to one and the radius to the stored radius times the
        /// current scale. It copies position, velocities, ground and facing into exitInfo and hands
        /// it to the Ability. Facing is right when the aim's x is zero or positive.
        /// </summary>
        public void ExitAbility(AbilityExitInfo exitInfo)
        {
            Active.Remove(this); body.rotation = Fix.Zero; AbilityAirControl.PrepareExit(physics, body);
            physics.gravity_modifier = Fix.One; physics.radius = normalRadius * player.Scale;
            exitInfo.groundedSpeed = physics.groundedSpeed; exitInfo.isGrounded = physics.IsGrounded();
            exitInfo.isFacingRight = direction.x >= Fix.Zero; exitInfo.position = body.position;
            exitInfo.selfImposedVelocity = body.selfImposedVelocity; exitInfo.externalVelocity = body.externalVelocity;
            exitInfo.currentlyAttachedGround = physics.getAttachedGround(); exitInfo.lastSprite = info.EntrySprite;
            exitInfo.groundedLocalPosition = physics.LocalPlatformPos; exitInfo.radius = physics.radius;
            ability.ExitAbility(exitInfo);
        }
    }

    /// <summary>Base beam, split, and reflection presentation.</summary>
    internal static class MirrorBeams
    {
        /// <summary>
        /// The origin, direction and length a beam segment was cut to in Split; StopAtMirror
        /// applies it only while the segment still starts and points the same way.
        /// </summary>
        struct Cap
        {
            internal Vec2 Origin;
            internal Vec2 Direction;
            internal Fix Distance;
        }

        /// <summary>
        /// A beam id and player id pair whose contact must not kill that player.
        /// </summary>
        struct ProtectedHit
        {
            internal int BeamId;
            internal int PlayerId;
        }

        static readonly Dictionary<int, Cap> caps = new Dictionary<int, Cap>();
        /// <summary>
        /// Two buffers swapped at the start of each Split: hits of the current update and of the
        /// one before.
        /// </summary>
        static List<ProtectedHit> protectedHits = new List<ProtectedHit>();
        static List<ProtectedHit> previousProtectedHits = new List<ProtectedHit>();

        internal static void Clear()
        {
            caps.Clear();
            protectedHits.Clear();
            previousProtectedHits.Clear();
        }

        /// <summary>
        /// Stops a beam that a mirror reflects from killing that mirror's own player.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCollision), "KillPlayerOnCollision")]
        static class ReflectedBeamContact
        {
            /// <summary>
            /// Returning false skips the original kill check and sets its result to false. The
            /// method returns early when both lists are empty, when the collider has no
            /// FixTransform, or when it is not a beam.
            /// </summary>
            static bool Prefix(PlayerCollision __instance, CollisionInformation collision, ref bool __result)
            {
                if (protectedHits.Count == 0 && previousProtectedHits.Count == 0 ||
                    collision.colliderPP.fixTrans == null) return true;
                var beam = collision.colliderPP.fixTrans.GetComponent<BeamObject>();
                if (beam == null) return true;
                var killedPlayer = __instance.GetPlayerId();
                foreach (var hit in protectedHits)
                    if (hit.BeamId == beam.beamId && hit.PlayerId == killedPlayer)
                    { __result = false; return false; }
                // A beam object that is already inactive may still report a
                // contact from the previous update; check that update's hits too.
                if (!beam.gameObject.activeInHierarchy)
                    foreach (var hit in previousProtectedHits)
                        if (hit.BeamId == beam.beamId && hit.PlayerId == killedPlayer)
                        { __result = false; return false; }
                return true;
            }
        }

        /// <summary>Vanilla adds the cone's extra end length to every beam object.</summary>
        [HarmonyPatch(typeof(BeamObject), "SetDimensions")]
        static class ExactMirrorEnd
        {
            /// <summary>
            /// Harmony passes __state from Prefix to Postfix; capped beams are sized with zero
            /// extra length so the drawn beam ends at the cap, and Postfix restores the saved
            /// value.
            /// </summary>
            static void Prefix(BeamObject __instance, int beamId, out Fix __state)
            {
                __state = __instance.extraLength;
                if (caps.ContainsKey(beamId)) __instance.extraLength = Fix.Zero;
            }

            static void Postfix(BeamObject __instance, Fix __state)
            {
                __instance.extraLength = __state;
            }
        }

        [HarmonyPatch(typeof(DetPhysics), "UpdateBeams")]
        static class Split
        {
            /// <summary>
            /// Rebuilds caps and protected hits, then returns early when no mirror or portal is
            /// active. Otherwise, for each beam present at the start, it follows up to four
            /// segments. Each segment finds the nearest of level hit, water line, mirror and
            /// portal, cuts the current segment there and appends the next one.
            /// </summary>
            static void Prefix(DetPhysics __instance, ref int ___beamsThisFrame, LayerMask ___beamHitMask,
                Fix ___maxBeamDistance)
            {
                caps.Clear();
                var retired = previousProtectedHits;
                previousProtectedHits = protectedHits;
                protectedHits = retired;
                protectedHits.Clear();
                if (MirrorAbility.Active.Count == 0 && PortalGate.Active.Count == 0) return;
                // The count is taken first, so children appended during the loop are not walked
                // again as sources.
                for (int count = ___beamsThisFrame, source = 0; source < count; source++)
                {
                    var body = __instance.beamBodies[source];
                    // Half of the beam's drawn width at its current age, used as the band for
                    // mirror and portal tests.
                    var half = __instance.beamWidth * body.scale * __instance.beamObjectPrefab.baseWidth01 *
                        __instance.beamWidthAnim.Evaluate(body.timePassed);
                    // Index of the segment whose length is set next; it moves to each appended
                    // child.
                    var previous = source;
                    // The mirror or portal a segment just left is excluded from the next search,
                    // so the new segment does not hit it again at once.
                    MirrorAbility previousMirror = null;
                    PortalGate previousPortal = null;
                    // Each beam is redirected at most three times.
                    for (var generation = 0; generation < 4; generation++)
                    {
                        var hit = __instance.RaycastToClosest(body.position, body.direction,
                            ___maxBeamDistance, ___beamHitMask);
                        var mirrorMaximum = (bool)hit
                            ? Fix.Min(___maxBeamDistance, hit.nearDist) : ___maxBeamDistance;
                        // When the level hit is a mirror's own body, the limit is pushed past it
                        // by Epsilon so the box test can still find that mirror.
                        if (hit.pp.fixTrans != null && hit.pp.fixTrans.GetComponent<MirrorAbility>() != null)
                            mirrorMaximum = Fix.Min(___maxBeamDistance,
                                mirrorMaximum + MirrorMath.Epsilon);
                        // Water is a beam wall; a beam that reaches it first
                        // bounces off its surface.
                        var waterDistance = ___maxBeamDistance;
                        // Only for downward beams above the water on non-Ball levels: from height
                        // 5 with water at 0 and direction y -0.5, the water is 10 away.
                        if (Constants.leveltype != LevelType.Ball &&
                            body.direction.y < -MirrorMath.Epsilon &&
                            body.position.y > Constants.WATER_HEIGHT)
                            waterDistance = (Constants.WATER_HEIGHT - body.position.y) / body.direction.y;
                        var hitWater = waterDistance < mirrorMaximum;
                        mirrorMaximum = Fix.Min(mirrorMaximum, waterDistance);
                        var reflectsOnMirror = MirrorHits.Find(body.position, body.direction, mirrorMaximum, half,
                            previousMirror, out var mirror, out var distance);
                        var passesPortal = PortalGate.Find(body.position, body.direction, mirrorMaximum, half,
                            previousPortal, out var portal, out var portalDistance);
                        // A portal wins only when no mirror is hit or the portal is nearer.
                        passesPortal = passesPortal && (!reflectsOnMirror || portalDistance < distance);
                        if (passesPortal)
                        {
                            distance = portalDistance;
                            reflectsOnMirror = false;
                        }
                        Vec2 reflected;
                        if (passesPortal)
                        {
                            reflected = body.direction;
                            portal.Pulse(false);
                            portal.Partner.Pulse(false);
                        }
                        else if (reflectsOnMirror)
                        {
                            reflected = mirror.AimDirection;
                            mirror.ReceiveBeam();
                        }
                        else
                        {
                            // A plain level hit ends the walk, as does a water hit with the beam
                            // within about 4.4 degrees of straight down.
                            if (!hitWater || Vec2.Dot(body.direction, Vec2.down) >= (Fix).997m) break;
                            var surfacePoint = body.position + body.direction * waterDistance;
                            reflected = new Vec2(body.direction.x, -body.direction.y);
                            RaycastInformation surfaceHit = __instance.RaycastToClosest(surfacePoint,
                                reflected, ___maxBeamDistance, ___beamHitMask);
                            var surfaceMaximum = (bool)surfaceHit
                                ? Fix.Min(___maxBeamDistance, surfaceHit.nearDist) : ___maxBeamDistance;
                            var surfaceMirrorFound = MirrorHits.Find(surfacePoint, reflected, surfaceMaximum, half,
                                out mirror, out var surfaceDistance);
                            var surfacePortalFound = PortalGate.Find(surfacePoint, reflected, surfaceMaximum, half,
                                null, out var surfacePortal, out var surfaceGateDistance);
                            // The water bounce happens only when the reflected ray meets a mirror
                            // or portal before the next level hit; otherwise the beam is left as
                            // the game computes it.
                            if (!surfaceMirrorFound && !surfacePortalFound) break;
                            distance = waterDistance;
                        }
                        // Recorded under the current id; the first pass uses the original beam's
                        // id.
                        caps[body.id] = new Cap { Origin = body.position, Direction = body.direction, Distance = distance };
                        // The incoming segment may reach the mirror's own player, so that player
                        // is protected from it.
                        if (reflectsOnMirror) protectedHits.Add(new ProtectedHit { BeamId = body.id, PlayerId = mirror.PlayerId });
                        __instance.beamBodies[previous].distance = distance;
                        // Stops at 32 beams per update or after three children, leaving the final
                        // cut segment in place.
                        if (___beamsThisFrame >= 32 || generation == 3) break;
                        // The next segment starts at the portal's output, at the mirror's exit
                        // point along its aim, or 0.1 off the water surface along the bounce.
                        body.position = passesPortal ? portal.Output(body.position + body.direction * distance, body.direction, half) :
                            reflectsOnMirror ? mirror.OutgoingOrigin : body.position + body.direction * distance + reflected * (Fix).1m;
                        body.direction = reflected;
                        previousMirror = reflectsOnMirror ? mirror : null;
                        previousPortal = passesPortal ? portal.Partner : null;
                        body.ground = null;
                        // Child beams get ids of their own so their caps stay apart.
                        body.id = 1000000000 + source * 8 + generation;
                        // The outgoing segment starts at the mirror, so its player is protected
                        // from it too.
                        if (reflectsOnMirror) protectedHits.Add(new ProtectedHit { BeamId = body.id, PlayerId = mirror.PlayerId });
                        previous = __instance.AddBeamBody(body);
                    }
                }
            }
        }

        /// <summary>Shortens a capped beam to the length it was given when split.</summary>
        [HarmonyPatch(typeof(DetPhysics), "RaycastBeam", new Type[] { typeof(int) })]
        static class StopAtMirror
        {
            // Runs after the game raycasts a beam. If the beam has a cap and still matches its
            // origin and direction, its length is clamped to the cap. The game's own reflection
            // data is cleared so that beam does not continue past the mirror.
            static void Postfix(DetPhysics __instance, int ind, bool[] ___beamIsReflected,
                Fix[] ___beamReflectionDistance, FixTransform[] ___beamRaycastHitRRs)
            {
                Cap cap;
                var body = __instance.beamBodies[ind];
                if (!caps.TryGetValue(body.id, out cap) || body.position != cap.Origin || body.direction != cap.Direction)
                    return;
                __instance.beamBodies[ind].distance = Fix.Min(body.distance, cap.Distance);
                ___beamIsReflected[ind] = false;
                ___beamReflectionDistance[ind] = Fix.Zero;
                ___beamRaycastHitRRs[ind] = null;
            }
        }
    }

    internal static class MirrorHits
    {
        internal static bool Find(Vec2 origin, Vec2 direction, Fix maxDistance,
            out MirrorAbility mirror, out Fix distance)
        {
            return Find(origin, direction, maxDistance, Fix.Zero, out mirror, out distance);
        }

        internal static bool Find(Vec2 origin, Vec2 direction, Fix maxDistance, Fix halfWidth,
            out MirrorAbility mirror, out Fix distance)
        {
            return Find(origin, direction, maxDistance, halfWidth, (MirrorAbility)null,
                out mirror, out distance);
        }

        /// <summary>
        /// Returns the nearest active, intact, fully transformed mirror other than previous. Each
        /// successful test lowers the limit passed to the next one, so only nearer mirrors replace
        /// the current choice and a tie keeps the first. With no hit, distance stays maxDistance
        /// and the result is false.
        /// </summary>
        internal static bool Find(Vec2 origin, Vec2 direction, Fix maxDistance, Fix halfWidth,
            MirrorAbility previous, out MirrorAbility mirror, out Fix distance)
        {
            mirror = null; distance = maxDistance;
            foreach (var candidate in MirrorAbility.Active)
            {
                if (candidate == null || candidate == previous || candidate.IsDestroyed ||
                    !candidate.isActiveAndEnabled || !candidate.Reflecting) continue;
                if (MirrorMath.HitBody(origin, direction, candidate.Center,
                    candidate.BodyRight, candidate.BodyExtents, distance, halfWidth, out var candidateDistance))
                { distance = candidateDistance; mirror = candidate; }
            }
            return mirror != null;
        }
    }
}
