/*
 * Runs one transformation-style ability on a player. CreatePrefab builds an inactive template from
 * an existing ability object. Awake builds the child renderers on each copy. OnEnterAbility resets
 * the per-use state and picks the first phase. UpdateSim then advances an Enter, Aim, Action,
 * Recover phase machine on the fixed simulation step, and Traverse and Chameleon branch into their
 * own update routines. Act fires the kind's effect once per use, guarded by the acted flag.
 * ExitAbility returns the physics state to the player through Ability.ExitAbility. The static
 * Active list records the instances currently in use, and LateUpdate mirrors the player's tint and
 * invisibility onto the renderers each frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplArsenal
{
    public sealed class ExpansionAbility : MonoUpdatable, IAbilityComponent
    {
        /// <summary>
        /// Public field, so Unity serializes it and copies of the template keep the kind that
        /// CreatePrefab assigned.
        /// </summary>
        public ExpansionKind Kind;
        /// <summary>
        /// Instances currently mid-use. OnEnterAbility and OnEnable add to it, ExitAbility and
        /// OnDisable remove from it, and ResetForLevel empties it.
        /// </summary>
        internal static readonly List<ExpansionAbility> Active = new List<ExpansionAbility>();
        /// <summary>
        /// Change resets elapsed, so every timing threshold below is measured from the start of the
        /// current phase, not from entry.
        /// </summary>
        private enum Phase { Enter, Aim, Action, Recover }

        private Ability ability; private PlayerBody body; private PlayerPhysics physics;
        private SpriteRenderer root, visual; private SpriteRenderer[] tunnelTrail;
        private SpriteAnimator itemCaster; private SpriteRenderer heldItem; private Sprite[] frames;
        private PlayerInfo info; private Player player;
        /// <summary>
        /// elapsed is the time since entry or the last Change. normalGravity is set to one on entry
        /// and written back to the gravity modifier on exit.
        /// </summary>
        private Vec2 aim; private Fix elapsed, normalGravity; private Phase phase;
        /// <summary>
        /// acted keeps Act to a single call per use. exiting makes UpdateSim and ExitAbility do
        /// nothing after the first exit. struckStone is the last stone launched by a Bat swing.
        /// </summary>
        private bool acted, exiting; private BounceBall struckStone;
        /// <summary>
        /// Set only when the chameleon spin completes, so the disguise starts only after a full,
        /// living exit.
        /// </summary>
        private bool copyAfterExit;
        private Vec2 traversalUp;
        private PhaseTraversal traversal;
        private SlimeController disguiseTarget;
        /// <summary>
        /// Projectiles already reflected during this use, so each one is parried at most once;
        /// cleared on entry.
        /// </summary>
        private readonly HashSet<BoplBody> parried = new HashSet<BoplBody>();

        public bool Traversing { get { return traversal != null && traversal.Active; } }
        public Fix TraversalProgress
        {
            get
            {
                if (traversal != null) return traversal.Progress;
                return Fix.Zero;
            }
        }
        /// <summary>
        /// True only for the stone this instance itself launched, and only until it exits.
        /// </summary>
        internal bool DeflectsStone(BounceBall stone)
        {
            return !exiting && stone != null && stone == struckStone;
        }
        /// <summary>
        /// Golf can parry during the first 0.18 of its Action phase. Action lasts until 0.22, so
        /// the last 0.04 of the swing cannot parry.
        /// </summary>
        public bool Parrying { get { return Kind == ExpansionKind.Golf && phase == Phase.Action && elapsed <= (Fix)0.18m && !exiting; } }
        public Vec2 AimDirection { get { return aim; } }
        /// <summary>
        /// These four kinds use the throw animation and the held-item branch of UpdateSim instead
        /// of the body-morph animation.
        /// </summary>
        private bool IsItemAbility
        {
            get { return Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan || Kind == ExpansionKind.Molotov || Kind == ExpansionKind.Balloon; }
        }

        /// <summary>
        /// The source is cloned under an inactive holder, so the copy stays inactive while
        /// components are stripped and added. Traverse clones PushSource and drops its
        /// ControlPlatform; the other kinds clone the given MagnetGun object and drop its
        /// MagnetGun.
        /// </summary>
        internal static GameObject CreatePrefab(MagnetGun source, ExpansionKind kind)
        {
            GameObject holder = new GameObject("Shift transformation template staging");
            holder.SetActive(false);
            GameObject sourceObject = kind == ExpansionKind.Traverse ? ExpansionCatalog.PushSource.gameObject : source.gameObject;
            GameObject template = UnityEngine.Object.Instantiate(sourceObject, holder.transform);
            template.SetActive(false);
            if (kind == ExpansionKind.Traverse) UnityEngine.Object.DestroyImmediate(template.GetComponent<ControlPlatform>());
            else UnityEngine.Object.DestroyImmediate(template.GetComponent<MagnetGun>());
            // Iterates backwards because DestroyImmediate removes each child at once; counting
            // forward would skip every other child.
            for (int i = template.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(template.transform.GetChild(i).gameObject);
            template.GetComponent<SpriteAnimator>().enabled = false;
            AbilityAirControl.Configure(template.GetComponent<PlayerPhysics>());
            Ability ability = template.GetComponent<Ability>();
            ability.Cooldown = ExpansionCatalog.Cooldown(kind);
            ability.KillPlayersOnContact = false;
            ability.cooldownStoppedDuringTimeStop = true;
            // Only Mine, Fan and Traverse require the player to be on the ground to cast.
            ability.OnlyCastableOnGround = kind == ExpansionKind.Mine || kind == ExpansionKind.Fan || kind == ExpansionKind.Traverse;
            ExpansionAbility component = template.AddComponent<ExpansionAbility>();
            component.Kind = kind;
            component.HierarchyNumber = kind == ExpansionKind.Traverse ? ExpansionCatalog.PushSource.HierarchyNumber : source.HierarchyNumber;
            template.name = "Bopl Shift " + ExpansionCatalog.Names[(int)kind];
            // Detached from the holder before the holder is destroyed, otherwise the template
            // would be destroyed with it. DontDestroyOnLoad also needs a root object.
            template.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(template);
            template.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.Destroy(holder);
            return template;
        }

        /// <summary>
        /// Creates a child renderer that takes the place of the root sprite, which stays hidden
        /// during the ability. It also adds a SpriteAnimator, kept disabled until an item ability
        /// enters, and a held-item renderer drawn two sorting orders above the root.
        /// </summary>
        private void Awake()
        {
            Updater.RegisterUpdatable(this);
            ability = GetComponent<Ability>(); body = GetComponent<PlayerBody>(); physics = GetComponent<PlayerPhysics>();
            root = GetComponent<SpriteRenderer>();
            GameObject visualObject = new GameObject("Shift animated " + Kind + " body");
            visualObject.transform.SetParent(transform, false);
            visual = visualObject.AddComponent<SpriteRenderer>();
            visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            visual.sortingLayerID = root.sortingLayerID;
            visual.sortingOrder = root.sortingOrder;

            itemCaster = visualObject.AddComponent<SpriteAnimator>();
            // Numbered one above this component's own HierarchyNumber.
            itemCaster.HierarchyNumber = HierarchyNumber + 1;
            itemCaster.AlwaysStopDuringTimeStop = true;
            itemCaster.enabled = false;

            GameObject heldObject = new GameObject("Shift carried independent item");
            heldObject.transform.SetParent(transform, false);
            heldItem = heldObject.AddComponent<SpriteRenderer>();
            heldItem.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            heldItem.sortingLayerID = root.sortingLayerID;
            heldItem.sortingOrder = root.sortingOrder + 2;
            heldItem.enabled = false;

            // Traverse copies three trail sprites from the drill source. Each keeps the same
            // placement relative to this body that it has relative to the drill.
            if (Kind == ExpansionKind.Traverse)
            {
                tunnelTrail = new SpriteRenderer[3];
                for (int i = 0; i < tunnelTrail.Length; i++)
                {
                    SpriteRenderer source = ExpansionCatalog.TraverseTrailSources[i];
                    GameObject copyObject = new GameObject("Native drill trail " + i);
                    copyObject.layer = source.gameObject.layer;
                    copyObject.transform.SetParent(transform, false);
                    // Converts the trail's world position into the drill's local frame and uses
                    // that as the local offset under this object.
                    copyObject.transform.localPosition = ExpansionCatalog.DrillSource.transform.InverseTransformPoint(source.transform.position);
                    copyObject.transform.localRotation = Quaternion.Inverse(ExpansionCatalog.DrillSource.transform.rotation) * source.transform.rotation;
                    Vector3 drillScale = ExpansionCatalog.DrillSource.transform.lossyScale;
                    Vector3 trailScale = source.transform.lossyScale;
                    // Divides the world scales per axis. A trail x scale of 2 on a drill of 0.5
                    // gives a local x of 4, and z is fixed to 1.
                    copyObject.transform.localScale = new Vector3(trailScale.x / drillScale.x, trailScale.y / drillScale.y, 1f);
                    SpriteRenderer image = copyObject.AddComponent<SpriteRenderer>();
                    tunnelTrail[i] = image;
                    image.sprite = source.sprite;
                    image.sharedMaterial = source.sharedMaterial;
                    image.sortingLayerID = source.sortingLayerID;
                    image.sortingOrder = source.sortingOrder;
                    image.enabled = false;
                }
            }
        }

        public override void Init() { }
        public void OnScaleChanged(Fix multiplier) { }

        public void OnEnterAbility()
        {
            gameObject.hideFlags = HideFlags.None;
            // A root-level object is moved into the active scene so that it belongs to the current
            // level.
            if (transform.parent == null)
            {
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(gameObject, UnityEngine.SceneManagement.SceneManager.GetActiveScene());
            }
            info = ability.GetPlayerInfo(); player = PlayerHandler.Get().GetPlayer(info.playerId);
            physics.SyncPhysicsTo(info);
            normalGravity = Fix.One;
            AbilityAirControl.Enter(physics, body, info);
            root.enabled = false;
            // Chameleon has no art frames. A null frames value makes the visual show the player's
            // own entry sprite.
            frames = Kind == ExpansionKind.Chameleon ? null : ExpansionCatalog.Art(Kind).ForPlayer(info.playerMaterial);
            visual.sprite = frames == null ? info.EntrySprite : frames[0];
            visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
            visual.transform.localScale = Vector3.one;
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // Clears all per-use state, because the same instance runs again on the next cast.
            exiting = acted = copyAfterExit = false; struckStone = null;
            phase = Phase.Enter; elapsed = Fix.Zero; parried.Clear();
            traversal = null;
            disguiseTarget = null;
            visual.flipX = false;
            if (Kind == ExpansionKind.Traverse)
            {
                // Traverse remembers the current up vector and zeroes grounded and body
                // velocities, so the traversal starts from rest.
                traversalUp = body.up;
                physics.groundedSpeed = Fix.Zero;
                body.selfImposedVelocity = body.externalVelocity = Vec2.zero;
                visual.sharedMaterial = info.playerMaterial;
                visual.sprite = info.EntrySprite;
            }
            if (Kind == ExpansionKind.Chameleon)
            {
                // The spiral blends from the player's material to the target's, or to the player's
                // own material when SelectTarget returns null.
                disguiseTarget = ChameleonState.SelectTarget(info.slimeController);
                visual.sprite = info.EntrySprite;
                visual.sharedMaterial = info.playerMaterial;
                ChameleonSpiral.Show(transform, player, info.playerMaterial,
                    disguiseTarget == null ? info.playerMaterial : disguiseTarget.GetPlayerMaterial(), false);
            }
            if (IsItemAbility)
            {
                visual.sharedMaterial = info.playerMaterial;
                itemCaster.enabled = true;
                // Chooses the grounded or airborne enter animation from the state at cast time;
                // the held item starts on the first art frame.
                itemCaster.beginAnimation(ExpansionCatalog.ThrowAnimations.GetAnimation(info.isGrounded ? "gEnter" : "aEnter"));
                heldItem.sprite = frames[0]; heldItem.enabled = true;
                heldItem.transform.localScale = Vector3.one * (Kind == ExpansionKind.Molotov ? 0.55f : 0.35f);
                heldItem.transform.localPosition = new Vector3(1.2f, 0.2f, 0f);
            }
            // The stick direction is used if it is outside the deadzone. Otherwise the forward
            // vector is used, and right if that is zero; the result is normalized. A stick reading
            // of (0.05, 0) inside the deadzone falls back to forwardsVector.
            aim = player.AimVector();
            if (Vec2.Magnitude(aim) <= Constants.DEADZONE) aim = info.forwardsVector;
            if (aim == Vec2.zero) aim = Vec2.right;
            aim = Vec2.NormalizedSafe(aim);
            if (!Active.Contains(this)) Active.Add(this);
            if (Kind == ExpansionKind.Chameleon) AbilityAudio.Play("chameleon-twist", 0.55f, 1f);
            else if (!IsItemAbility && Kind != ExpansionKind.Traverse) AudioManager.Get().Play("transform3");
            // Mine and Fan skip Enter and Aim and place at once. UpdateSim then finds acted
            // already true, moves to Recover after 0.3 and exits 0.15 later.
            if (Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan)
            {
                Change(Phase.Action); acted = true; heldItem.enabled = false;
                Act();
            }
            else if (Kind == ExpansionKind.Traverse)
            {
                // If PhaseTraversal.Start returns null, Recover makes UpdateTraversal idle for
                // 0.18 and then exit normally.
                Change(Phase.Action); acted = true;
                traversal = PhaseTraversal.Start(body, physics);
                if (traversal == null) Change(Phase.Recover);
            }
        }

        public override void UpdateSim(Fix simDeltaTime)
        {
            if (exiting || player == null) return;
            // Uses the per-player delta. A non-positive value freezes the whole phase machine,
            // elapsed included.
            Fix delta = GameTime.FixedDeltaTime(player.Id, simDeltaTime);
            if (delta <= Fix.Zero) return;
            elapsed += delta;
            if (Kind == ExpansionKind.Traverse)
            {
                UpdateTraversal(simDeltaTime, delta);
                return;
            }
            if (Kind == ExpansionKind.Chameleon)
            {
                UpdateChameleon(simDeltaTime);
                return;
            }
            // Aim follows the stick only in Enter and Aim, so from Action onward the shot
            // direction is fixed.
            if (phase == Phase.Enter || phase == Phase.Aim)
            {
                Vec2 next = player.AimVector();
                if (Vec2.Magnitude(next) > Constants.DEADZONE) aim = Vec2.NormalizedSafe(next);
            }
            AbilityAirControl.Step(physics, body, simDeltaTime, phase == Phase.Enter || phase == Phase.Aim);
            // Rotates the body so that up is perpendicular to aim. Aim (1,0) gives up (0,1), and
            // aim (0,1) gives up (-1,0).
            if (!IsItemAbility) body.up = new Vec2(-aim.y, aim.x);
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();

            if (IsItemAbility)
            {
                // The item sits on the side the aim points to and bobs 0.08 around a height of 0.3
                // at 6 radians per second.
                heldItem.transform.localPosition = new Vector3(aim.x < Fix.Zero ? -1.3f : 1.3f, 0.3f + Mathf.Sin((float)elapsed * 6f) * 0.08f, 0f);
                // Item timings are Enter for 0.2, Aim until the button is released, Act at 0.08
                // into Action, Recover at 0.3, and exit after 0.15 of Recover.
                if (phase == Phase.Enter && elapsed >= (Fix)0.2m) Change(Phase.Aim);
                else if (phase == Phase.Aim && !player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)) Change(Phase.Action);
                else if (phase == Phase.Action)
                {
                    if (!acted && elapsed > (Fix)0.08m) { acted = true; heldItem.enabled = false; Act(); }
                    if (elapsed > (Fix)0.3m) Change(Phase.Recover);
                }
                else if (phase == Phase.Recover && elapsed > (Fix)0.15m) ExitAbility(new AbilityExitInfo());
                return;
            }

            if (phase == Phase.Enter)
            {
                // Over 0.15 the scale goes from (0.4,1.2) to (1,1), and the sprite swaps at the
                // halfway point. At elapsed 0.075, progress is 0.5, so the art frame shows at
                // scale (0.7,1.1).
                float progress = Mathf.Clamp01((float)(elapsed / (Fix)0.15m));
                visual.sprite = progress < 0.5f ? info.EntrySprite : frames[0];
                visual.sharedMaterial = progress < 0.5f ? info.playerMaterial : ExpansionCatalog.SpriteMaterial;
                visual.transform.localScale = new Vector3(0.4f + progress * 0.6f, 1.2f - progress * 0.2f, 1f);
                if (elapsed >= (Fix)0.15m) Change(Phase.Aim);
            }
            else if (phase == Phase.Aim)
            {
                visual.sharedMaterial = ExpansionCatalog.SpriteMaterial;
                // Ice holds its first frame while aiming; the other kinds show frame 1.
                visual.sprite = frames[Kind == ExpansionKind.Ice ? 0 : 1];
                visual.transform.localScale = Vector3.one;
                if (!player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)) Change(Phase.Action);
            }
            else if (phase == Phase.Action)
            {
                visual.sprite = frames[2];
                // The visual is pushed forward along local x by a sine that peaks at 0.5 at 0.1
                // and returns to 0 at 0.2, while the squash eases out.
                float motion = Mathf.Clamp01((float)(elapsed / (Fix)0.2m));
                visual.transform.localPosition = new Vector3(Mathf.Sin(motion * Mathf.PI) * 0.5f, 0, 0);
                visual.transform.localScale = new Vector3(1f + 0.18f * (1f - motion), 1f - 0.12f * (1f - motion), 1f);
                if (!acted) { acted = true; Act(); }
                // Scans every updatable on each step of the parry window; TryParry checks each
                // candidate again in full.
                if (Parrying)
                    foreach (MonoUpdatable updatable in Updater.updatables)
                        if (ExpansionActors.IsParryTarget(updatable as BoplBody)) TryParry((BoplBody)updatable);
                if (elapsed >= (Fix)0.22m) Change(Phase.Recover);
            }
            else
            {
                // The player sprite returns once progress reaches 0.65, about 0.117 into the 0.18
                // Recover. The offset decays by a factor of 0.7 on each step.
                float progress = Mathf.Clamp01((float)(elapsed / (Fix)0.18m));
                visual.sprite = progress < 0.65f ? frames[3] : info.EntrySprite;
                visual.sharedMaterial = progress < 0.65f ? ExpansionCatalog.SpriteMaterial : info.playerMaterial;
                visual.transform.localPosition *= 0.7f;
                visual.transform.localScale = new Vector3(1f - progress * 0.25f, 1f + progress * 0.15f, 1f);
                if (elapsed >= (Fix)0.18m) ExitAbility(new AbilityExitInfo());
            }
        }

        /// <summary>
        /// A 0.45 spin makes one full turn. Width narrows to 0.2 at the midpoint, where the sine
        /// reaches 1. The material switches to the target's from halfway onward while the target
        /// still exists, and the end sets copyAfterExit and exits.
        /// </summary>
        private void UpdateChameleon(Fix simDeltaTime)
        {
            AbilityAirControl.Step(physics, body, simDeltaTime, true);
            // Kept upright in the air; on the ground the up vector is left to the air-control
            // step.
            if (!physics.IsGrounded()) body.up = Vec2.up;
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
            float progress = Mathf.Clamp01((float)(elapsed / (Fix)0.45m));
            float half = Mathf.Sin(progress * Mathf.PI);
            visual.sprite = info.EntrySprite;
            visual.sharedMaterial = progress >= 0.5f && disguiseTarget != null && !disguiseTarget.IsDestroyed
                ? disguiseTarget.GetPlayerMaterial() : info.playerMaterial;
            visual.transform.localScale = new Vector3(1f - half * 0.8f, 1f + half * 0.18f, 1f);
            visual.transform.localRotation = Quaternion.Euler(0f, 0f, progress * 360f);
            if (elapsed >= (Fix)0.45m)
            {
                copyAfterExit = true;
                ExitAbility(new AbilityExitInfo());
            }
        }

        /// <summary>
        /// Two stages. While the traversal is active, it drives the body and an unsafe finish exits
        /// as an environmental death. Afterwards, or when no traversal started, the body holds
        /// traversalUp in a steady pose for 0.18 and then exits.
        /// </summary>
        private void UpdateTraversal(Fix simDeltaTime, Fix delta)
        {
            if (traversal != null && traversal.Active)
            {
                bool finished = traversal.Advance(delta);
                body.up = traversal.Up;
                // Converts the body's rotation from radians to degrees for the transform.
                body.transform.rotation = Quaternion.Euler(0f, 0f, (float)body.rotation * 57.29578f);
                visual.sprite = info.EntrySprite;
                visual.sharedMaterial = info.playerMaterial;
                visual.transform.localScale = new Vector3(0.8f, 1.15f, 1f);
                if (finished)
                {
                    // Stores the final up vector so the recover stage keeps the orientation the
                    // traversal ended with.
                    traversalUp = traversal.Up;
                    if (!traversal.Safe)
                    {
                        ExitAbility(new AbilityExitInfo { isDead = true, killerId = Constants.ENVIRONMENTAL_PLAYER_ID });
                        return;
                    }
                    GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
                    Change(Phase.Recover);
                }
                return;
            }
            AbilityAirControl.Step(physics, body, simDeltaTime, false);
            body.up = traversalUp;
            GetComponent<IPhysicsCollider>().UpdatePhysicsPositions();
            visual.sharedMaterial = info.playerMaterial;
            SpriteFrame[] bodyAnimation = ExpansionCatalog.PushAnimations.GetAnimation("groundPositions");
            int steadyFrame = 6;
            visual.sprite = bodyAnimation[steadyFrame].sprite;
            // A negative frame duration in the animation data marks that frame as mirrored.
            visual.flipX = bodyAnimation[steadyFrame].frameDuration < 0;
            float breathe = Mathf.Sin((float)elapsed * 7f) * 0.015f;
            visual.transform.localScale = new Vector3(1f + breathe, 1f - breathe, 1f);
            if (elapsed >= (Fix)0.18m) ExitAbility(new AbilityExitInfo());
        }

        private void Change(Phase next)
        {
            phase = next; elapsed = Fix.Zero;
            if (Kind == ExpansionKind.Traverse) return;
            // Item abilities start the loop animation when entering Aim and the exit animation for
            // any other phase, grounded or airborne by the current state.
            if (IsItemAbility) itemCaster.beginAnimation(ExpansionCatalog.ThrowAnimations.GetAnimation(next == Phase.Aim ? (info.isGrounded ? "gLoop" : "aLoop") : (info.isGrounded ? "gExit" : "aExit")));
        }

        private void Act()
        {
            if (Kind == ExpansionKind.Balloon)
            {
                // Attaches a balloon to whoever FindWearer picks near the body's position.
                BalloonAttachment.Create(BalloonAttachment.FindWearer(info.slimeController, body.position),
                    player.Id, player.Scale);
            }
            else if (Kind == ExpansionKind.Bat)
            {
                Swing();
            }
            else if (Kind == ExpansionKind.Golf)
            {
                AbilityAudio.Play("bat-swing", 0.4f, 1.2f);
                // Golf only plays effects here; its parrying happens in UpdateSim through
                // TryParry.
                ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2, 0.9f, (Fix)0.22m, Vec2.zero, 0f);
            }
            else if (Kind == ExpansionKind.Mine || Kind == ExpansionKind.Fan)
            {
                // Uses the current ground when grounded and otherwise the last ground recorded in
                // info. Nothing is placed if that is missing or destroyed.
                StickyRoundedRectangle ground = physics.IsGrounded() ? physics.getAttachedGround() : info.currentlyAttachedGround;
                if (ground != null && !ground.IsDestroyed)
                    PlacedGadget.Place(Kind, player.Id, ground, body.position, aim, player.Scale, info.playerMaterial, true);
            }
            else
            {
                // The remaining kinds fire a shot 2.5 scaled units ahead along aim.
                ExpansionShot.Fire(Kind, info.slimeController, body.position + aim * (Fix)2.5m * player.Scale, aim, player.Scale);
                ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2.5m * player.Scale, 0.4f, (Fix)0.2m, aim * (Fix)2, 90f);
                if (Kind == ExpansionKind.Molotov)
                    AudioManager.Get().Play("throwSmallItem");
                else
                    AbilityAudio.Play(Kind == ExpansionKind.Ice ? "ice-shot" : (Kind == ExpansionKind.Life ? "life-awaken" : "swap-shot"), 0.55f, 1f);
            }
        }

        /// <summary>
        /// Picks the nearest enemy player body or stone within hand reach along aim, 5.2 long and
        /// 1.6 wide, both scaled. A body must belong to a living player who is not on this player's
        /// team. A raycast hit toward a candidate means something is in between, so that candidate
        /// is skipped.
        /// </summary>
        private void Swing()
        {
            AbilityAudio.Play("bat-swing", 0.4f, 1f);
            GameObject target = null; Fix best = Fix.MaxValue;
            foreach (MonoUpdatable updatable in Updater.updatables)
            {
                PlayerBody playerBody = updatable as PlayerBody; BounceBall stone = updatable as BounceBall;
                if (playerBody == null && stone == null) continue;
                if (updatable.IsDestroyed || !updatable.gameObject.activeInHierarchy) continue;
                GameObject go = updatable.gameObject; Vec2 pos = playerBody != null ? playerBody.position : stone.GetComponent<BoplBody>().position;
                Player targetPlayer = go.GetComponent<IPlayerIdHolder>() is IPlayerIdHolder holder ? PlayerHandler.Get().GetPlayer(holder.GetPlayerId()) : null;
                if (targetPlayer == null || !targetPlayer.IsAlive || targetPlayer.Id == player.Id || targetPlayer.Team == player.Team) continue;
                Vec2 delta = pos - body.position;
                // Players count as a 0.9 × scale circle; stones use their collider's radius.
                Fix targetRadius = stone == null ? (Fix)0.9m * targetPlayer.Scale : ExpansionActors.Radius(stone.GetComponent<IPhysicsCollider>());
            if (HandReach.Hit(delta, aim, targetRadius, (Fix)5.2m * player.Scale, (Fix)1.6m * player.Scale, out Fix distance) && distance < best)
                {
                    Fix distanceToTarget = Vec2.Magnitude(delta);
                    // Targets closer than 0.01 skip the raycast, which avoids dividing delta by a
                    // near-zero length.
                    if (distanceToTarget <= (Fix)0.01m || !(bool)DetPhysics.Get().RaycastToClosestRoundedRect(body.position, delta / distanceToTarget, distanceToTarget))
                    {
                        target = go; best = distance;
                    }
                }
            }
            ExpansionVfx.Emit(Kind, body.position + aim * (Fix)2.7m * player.Scale, 1f, (Fix)0.25m, aim * (Fix)3, -180f);
            if (target == null) return;
            BounceBall ball = target.GetComponent<BounceBall>();
                if (ball != null)
                {
                    BoplBody ballBody = ball.GetComponent<BoplBody>();
                    ball.AttachRope(null, ball.topAttachment);
                    // Launches the stone at 85 along aim plus 12 upward, with spin opposite to
                    // aim.x. It is recorded so that DeflectsStone recognizes it.
                    ballBody.velocity = aim * (Fix)85 + Vec2.up * (Fix)12; ballBody.angularVelocity = -(Fix)8 * aim.x; struckStone = ball;
                    ExpansionVfx.Burst(Kind, ballBody.position, 0.7f);
                    AbilityAudio.Play("bat-hit", 0.55f, 1f);
                }
                else
                {
                    // Maps the hit object back to its SlimeController. If there is none, the hit
                    // has no effect.
                    SlimeController slime = ExpansionActors.ReturnToBody(target); if (slime == null) return;
                    slime.GetComponent<PlayerPhysics>().UnGround(true, false);
                    slime.ApplyRagDoll((Fix)0.6m, aim * (Fix)85 + Vec2.up * (Fix)12, true, true);
                    ExpansionVfx.Burst(Kind, slime.GetComponent<PlayerBody>().position, 0.7f);
                    AbilityAudio.Play("bat-hit", 0.55f, 1f);
                }
        }

        /// <summary>
        /// Returns true only when it parries. That needs the parry window, a first parry, a valid
        /// target that is not a frozen projectile, reach of 4.8 × 1.5 scaled, motion toward the
        /// player and a clear path. Velocity (−10,0) against aim (1,0) gives a dot of −10 and
        /// passes; (10,0) gives 10 and is rejected.
        /// </summary>
        internal bool TryParry(BoplBody projectile)
        {
            if (!Parrying || parried.Contains(projectile) || !ExpansionActors.IsParryTarget(projectile)) return false;
            IPhysicsCollider hitbox = projectile.GetComponent<IPhysicsCollider>();
            LivingStatus living = projectile.GetComponent<LivingStatus>();
            if (living != null && living.FrozenProjectile) return false;
            if (!HandReach.Hit(projectile.position - body.position, aim, ExpansionActors.Radius(hitbox), (Fix)4.8m * player.Scale, (Fix)1.5m * player.Scale, out Fix parryDistance)) return false;
            if (Vec2.Dot(projectile.velocity, aim) >= (Fix)0.1m) return false;
            if (!ExpansionActors.ClearPath(body.position, projectile.position, hitbox)) return false;
            projectile.velocity = ExpansionMath.ParryVelocity(projectile.velocity, aim);
            projectile.angularVelocity = -projectile.angularVelocity;
            Projectile shot = projectile.GetComponent<Projectile>();
            // Ownership moves to the parrier on every owner-bearing component present, so the
            // returned shot counts as this player's.
            if (shot != null) { shot.PlayerOwnerId = player.Id; shot.canHurtOwner = false; }
            Item item = projectile.GetComponent<Item>();
            if (item != null) item.OwnerId = player.Id;
            ExpansionShot expansion = projectile.GetComponent<ExpansionShot>();
            if (expansion != null) { expansion.Owner = player.Id; expansion.Firer = info.slimeController; }
            parried.Add(projectile);
            ExpansionVfx.Burst(ExpansionKind.Golf, projectile.position, 0.8f);
            AbilityAudio.Play("golf-parry", 0.55f, 1f);
            return true;
        }

        /// <summary>
        /// Hides the root sprite again every frame and copies its tint and invisibility alpha to
        /// the visual and held item.
        /// </summary>
        private void LateUpdate()
        {
            if (visual == null) return;
            root.enabled = false;
            visual.color = root.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, visual);
            heldItem.color = root.color;
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, heldItem);
            if (tunnelTrail != null)
            {
                StickyRoundedRectangle ground = traversal == null ? null : traversal.Ground;
                bool contained = ground != null && !ground.IsDestroyed && ground.GetSpriteRenderer() != null;
                // The trail shows only while traversing with the body inside a live ground with a
                // sprite.
                bool visibleTrail = Traversing && contained && ground.ContainsPoint(body.position);
                Color color = contained ? ground.GetSpriteRenderer().color : Color.white;
                // Default shades darken the ground colour by 40% and 80%. Any platform type except
                // Item uses the drill's matching colour entry instead.
                Color medium = Color.Lerp(color, Color.black, 0.4f), dark = Color.Lerp(color, Color.black, 0.8f);
                if (contained && ground.platformType != PlatformType.Item)
                {
                    foreach (Drill.PlatformColors entry in ExpansionCatalog.DrillSource.platformDependentColors)
                        if (entry.type == ground.platformType) { color = entry.light; medium = entry.medium; dark = entry.dark; break; }
                }
                tunnelTrail[0].color = dark; tunnelTrail[1].color = medium; tunnelTrail[2].color = color;
                foreach (SpriteRenderer image in tunnelTrail) image.enabled = visibleTrail;
            }
        }
        /// <summary>
        /// Disabling aborts a running traversal and leaves Active; enabling rejoins Active only
        /// while a use is still in progress.
        /// </summary>
        private void OnDisable() { if (traversal != null && traversal.Active) traversal.Abort(); Active.Remove(this); }
        private void OnEnable() { if (player != null && !exiting && !Active.Contains(this)) Active.Add(this); }

        public void ExitAbility(AbilityExitInfo exitInfo)
        {
            // Later calls return at once, so exit info is sent to the Ability only once per use.
            if (exiting) return; exiting = true; Active.Remove(this);
            // A traversal aborted in an unsafe state turns the exit into a death.
            if (traversal != null && traversal.Active) { traversal.Abort(); if (!traversal.Safe) exitInfo.isDead = true; }
            visual.transform.localRotation = Quaternion.identity;
            body.rotation = Fix.Zero;
            AbilityAirControl.PrepareExit(physics, body); physics.gravity_modifier = normalGravity;
            exitInfo.groundedSpeed = physics.groundedSpeed; exitInfo.isGrounded = physics.IsGrounded();
            exitInfo.position = body.position; exitInfo.selfImposedVelocity = body.selfImposedVelocity;
            exitInfo.externalVelocity = body.externalVelocity; exitInfo.currentlyAttachedGround = physics.getAttachedGround();
            exitInfo.groundedLocalPosition = physics.LocalPlatformPos; exitInfo.lastSprite = info.EntrySprite;
            // Traverse and Chameleon keep the player's facing; the other kinds face the side that
            // aim points to.
            exitInfo.isFacingRight = Kind == ExpansionKind.Traverse || Kind == ExpansionKind.Chameleon ? info.isFacingRight : aim.x >= Fix.Zero; exitInfo.radius = physics.radius;
            ability.ExitAbility(exitInfo);
            // Runs after the Ability has exited, so the disguise starts on the restored player.
            if (copyAfterExit && !exitInfo.isDead) ChameleonState.Begin(info.slimeController, info.AbilityButtonUsedIndex012, disguiseTarget);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects. Instances that never entered have a
        /// null player and are skipped; this includes the template. Entered ones are deactivated
        /// and then destroyed.
        /// </summary>
        internal static void ResetForLevel()
        {
            foreach (ExpansionAbility ability in Resources.FindObjectsOfTypeAll<ExpansionAbility>())
            {
                if (ability.player == null) continue;
                ability.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(ability.gameObject);
            }
            Active.Clear();
        }
    }
}
