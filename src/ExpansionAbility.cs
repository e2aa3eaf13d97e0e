/*
 * Runs one transformed ability for a player, built from a template object and driven per
 * simulation tick through four phases: Enter, Aim, Action and Recover. CreatePrefab clones a base
 * ability object into an inactive template, Awake builds the child renderers, and OnEnterAbility
 * resets per-use state and picks the starting aim. UpdateSim then advances the phases by kind,
 * with separate loops for traverse, chameleon and roulette, and Act fires the kind's effect once.
 * ExitAbility packs physics state back into the Ability, with later roulette or chameleon
 * follow-up. A shared static Active list holds entered instances until they exit, are disabled or
 * are cleared by ResetForLevel.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplArsenal {
    /// <summary>
    /// One component serves every ExpansionKind. Kind is assigned by CreatePrefab before the object
    /// is first activated, and almost every method branches on it.
    /// </summary>
    public sealed class ExpansionAbility : MonoUpdatable, IAbilityComponent {
        /// <summary>
        /// Entered, non-exiting instances. Entries are added in OnEnterAbility and OnEnable, with
        /// Contains guarding against duplicates. They are removed in ExitAbility and OnDisable, and
        /// the list is emptied in ResetForLevel.
        /// </summary>
        internal static readonly List<ExpansionAbility> Active = new List<ExpansionAbility>();
        /// <summary>
        /// Change resets elapsed, so every timing threshold in UpdateSim is measured from the start
        /// of the current phase, not from entry.
        /// </summary>
        private enum Phase { Enter, Aim, Action, Recover }
        public ExpansionKind Kind;
        /// <summary>
        /// Bodies already reflected during this use, so a single golf swing reverses each
        /// projectile at most once. It is cleared in OnEnterAbility.
        /// </summary>
        private readonly HashSet<BoplBody> parried = new HashSet<BoplBody>();
        private Ability ability;
        private PlayerBody body;
        private PlayerPhysics physics;
        private SpriteRenderer root;
        private SpriteRenderer visual;
        private SpriteRenderer[] tunnelTrail;
        private SpriteAnimator itemCaster;
        private SpriteRenderer heldItem;
        private Sprite[] frames;
        private PlayerInfo info;
        private Player player;
        /// <summary>
        /// Normalized and non-zero after OnEnterAbility. Non-item kinds derive body.up from it, and
        /// ExitAbility uses its x sign for facing.
        /// </summary>
        private Vec2 aim;
        /// <summary>
        /// Player-adjusted time since the last Change. Roulette and chameleon never call Change, so
        /// for them it is time since entry.
        /// </summary>
        private Fix elapsed;
        /// <summary>
        /// Set to one on entry and written back to physics.gravity_modifier in ExitAbility.
        /// </summary>
        private Fix normalGravity;
        /// <summary>
        /// Seconds the ability button stayed down for charged kinds. Glue is capped at 1.2, while
        /// the other kinds are uncapped here.
        /// </summary>
        private Fix throwCharge;
        private bool throwReleased;
        private GameObject throwMeter;
        private SpriteRenderer[] throwMeterSprites;
        private Phase phase;
        /// <summary>
        /// acted makes Act fire once per use. exiting makes ExitAbility run once and stops
        /// UpdateSim afterwards.
        /// </summary>
        private bool acted, exiting;
        /// <summary>
        /// The last BounceBall batted by Swing. DeflectsStone reports only this stone, and only
        /// until exit.
        /// </summary>
        private BounceBall struckStone;
        /// <summary>
        /// Set only when the chameleon spin reaches 0.45 seconds; ExitAbility then starts
        /// ChameleonState if the player survived.
        /// </summary>
        private bool copyAfterExit;
        /// <summary>
        /// Up vector held during the traverse recover idle. It is first taken from the body on
        /// entry, then from the finished traversal.
        /// </summary>
        private Vec2 traversalUp;
        private PhaseTraversal traversal;
        private SlimeController disguiseTarget;
        private AbilityRoulette roulette;
        private SpriteRenderer rouletteHand;

        public bool Traversing => traversal != null && traversal.Active;
        public Fix TraversalProgress => traversal == null ? Fix.Zero : traversal.Progress;
        /// <summary>
        /// True for the single stone this instance batted, and false once exiting is set.
        /// </summary>
        internal bool DeflectsStone(BounceBall stone) =>
            !exiting && stone != null && stone == struckStone;
        /// <summary>
        /// The parry window covers the first 0.18 seconds of golf Action. Action itself lasts 0.22
        /// seconds, so at elapsed 0.2 the swing is still playing but no longer parries.
        /// </summary>
        public bool Parrying => Kind == ExpansionKind.Golf && phase == Phase.Action && elapsed <=
            (Fix)0.18m && !exiting;
        public Vec2 AimDirection => aim;

        /// <summary>
        /// Kinds whose power comes from how long the button is held. They get the throw meter, and
        /// they leave Aim on the latched release rather than on the button state.
        /// </summary>
        private bool ChargesShot => Kind == ExpansionKind.Molotov || Kind == ExpansionKind.Glue ||
            Kind == ExpansionKind.Cake;
        /// <summary>
        /// These kinds play the throw animations on itemCaster, show heldItem and follow the item
        /// branch of UpdateSim.
        /// </summary>
        private bool IsItemAbility => Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan ||
            Kind == ExpansionKind.Molotov || Kind == ExpansionKind.Balloon ||
            Kind == ExpansionKind.Cake;

        /// <summary>
        /// Clones an existing ability object into a detached, inactive template configured for one
        /// kind.
        /// </summary>
        internal static GameObject CreatePrefab(MagnetGun source, ExpansionKind kind) {
            // Instantiating under an inactive holder keeps the clone's components from waking
            // while it is being stripped and configured.
            var hold = new GameObject("Shift transformation template staging");
            hold.SetActive(false);
            // Traverse is cloned from the push source and every other kind from the given magnet
            // gun, so the clone keeps that object's physics, body and Ability components.
            var motion = kind == ExpansionKind.Traverse
                ? ExpansionCatalog.PushSource.gameObject
                : source.gameObject;
            var instance = UnityEngine.Object.Instantiate(motion, hold.transform);
            instance.SetActive(false);
            // Removing the source's own behaviour component leaves ExpansionAbility as the only
            // logic driving the clone.
            if (kind == ExpansionKind.Traverse)
                UnityEngine.Object.DestroyImmediate(instance.GetComponent<ControlPlatform>());
            else
                UnityEngine.Object.DestroyImmediate(instance.GetComponent<MagnetGun>());
            // DestroyImmediate removes a child at once and shifts later indices, so the loop walks
            // from the last child down.
            for (int i = instance.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(
                    instance.transform.GetChild(i).gameObject);
            // The cloned animator is switched off; all drawing goes through the child renderers
            // that Awake creates.
            instance.GetComponent<SpriteAnimator>().enabled = false;
            AbilityAirControl.Configure(instance.GetComponent<PlayerPhysics>());
            var ability = instance.GetComponent<Ability>();
            ability.Cooldown = ExpansionCatalog.Cooldown(kind);
            ability.KillPlayersOnContact = false;
            ability.cooldownStoppedDuringTimeStop = true;
            // Mine, Fan and Traverse can only be cast on the ground. Act for Mine and Fan also
            // needs a ground to place on.
            ability.OnlyCastableOnGround = kind == ExpansionKind.Mine ||
                kind == ExpansionKind.Fan || kind == ExpansionKind.Traverse;

            // The object is still inactive here, so Awake has not run yet and will see this Kind
            // when the instance is activated.
            var action = instance.AddComponent<ExpansionAbility>();
            action.Kind = kind;
            action.HierarchyNumber = kind == ExpansionKind.Traverse ?
                ExpansionCatalog.PushSource.HierarchyNumber : source.HierarchyNumber;
            instance.name = "Bopl Shift " + ExpansionCatalog.Names[(int)kind];
            // The template is detached before the holder is destroyed. It must be a root object
            // for DontDestroyOnLoad, and it keeps DontSave until OnEnterAbility clears the flags.
            instance.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(instance);
            instance.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.Destroy(hold);
            return instance;
        }
        /// <summary>
        /// Builds the per-instance child renderers once. Sprites, materials and transforms for each
        /// use are set later in OnEnterAbility and the update methods.
        /// </summary>
        private void Awake() {
            Updater.RegisterUpdatable(this);
            ability = GetComponent<Ability>();
            body = GetComponent<PlayerBody>();
            physics = GetComponent<PlayerPhysics>();
            root = GetComponent<SpriteRenderer>();
            // Because this runs at first activation, Kind already holds the value set by
            // CreatePrefab.
            var display = new GameObject("Shift animated " + Kind + " body");
            display.transform.SetParent(transform, false);
            visual = display.AddComponent<SpriteRenderer>();
            visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            visual.sortingLayerID = root.sortingLayerID;
            visual.sortingOrder = root.sortingOrder;
            // itemCaster animates the visual renderer. It starts disabled and is enabled only for
            // item and roulette kinds on entry.
            itemCaster = display.AddComponent<SpriteAnimator>();
            itemCaster.HierarchyNumber = HierarchyNumber + 1;
            itemCaster.AlwaysStopDuringTimeStop = true;
            itemCaster.enabled = false;
            // The carried item is sorted two above the root layer order, so it draws over the
            // body.
            var held = new GameObject("Shift carried independent item");
            held.transform.SetParent(transform, false);
            heldItem = held.AddComponent<SpriteRenderer>();
            heldItem.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            heldItem.sortingLayerID = root.sortingLayerID;
            heldItem.sortingOrder = root.sortingOrder + 2;
            heldItem.enabled = false;
            // The raised hand is sorted one below the root, behind the body, and stays hidden
            // until UpdateRoulette shows it.
            if (Kind == ExpansionKind.Roulette) {
                var raised = new GameObject("Edited idle raised palm");
                raised.transform.SetParent(transform, false);
                rouletteHand = raised.AddComponent<SpriteRenderer>();
                rouletteHand.sortingLayerID = root.sortingLayerID;
                rouletteHand.sortingOrder = root.sortingOrder - 1;
                rouletteHand.enabled = false;
            }
            // The meter copies the first child of ThrowSource, keeping its local offset, sprite,
            // material, color and sorting. It is hidden until entry.
            if (ChargesShot) {
                var meterSource =
                    ExpansionCatalog.ThrowSource.transform.GetChild(0);
                var meterRenderer = meterSource.GetComponent<SpriteRenderer>();
                throwMeter = new GameObject("Shift native throw strength");
                throwMeter.transform.SetParent(transform, false);
                throwMeter.transform.localPosition = meterSource.localPosition;
                var meterSprite = throwMeter.AddComponent<SpriteRenderer>();
                meterSprite.sprite = meterRenderer.sprite;
                meterSprite.sharedMaterial = meterRenderer.sharedMaterial;
                meterSprite.color = meterRenderer.color;
                meterSprite.sortingLayerID = meterRenderer.sortingLayerID;
                meterSprite.sortingOrder = meterRenderer.sortingOrder;
                throwMeterSprites = new[] { meterSprite };
                throwMeter.SetActive(false);
            }
            // Three trail pieces copy the drill trail sources. Position and rotation are
            // re-expressed relative to DrillSource, so each piece keeps the same offset from this
            // body that it had from the drill.
            if (Kind == ExpansionKind.Traverse) {
                tunnelTrail = new SpriteRenderer[3];
                for (int i = 0; i < tunnelTrail.Length; i++) {
                    var source = ExpansionCatalog.TraverseTrailSources[i];
                    var piece = new GameObject("Native drill trail " + i);
                    piece.layer = source.gameObject.layer;
                    piece.transform.SetParent(transform, false);
                    piece.transform.localPosition = ExpansionCatalog.DrillSource.transform
                        .InverseTransformPoint(source.transform.position);
                    piece.transform.localRotation = Quaternion.Inverse(
                        ExpansionCatalog.DrillSource.transform.rotation) *
                        source.transform.rotation;
                    // Each local scale is the trail's world scale divided by the drill's. For
                    // example, a trail at 2 under a drill at 0.5 gives a local scale of 4.
                    var drillScale = ExpansionCatalog.DrillSource.transform.lossyScale;
                    var trailScale = source.transform.lossyScale;
                    piece.transform.localScale = new Vector3(
                        trailScale.x / drillScale.x, trailScale.y / drillScale.y, 1f);
                    var renderer = piece.AddComponent<SpriteRenderer>();
                    tunnelTrail[i] = renderer;
                    renderer.sprite = source.sprite;
                    renderer.sharedMaterial = source.sharedMaterial;
                    renderer.sortingLayerID = source.sortingLayerID;
                    renderer.sortingOrder = source.sortingOrder;
                    renderer.enabled = false;
                }
            }
        }
        public override void Init() { }
        public void OnScaleChanged(Fix multiplier) { }
        /// <summary>
        /// Resets every per-use field, so nothing from an earlier entry carries into this one.
        /// </summary>
        public void OnEnterAbility() {
            // Clears the DontSave flag and moves a root object out of the DontDestroyOnLoad scene
            // into the active scene, so it belongs to the level again.
            gameObject.hideFlags = HideFlags.None;
            if (transform.parent == null)
                SceneManager.MoveGameObjectToScene(gameObject,
                    SceneManager.GetActiveScene());
            info = ability.GetPlayerInfo();
            player = PlayerHandler.Get().GetPlayer(info.playerId);
            physics.SyncPhysicsTo(info);
            normalGravity = Fix.One;
            AbilityAirControl.Enter(physics, body, info);
            root.enabled = false;
            // Chameleon and Roulette have no catalog art and draw the player's own sprite. For
            // them frames is null, and EntrySprite is used instead.
            frames = Kind == ExpansionKind.Chameleon || Kind == ExpansionKind.Roulette ?
                null : ExpansionCatalog.Art(Kind).ForPlayer(info.playerMaterial);
            visual.sprite = frames == null ? info.EntrySprite : frames[0];
            visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            visual.transform.localScale = Vector3.one;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            exiting = acted = copyAfterExit = false;
            struckStone = null;
            phase = Phase.Enter;
            elapsed = Fix.Zero;
            parried.Clear();
            traversal = null;
            disguiseTarget = null;
            // Each roulette entry builds a new AbilityRoulette and shows the idle animation in the
            // player's material, mirrored to the facing side.
            roulette = Kind == ExpansionKind.Roulette ?
                new AbilityRoulette(ExpansionCatalog.Catalog) : null;
            if (roulette != null) {
                visual.sharedMaterial = info.playerMaterial;
                itemCaster.enabled = true;
                itemCaster.beginAnimation(info.slimeController.animData.GetAnimation("idle"));
                visual.transform.localScale = new Vector3(
                    info.isFacingRight ? 1 : -1, 1, 1);
                rouletteHand.sharedMaterial = info.playerMaterial;
                rouletteHand.enabled = false;
            }
            throwCharge = Fix.Zero;
            throwReleased = false;
            // The meter is shown at entry; afterwards LateUpdate shows it only during Enter and
            // Aim.
            if (throwMeter != null) throwMeter.SetActive(true);
            visual.flipX = false;
            // Traverse stores the current up and zeroes the grounded speed and both velocities, so
            // the body does not drift before PhaseTraversal takes over.
            if (Kind == ExpansionKind.Traverse) {
                traversalUp = body.up;
                physics.groundedSpeed = Fix.Zero;
                body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
                visual.sharedMaterial = info.playerMaterial;
                visual.sprite = info.EntrySprite;
            }
            // The target is chosen once at entry. If there is none, the spiral uses the player's
            // own material for both sides.
            if (Kind == ExpansionKind.Chameleon) {
                disguiseTarget = ChameleonState.SelectTarget(info.slimeController);
                visual.sprite = info.EntrySprite;
                visual.sharedMaterial = info.playerMaterial;
                ChameleonSpiral.Show(transform, player, info.playerMaterial,
                    disguiseTarget == null ? info.playerMaterial :
                    disguiseTarget.GetPlayerMaterial(), false);
            }

            // Item kinds start the ground or air enter throw animation. The first art frame is
            // held beside the body, scaled 0.55 for Molotov and 0.35 for the others.
            if (IsItemAbility) {
                visual.sharedMaterial = info.playerMaterial;
                itemCaster.enabled = true;
                itemCaster.beginAnimation(
                    ExpansionCatalog.ThrowAnimations.GetAnimation(
                        info.isGrounded ? "gEnter" : "aEnter"));
                heldItem.sprite = frames[0];
                heldItem.enabled = true;
                heldItem.transform.localScale = Vector3.one *
                    (Kind == ExpansionKind.Molotov ? .55f : .35f);
                heldItem.transform.localPosition = new Vector3(1.2f, .2f, 0f);
            }

            // Aim fallback runs in order: stick if beyond the deadzone, else the forward vector,
            // else right, then it is normalized. A barely tilted stick therefore aims forward.
            aim = player.AimVector();
            if (Vec2.Magnitude(aim) <= Constants.DEADZONE) aim = info.forwardsVector;
            if (aim == Vec2.zero) aim = Vec2.right;
            aim = Vec2.NormalizedSafe(aim);
            if (!Active.Contains(this)) Active.Add(this);
            // Chameleon has its own sound, while item kinds and Traverse play nothing at entry.
            if (Kind == ExpansionKind.Chameleon)
                AbilityAudio.Play("chameleon-twist", .55f);
            else if (!IsItemAbility && Kind != ExpansionKind.Traverse)
                AudioManager.Get().Play("transform3");
            // Mine and Fan skip Enter and Aim and act on the first frame. Because they are item
            // kinds, Change also starts their exit throw animation.
            if (Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan) {
                Change(Phase.Action);
                acted = true;
                heldItem.enabled = false;
                Act();
            } else if (Kind == ExpansionKind.Traverse) {
                Change(Phase.Action);
                acted = true;
                traversal = PhaseTraversal.Start(body, physics);
                if (traversal == null) Change(Phase.Recover);
            }
        }
        /// <summary>
        /// Phase timing uses the player-specific delta, while physics steps receive the raw
        /// simDeltaTime. A zero or negative delta freezes this instance for the tick.
        /// </summary>
        public override void UpdateSim(Fix simDeltaTime) {
            if (exiting || player == null) return;
            Fix delta = GameTime.FixedDeltaTime(player.Id, simDeltaTime);
            if (delta <= Fix.Zero) return;
            elapsed += delta;
            // Traverse, Chameleon and Roulette run their own loops and never reach the shared
            // phase logic below.
            if (Kind == ExpansionKind.Traverse) { UpdateTraversal(simDeltaTime, delta); return; }
            if (Kind == ExpansionKind.Chameleon) { UpdateChameleon(simDeltaTime); return; }
            if (Kind == ExpansionKind.Roulette) { UpdateRoulette(simDeltaTime, delta); return; }
            // The stick steers the aim during Enter and Aim. For charged kinds, aim is frozen once
            // release is latched, so the throw keeps the direction held at release.
            if (phase == Phase.Enter || phase == Phase.Aim) {
                if (!ChargesShot || !throwReleased) {
                    var newAim = player.AimVector();
                    if (Vec2.Magnitude(newAim) > Constants.DEADZONE)
                        aim = Vec2.NormalizedSafe(newAim);
                }
                // Each held tick adds delta to the charge, and the first tick without the button
                // latches throwReleased for good. Glue held for 1.5 seconds stops at 1.2.
                if (ChargesShot && !throwReleased) {
                    if (player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012))
                        throwCharge = Kind == ExpansionKind.Glue ?
                            Fix.Min((Fix)1.2m, throwCharge + delta) : throwCharge + delta;
                    else throwReleased = true;
                }
            }
            AbilityAirControl.Step(physics, body, simDeltaTime, phase == Phase.Enter || phase == Phase.Aim);
            // The body's up is the aim turned 90 degrees counter-clockwise. Aim (1,0) gives up
            // (0,1), and aim (0,1) gives up (-1,0). Collider positions are refreshed after the
            // turn.
            if (!IsItemAbility) body.up = new Vec2(-aim.y, aim.x);
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();

            // The held item sits 1.3 units to the aim side and bobs by 0.08.
            if (IsItemAbility) {
                heldItem.transform.localPosition = new Vector3(
                    aim.x < Fix.Zero ? -1.3f : 1.3f,
                    .3f + Mathf.Sin((float)elapsed * 6f) * .08f, 0f);
                // Enter lasts 0.2 seconds, and Aim lasts until release or button-up. Action acts
                // after 0.08 seconds and moves to Recover after 0.3. Recover exits after 0.15.
                if (phase == Phase.Enter && elapsed >= (Fix)0.2m) Change(Phase.Aim);
                else if (phase == Phase.Aim && (ChargesShot ? throwReleased :
                    !player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)))
                    Change(Phase.Action);
                else if (phase == Phase.Action) {
                    if (!acted && elapsed > (Fix)0.08m) {
                        acted = true;
                        heldItem.enabled = false;
                        Act();
                    }
                    if (elapsed > (Fix)0.3m) Change(Phase.Recover);
                } else if (phase == Phase.Recover && elapsed > (Fix)0.15m)
                    ExitAbility(new AbilityExitInfo());
                return;
            }
            // The non-item Enter is a 0.15 second morph that swaps from the player sprite to frame
            // 0 halfway. At t 0.5 the scale is (0.7, 1.1).
            if (phase == Phase.Enter) {
                float t = Mathf.Clamp01((float)(elapsed / (Fix)0.15m));
                visual.sprite = t < .5f ? info.EntrySprite : frames[0];
                visual.sharedMaterial = t < .5f ? info.playerMaterial :
                    ExpansionCatalog.SpriteMaterial;
                visual.transform.localScale = new Vector3(
                    .4f + t * .6f, 1.2f - t * .2f, 1f);
                if (elapsed >= (Fix)0.15m) Change(Phase.Aim);
            } else if (phase == Phase.Aim) {
                visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
                // Ice and Glue show frame 0 and the other kinds frame 1. Gravity rays alternate
                // frames 0 and 1 every 20 simulation ticks.
                visual.sprite = frames[(Kind == ExpansionKind.Ice ||
                    Kind == ExpansionKind.Glue) ? 0 : (IsGravityRay ?
                    (int)(Updater.SimulationTicks / 20 % 2) : 1)];
                visual.transform.localScale = Vector3.one;
                // Glue leaves Aim on the latched release, while the other kinds leave it when the
                // button is up.
                if ((Kind == ExpansionKind.Glue ? throwReleased :
                    !player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)))
                    Change(Phase.Action);
            } else if (phase == Phase.Action) {
                // Glue shows frame 1 for its first 0.08 seconds, and every kind otherwise shows
                // frame 2. The sprite lunges forward along a sine, peaking at 0.5 units after 0.1
                // seconds, while the squash eases back to 1.
                visual.sprite = frames[(Kind == ExpansionKind.Glue &&
                    elapsed < (Fix)0.08m) ? 1 : 2];
                float t = Mathf.Clamp01((float)(elapsed / (Fix)0.2m));
                visual.transform.localPosition = new Vector3(
                    Mathf.Sin(t * Mathf.PI) * .5f, 0f, 0f);
                visual.transform.localScale = new Vector3(
                    1f + .18f * (1f - t), 1f - .12f * (1f - t), 1f);
                // Act fires on the first Action tick only.
                if (!acted) { acted = true; Act(); }
                // While the parry window is open, every updatable parry target is offered to
                // TryParry on each tick, and TryParry does the detailed filtering.
                if (Parrying) foreach (var updatable in Updater.updatables) {
                    var other = updatable as BoplBody;
                    if (ExpansionActors.IsParryTarget(other)) TryParry(other);
                }
                if (elapsed >= (Fix)0.22m) Change(Phase.Recover);
            } else {
                float t = Mathf.Clamp01((float)(elapsed / (Fix)0.18m));
                visual.sprite = t < .65f ? frames[3] : info.EntrySprite;
                visual.sharedMaterial = t < .65f ? ExpansionCatalog.SpriteMaterial : info.playerMaterial;
                visual.transform.localPosition *= .7f;
                visual.transform.localScale = new Vector3(
                    1f - t * .25f, 1f + t * .15f, 1f);
                if (elapsed >= (Fix)0.18m) ExitAbility(new AbilityExitInfo());
            }
        }
        private bool IsGravityRay => Kind == ExpansionKind.GravityFlip
            || Kind == ExpansionKind.ZeroGravity;
        /// <summary>
        /// While the button is held, the roulette advances and the raised hand cycles six frames at
        /// eight per second. At elapsed 0.5 it shows frame 4. Releasing after 0.12 seconds exits,
        /// and ExitAbility then calls Replace.
        /// </summary>
        private void UpdateRoulette(Fix simDeltaTime, Fix delta) {
            AbilityAirControl.Step(physics, body, simDeltaTime, true);
            // In the air the body is held upright, since no aim rotation applies to this kind.
            if (!physics.IsGrounded()) body.up = Vec2.up;
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
            var held = player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012);
            if (held) roulette.Advance(delta);
            float side = info.isFacingRight ? 1 : -1;
            visual.sharedMaterial = info.playerMaterial;
            visual.transform.localScale = new Vector3(side, 1f, 1f);
            rouletteHand.sprite = ExpansionCatalog.Art(Kind)
                .Frames[(int)((long)(elapsed * (Fix)8L) % 6L)];
            rouletteHand.enabled = true;
            rouletteHand.transform.localPosition = new Vector3(side * .65f, -.05f, 0f);
            rouletteHand.transform.localScale = new Vector3(side, 1f, 1f);
            heldItem.sprite = roulette.Current.sprite;
            heldItem.enabled = true;
            float bob = Mathf.Sin((float)elapsed * 5f) * .05f;
            heldItem.transform.localPosition = new Vector3(
                side * 1.22f, 2.35f + bob, 0f);
            // The shown item is scaled so its larger side is 2.4 units. A sprite 1.2 units wide
            // gets scale 2.
            float size = 2.4f / Mathf.Max(
                heldItem.sprite.bounds.size.x, heldItem.sprite.bounds.size.y);
            heldItem.transform.localScale = Vector3.one * size;
            if (elapsed >= (Fix)0.12m && !held) {
                heldItem.enabled = false;
                ExitAbility(new AbilityExitInfo());
            }
        }
        /// <summary>
        /// Runs a 0.45 second spin. Width pinches to 0.2 at the midpoint, and from halfway the
        /// sprite takes the target's material if the target still exists. At the end the disguise
        /// is queued for after exit.
        /// </summary>
        private void UpdateChameleon(Fix simDeltaTime) {
            AbilityAirControl.Step(physics, body, simDeltaTime, true);
            if (!physics.IsGrounded()) body.up = Vec2.up;
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
            float t = Mathf.Clamp01((float)(elapsed / (Fix)0.45m));
            float pulse = Mathf.Sin(t * Mathf.PI);
            visual.sprite = info.EntrySprite;
            visual.sharedMaterial = t >= .5f && disguiseTarget != null &&
                !disguiseTarget.IsDestroyed ?
                disguiseTarget.GetPlayerMaterial() : info.playerMaterial;
            visual.transform.localScale = new Vector3(
                1f - pulse * .8f, 1f + pulse * .18f, 1f);
            visual.transform.localRotation = Quaternion.Euler(0f, 0f, t * 360f);
            if (elapsed >= (Fix)0.45m) {
                copyAfterExit = true; ExitAbility(new AbilityExitInfo());
            }
        }
        /// <summary>
        /// While the traversal is active, it is advanced by the player delta and the body follows
        /// its up vector, with the transform rotated to match the body's rotation converted from
        /// radians to degrees.
        /// </summary>
        private void UpdateTraversal(Fix simDeltaTime, Fix delta) {
            if (traversal != null && traversal.Active) {
                bool finished = traversal.Advance(delta);
                body.up = traversal.Up;
                transform.rotation = Quaternion.Euler(0f, 0f,
                    (float)body.rotation * Mathf.Rad2Deg);
                visual.sprite = info.EntrySprite;
                visual.sharedMaterial = info.playerMaterial;
                visual.transform.localScale = new Vector3(.8f, 1.15f, 1f);
                // An unsafe finish exits as an environmental death. A safe finish refreshes the
                // colliders and enters Recover.
                if (finished) {
                    traversalUp = traversal.Up;
                    if (!traversal.Safe) {
                        ExitAbility(new AbilityExitInfo {
                            isDead = true, killerId = Constants.ENVIRONMENTAL_PLAYER_ID
                        });
                        return;
                    }
                    GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
                    Change(Phase.Recover);
                }
            } else {
                AbilityAirControl.Step(physics, body, simDeltaTime, false);
                body.up = traversalUp;
                GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
                visual.sharedMaterial = info.playerMaterial;
                var frame = ExpansionCatalog.PushAnimations
                    .GetAnimation("groundPositions")[6];
                visual.sprite = frame.sprite;
                visual.flipX = frame.frameDuration < 0;
                float idle = Mathf.Sin((float)elapsed * 7f) * .015f;
                visual.transform.localScale = new Vector3(1f + idle, 1f - idle, 1f);
                if (elapsed >= (Fix)0.18m) ExitAbility(new AbilityExitInfo());
            }
        }
        /// <summary>
        /// Resets elapsed for the new phase. Item kinds switch to the loop animation for Aim and to
        /// the exit animation for any other phase, while other kinds only reset timing.
        /// </summary>
        private void Change(Phase next) {
            phase = next;
            elapsed = Fix.Zero;
            if (Kind == ExpansionKind.Traverse) return;
            if (IsItemAbility)
                itemCaster.beginAnimation(ExpansionCatalog.ThrowAnimations.GetAnimation(
                    next == Phase.Aim ? (info.isGrounded ? "gLoop" : "aLoop") :
                    (info.isGrounded ? "gExit" : "aExit")));
        }
        /// <summary>
        /// Dispatches the kind's effect, with each special case returning early. Spawn offsets are
        /// scaled by player.Scale: 2.3 for gravity rays and 2.5 for shots.
        /// </summary>
        private void Act() {
            if (IsGravityRay) {
                GravityRay.Fire(Kind, player.Id,
                    body.position + aim * (Fix)2.3m * player.Scale,
                    aim, player.Scale);
                return;
            }
            // Cake speed comes from the hold time through the ThrowSource force curve, using the
            // item prefab's starting mass.
            if (Kind == ExpansionKind.Cake) {
                var speed = ExpansionMath.ThrowSpeed(throwCharge,
                    ExpansionCatalog.ThrowSource.ThrowForceGainSpeed,
                    ExpansionCatalog.ThrowSource.minThrowForce,
                    ExpansionCatalog.ThrowSource.maxThrowForce,
                    ExpansionCatalog.ThrowSource.ItemPrefab.StartingMass);
                CakeProjectile.Fire(player.Id,
                    body.position + aim * (Fix)2.5m * player.Scale,
                    aim * speed, player.Scale);
                AudioManager.Get().Play("throwSmallItem");
                return;
            }
            // Glue receives the raw hold time, at most 1.2, rather than a converted speed.
            if (Kind == ExpansionKind.Glue) {
                GlueBlob.FireCharged(player.Id, body.position + aim *
                    (Fix)2.5m * player.Scale, aim, player.Scale, throwCharge);
                AbilityAudio.Play("hand-grab", .4f, 1.3f);
                return;
            }
            if (Kind == ExpansionKind.Balloon) {
                var slime = BalloonAttachment.FindWearer(info.slimeController,
                    body.position);
                BalloonAttachment.Create(slime, player.Id, player.Scale);
                return;
            }
            if (Kind == ExpansionKind.Baseball) { Swing(); return; }
            // Golf only plays its swing here. Reflection happens through TryParry while the parry
            // window is open.
            if (Kind == ExpansionKind.Golf) {
                AbilityAudio.Play("bat-swing", .4f, 1.2f);
                ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2L,
                    .9f, (Fix)0.22m, Vec2.zero, 0f);
                return;
            }
            // Mine and Fan use the current ground when grounded, otherwise the last attached
            // ground from info. Nothing is placed if that ground is null or destroyed.
            if (Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan) {
                var ground = physics.IsGrounded() ? physics.getAttachedGround() :
                    info.currentlyAttachedGround;
                if (ground != null && !ground.IsDestroyed)
                    PlacedGadget.Place(Kind, player.Id, ground, body.position, aim,
                        player.Scale, info.playerMaterial, true);
                return;
            }
            // The remaining kinds go to ExpansionShot. Only Molotov passes a charged speed, and
            // the others pass zero.
            var charged = Kind == ExpansionKind.Molotov ? ExpansionMath.ThrowSpeed(
                throwCharge, ExpansionCatalog.ThrowSource.ThrowForceGainSpeed,
                ExpansionCatalog.ThrowSource.minThrowForce,
                ExpansionCatalog.ThrowSource.maxThrowForce,
                ExpansionCatalog.ThrowSource.ItemPrefab.StartingMass) : Fix.Zero;
            ExpansionShot.Fire(Kind, info.slimeController, body.position +
                aim * (Fix)2.5m * player.Scale, aim, player.Scale, charged);
            ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2.5m * player.Scale,
                .4f, (Fix)0.2m, aim * (Fix)2L, 90f);
            if (Kind == ExpansionKind.Molotov) AudioManager.Get().Play("throwSmallItem");
            else AbilityAudio.Play(Kind == ExpansionKind.Ice ? "ice-shot" :
                (Kind == ExpansionKind.Life ? "life-awaken" : "swap-shot"));
        }
        /// <summary>
        /// Picks the closest living opponent body or stone in reach with a clear path. Stones also
        /// need an owner that is an opponent, because both kinds are filtered through
        /// IPlayerIdHolder. With no target, the swing falls through to SwingTerrain.
        /// </summary>
        private void Swing() {
            AbilityAudio.Play("bat-swing", .4f);
            GameObject closest = null;
            Fix closestDistance = Fix.MaxValue;
            foreach (var updatable in Updater.updatables) {
                var target = updatable as PlayerBody;
                var stone = updatable as BounceBall;
                if (target == null && stone == null) continue;
                if (updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy)
                    continue;
                var host = updatable.gameObject;
                var pos = target != null ? target.position : stone.GetComponent<BoplBody>().position;
                var identity = host.GetComponent<IPlayerIdHolder>();
                var targetPlayer = identity == null ? null :
                    PlayerHandler.Get().GetPlayer(identity.GetPlayerId());
                if (targetPlayer == null || !targetPlayer.IsAlive || targetPlayer.Id == player.Id ||
                    targetPlayer.Team == player.Team) continue;
                var local = pos - body.position;
                // A player target counts with radius 0.9 times its scale, and a stone with its
                // collider radius. Reach values are 7 and 2.3 times the swinger's scale.
                var targetRadius = stone == null ? (Fix)0.9m * targetPlayer.Scale :
                    ExpansionActors.Radius(stone.GetComponent<IPhysicsCollider>());
                if (HandReach.Hit(local, aim, targetRadius, (Fix)7L * player.Scale,
                    (Fix)2.3m * player.Scale, out Fix distance) &&
                    distance < closestDistance &&
                    ExpansionActors.ClearPath(body.position, pos,
                        host.GetComponent<IPhysicsCollider>())) {
                    closest = host; closestDistance = distance;
                }
            }
            ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2.7m * player.Scale,
                1f, (Fix)0.25m, aim * (Fix)3L, -180f);
            if (closest == null) { SwingTerrain(); return; }
            var ball = closest.GetComponent<BounceBall>();
            // A struck stone is cut from its rope and launched with aim times 85 plus 12 upward,
            // with spin opposite aim.x. It is recorded for DeflectsStone.
            if (ball != null) {
                var rb = ball.GetComponent<BoplBody>();
                ball.AttachRope(null, ball.topAttachment);
                rb.velocity = aim * (Fix)85L + Vec2.up * (Fix)12L;
                rb.angularVelocity = -(Fix)8L * aim.x;
                struckStone = ball;
                ExpansionVfx.Burst(Kind, rb.position, .7f);
                AbilityAudio.Play("bat-hit", .55f);
                return;
            }
            // A struck player is ungrounded and ragdolled with the same launch velocity as a
            // stone.
            var slime = ExpansionActors.ReturnToBody(closest);
            if (slime == null) return;
            slime.GetComponent<PlayerPhysics>().UnGround();
            slime.ApplyRagDoll((Fix)0.6m, aim * (Fix)85L + Vec2.up * (Fix)12L);
            ExpansionVfx.Burst(Kind, slime.GetComponent<PlayerBody>().position, .7f);
            AbilityAudio.Play("bat-hit", .55f);
        }
        /// <summary>
        /// Finds the nearest initialized, unheld ground whose closest point to a spot 3 units ahead
        /// passes the zero-radius reach test with a clear path, and bats it along aim.
        /// </summary>
        private void SwingTerrain() {
            StickyRoundedRectangle best = null; Fix bestDistance = Fix.MaxValue;
            foreach (var updatable in Updater.updatables) {
                var ground = updatable as StickyRoundedRectangle;
                if (ground == null || ground.IsDestroyed || !ground.gameObject.activeInHierarchy ||
                    ground.rr == null || ground.rr.IsDestroyed || !ground.rr.enabled ||
                    !ground.rr.initHasBeenCalled) continue;
                var rb = ground.GetGroundBody();
                if (rb == null || !rb.HasBeenInitialized || rb.IsBeingHeld()) continue;
                ground.UpdateBounds();
                var point = ground.GetClosestPoint(body.position + aim * (Fix)3L * player.Scale);
                if (HandReach.Hit(point - body.position, aim, Fix.Zero,
                        (Fix)7L * player.Scale, (Fix)2.3m * player.Scale,
                        out Fix distance) && distance < bestDistance &&
                    ExpansionActors.ClearPath(body.position, point, ground.rr)) {
                    best = ground; bestDistance = distance;
                }
            }
            if (best == null) return;
            var extents = best.rr.CalcExtents();
            var animation = best.GetComponent<AnimateVelocity>();
            // Speed depends on the larger half-extent plus corner radius, so bigger platforms get
            // a different speed from TerrainBatSpeed.
            Fix speed = ExpansionMath.TerrainBatSpeed(
                Fix.Max(extents.x, extents.y) + best.rr.radius, player.Scale);
            var impulse = aim * speed;
            best.GetGroundBody().velocity += impulse;
            // For animated platforms not in sudden death or under control, the home position moves
            // by 0.2 times the impulse. An impulse of (10,0) shifts it by (2,0).
            if (animation != null && !animation.inSuddenDeath && !animation.isBeingControlled)
                animation.HomePosition += impulse * (Fix)0.2m;
            ExpansionVfx.Burst(Kind, best.GetClosestPoint(body.position), .7f);
            AbilityAudio.Play("bat-hit", .55f);
        }
        /// <summary>
        /// Returns true only when the projectile was actually reversed. Checks run in order:
        /// window, not already parried, target type, not frozen, reach of 4.8 and 1.5 times scale,
        /// and direction.
        /// </summary>
        internal bool TryParry(BoplBody projectile) {
            if (!Parrying || parried.Contains(projectile) ||
                !ExpansionActors.IsParryTarget(projectile)) return false;
            var collider = projectile.GetComponent<IPhysicsCollider>();
            var status = projectile.GetComponent<LivingStatus>();
            if (status != null && status.FrozenProjectile) return false;
            if (!HandReach.Hit(projectile.position - body.position, aim,
                    ExpansionActors.Radius(collider), (Fix)4.8m * player.Scale,
                    (Fix)1.5m * player.Scale, out _)) return false;
            // A projectile moving along the aim is not parried. With aim (1,0), velocity (-10,0)
            // gives a dot of -10 and passes, while (5,0) gives 5 and is rejected.
            if (Vec2.Dot(projectile.velocity, aim) >= (Fix)0.1m) return false;
            if (!ExpansionActors.ClearPath(body.position, projectile.position, collider))
                return false;
            var reversed = ExpansionMath.ParryVelocity(projectile.velocity, aim);
            var mine = projectile.GetComponent<PlacedGadget>();
            // Mines are launched through LaunchMine, which can refuse; a refusal leaves the mine
            // out of parried so it can be tried again.
            if (mine != null) { if (!mine.LaunchMine(reversed, player.Id)) return false; }
            else projectile.velocity = reversed;
            projectile.angularVelocity = -projectile.angularVelocity;
            var shot = projectile.GetComponent<Projectile>();
            // The parrier becomes the owner of the projectile, item or expansion shot, and a
            // Projectile can no longer hurt its new owner.
            if (shot != null) { shot.PlayerOwnerId = player.Id; shot.canHurtOwner = false; }
            var item = projectile.GetComponent<Item>();
            if (item != null) item.OwnerId = player.Id;
            var element = projectile.GetComponent<ExpansionShot>();
            if (element != null) { element.Owner = player.Id; element.Firer = info.slimeController; }
            parried.Add(projectile);
            ExpansionVfx.Burst(ExpansionKind.Golf, projectile.position, .8f);
            AbilityAudio.Play("golf-parry", .55f);
            return true;
        }
        /// <summary>
        /// Keeps the cloned root renderer hidden each frame and copies its color and the player's
        /// invisibility alpha onto every child renderer.
        /// </summary>
        private void LateUpdate() {
            if (visual == null) return;
            root.enabled = false;
            visual.color = root.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, visual);
            heldItem.color = root.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, heldItem);
            if (rouletteHand != null) {
                rouletteHand.color = root.color;
                Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, rouletteHand);
            }
            if (throwMeter != null) {
                // The meter shows only before Action and points along the aim. Its size lerps
                // between the indicator bounds by charge fraction: Glue uses charge over 1.2, so
                // 0.6 gives half, while the others use charge times gain speed.
                throwMeter.SetActive(!exiting && (phase == Phase.Enter || phase == Phase.Aim));
                throwMeter.transform.rotation = Quaternion.FromToRotation(
                    Vector3.up, (Vector3)aim);
                float scale = (float)Fix.Lerp(
                    ExpansionCatalog.ThrowSource.minIndicatorSize,
                    ExpansionCatalog.ThrowSource.maxIndicatorSize,
                    Kind == ExpansionKind.Glue ?
                        Fix.Clamp01(throwCharge / (Fix)1.2m) :
                        Fix.Clamp01(throwCharge * ExpansionCatalog.ThrowSource.ThrowForceGainSpeed));
                throwMeter.transform.localScale = new Vector3(
                    scale, scale, 1f);
                foreach (var item in throwMeterSprites)
                    Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, item);
            }
            // The trail shows only while traversing inside a ground with a sprite renderer. Colors
            // come from the drill's table for the platform type, or else from the sprite color
            // darkened by 40 and 80 percent. Index 0 is dark and index 2 is light.
            if (tunnelTrail != null) {
                var pedestal = traversal == null ? null : traversal.Ground;
                bool hasPedestal = pedestal != null && !pedestal.IsDestroyed &&
                    pedestal.GetSpriteRenderer() != null;
                bool shown = Traversing && hasPedestal && pedestal.ContainsPoint(body.position);
                var baseColor = hasPedestal ? pedestal.GetSpriteRenderer().color : Color.white;
                var medium = Color.Lerp(baseColor, Color.black, .4f);
                var dark = Color.Lerp(baseColor, Color.black, .8f);
                if (hasPedestal && pedestal.platformType != PlatformType.Air)
                    foreach (var candidate in ExpansionCatalog.DrillSource
                        .platformDependentColors)
                        if (candidate.type == pedestal.platformType) {
                            baseColor = candidate.light;
                            medium = candidate.medium;
                            dark = candidate.dark;
                            break;
                        }
                tunnelTrail[0].color = dark;
                tunnelTrail[1].color = medium;
                tunnelTrail[2].color = baseColor;
                foreach (var renderer in tunnelTrail) renderer.enabled = shown;
            }
        }
        /// <summary>
        /// Disabling aborts a running traversal and leaves Active. Enabling rejoins only an entered
        /// instance that is not exiting.
        /// </summary>
        private void OnDisable() {
            if (traversal != null && traversal.Active) traversal.Abort();
            Active.Remove(this);
        }
        private void OnEnable() {
            if (player != null && !exiting && !Active.Contains(this)) Active.Add(this);
        }
        /// <summary>
        /// Runs once per use. An unfinished traversal is aborted, and an unsafe one turns the exit
        /// into a death. Gravity is restored, and position, velocities and ground are copied from
        /// physics into exitInfo.
        /// </summary>
        public void ExitAbility(AbilityExitInfo exitInfo) {
            if (exiting) return;
            exiting = true;
            Active.Remove(this);
            if (throwMeter != null) throwMeter.SetActive(false);
            if (rouletteHand != null) rouletteHand.enabled = false;
            if (traversal != null && traversal.Active) {
                traversal.Abort();
                if (!traversal.Safe) exitInfo.isDead = true;
            }
            visual.transform.localRotation = Quaternion.identity;
            AbilityAirControl.PrepareExit(physics, body);
            physics.gravity_modifier = normalGravity;
            exitInfo.groundedSpeed = physics.groundedSpeed;
            exitInfo.isGrounded = physics.IsGrounded();
            exitInfo.position = body.position;
            exitInfo.selfImposedVelocity = body.selfImposedVelocity;
            exitInfo.externalVelocity = body.externalVelocity;
            exitInfo.currentlyAttachedGround = physics.getAttachedGround();
            exitInfo.groundedLocalPosition = physics.LocalPlatformPos;
            exitInfo.lastSprite = info.EntrySprite;
            // Traverse, Chameleon and Roulette keep their facing. The other kinds face the aim
            // side, with an aim.x of zero counting as right.
            exitInfo.isFacingRight = Kind == ExpansionKind.Traverse ||
                Kind == ExpansionKind.Chameleon || Kind == ExpansionKind.Roulette ?
                info.isFacingRight : aim.x >= Fix.Zero;
            exitInfo.radius = physics.radius;
            ability.ExitAbility(exitInfo);
            // The roulette swap and chameleon disguise run after the base exit, and only when the
            // player survived.
            if (roulette != null && !exitInfo.isDead)
                roulette.Replace(info.slimeController,
                    info.AbilityButtonUsedIndex012, ability);
            if (copyAfterExit && !exitInfo.isDead)
                ChameleonState.Begin(info.slimeController,
                    info.AbilityButtonUsedIndex012, disguiseTarget);
        }
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects. Only instances that have been
        /// entered, which have a player, are destroyed; templates, whose player is null, remain.
        /// </summary>
        internal static void ResetForLevel() {
            foreach (var action in Resources.FindObjectsOfTypeAll<ExpansionAbility>())
                if (action.player != null) {
                    action.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(action.gameObject);
                }
            Active.Clear();
        }
    }
}
