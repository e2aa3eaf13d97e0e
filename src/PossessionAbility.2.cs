/*
 * Lets a grounded player take over the terrain piece under them, steer its spin, and then be
 * thrown back out onto its surface. EnterAbility claims the terrain in the static Owners map and
 * tints it in the player's colour. UpdatePosition runs on every simulation step and pins the
 * anchor and the player to the terrain body plus an offset that depends on the phase. Face
 * animation callbacks (FinishEntry, BeginEjection) and UpdateSim move the phase forward, and
 * PossessionSession ends the hold. Finish and ExitAbility build the exit result, release the
 * terrain and fire the stored callback at most once.
 */
using System;

using BoplFixedMath;

using UnityEngine;



namespace BoplArsenal;



/// <summary>

/// Temporarily binds the player to the terrain unit below them. While held, the player

/// can rotate it. Afterwards its original colour is restored and the player is ejected

/// along the terrain's surface. Losing the terrain while it is occupied kills its bearer.

/// </summary>

public sealed class PossessionAbility : AbilityMonoBehaviour, IPlayerIdHolder

{

    /// <summary>
    /// Entering slides the player in while the "Enter" face animation plays. Holding allows
    /// steering. PreparingExit freezes the player at the exit start while "ToExit" plays. Ejecting
    /// moves the player toward the exit point over EjectionDuration.
    /// </summary>
    private enum Phase

    {

        Entering,

        Holding,

        PreparingExit,

        Ejecting

    }



    /// <summary>
    /// The map is static, so one table is shared by every instance; it is also read by
    /// ThrowPossessionTransfer. Dictionary.Add throws on a duplicate key, so each path that claims
    /// terrain checks ContainsKey first.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<StickyRoundedRectangle, PossessionAbility> Owners =

        new System.Collections.Generic.Dictionary<StickyRoundedRectangle, PossessionAbility>();



    public AnimationData FaceAnimations;

    /// <summary>
    /// Eases both the slide inward during entry and the slide outward during ejection.
    /// </summary>
    public AnimationCurveFixed EjectionCurve;

    /// <summary>
    /// Ejection progress is exitElapsed divided by this value, and the Ejecting phase finishes once
    /// exitElapsed reaches it.
    /// </summary>
    public Fix EjectionDuration;



    private Phase phase;

    private Fix entryElapsed;

    private Fix entryDuration;



    /// <summary>
    /// The player's starting offset in terrain-local axes (x along the terrain's right, y along its
    /// up); entry shrinks it to zero.
    /// </summary>
    private Vec2 entryLocalOffset;

    private Fix exitElapsed;

    /// <summary>
    /// The ejection target in terrain-local axes, so the exit path rotates and moves with the
    /// terrain.
    /// </summary>
    private Vec2 exitLocalOffset;

    /// <summary>
    /// The point the ejection starts from, in terrain-local axes.
    /// </summary>
    private Vec2 exitStartLocalOffset;

    /// <summary>
    /// Size of the first "WidthLoop" frame's sprite, used as the divisor when LateUpdate scales the
    /// face to fit the terrain.
    /// </summary>
    private float faceReferenceSize;



    private PlayerInfo info;

    private Action<AbilityExitInfo> exit;

    private StickyRoundedRectangle platform;

    private BoplBody terrainBody;

    private AnimateVelocity motion;

    private Boulder possessedStone;

    /// <summary>
    /// Restored onto AnimateVelocity by DetachTerrain.
    /// </summary>
    private bool previousRotationHome;

    /// <summary>
    /// Buffer handed by ref to circleCastRoundedRect in TryFindExit; only the returned hit count is
    /// read.
    /// </summary>
    private PhysicsParent[] exitHits = new PhysicsParent[32];

    /// <summary>
    /// The terrain's natural colour, put back on detach and exposed through NaturalTerrainColor.
    /// </summary>
    private Color previousColor;

    private Color occupiedTint;

    private SpriteRenderer terrainRenderer;

    private SpriteRenderer face;

    private SpriteAnimator faceAnimator;

    private FixTransform anchor;

    /// <summary>
    /// Created fresh on each entry. It is kept across a stone transfer, so the time limit and the
    /// warning blink keep counting.
    /// </summary>
    private PossessionSession session;

    /// <summary>
    /// The player's last placed world position. It is the fallback exit position when no free spot
    /// is found.
    /// </summary>
    private Vec2 lastPosition;

    /// <summary>
    /// Set only after a successful entry and cleared by Release. It guards almost every entry
    /// point.
    /// </summary>
    private bool active;



    // The terrain's runtime colour is transient possession styling, so

    // ThrowPossessionTransfer restores the natural colour from this source.

    internal Color NaturalTerrainColor => previousColor;

    public override bool IsRope => false;



    public override bool CooldownStoppedDuringTimeStop => true;



    public override bool IgnoreNextCooldown => false;



    public override bool IsInstant() => false;



    public override Fix GetCooldown() => (Fix)3.75m;



    public override PlayerCollision GetPlayerCollision() => null;



    /// <summary>
    /// Before the first entry this can be null, which is why IsCastable falls back to scanning the
    /// updatables.
    /// </summary>
    public override SlimeController GetSlimeController() => info.slimeController;



    public override void UpdateCooldowns(PlayerBody body)

    {

    }



    public override void Init()

    {

    }



    public int GetPlayerId() => info.playerId;



    public Material GetPlayerMaterial() => info.playerMaterial;



    public void SetPlayerId(int id) => info.playerId = id;



    /// <summary>
    /// Registers with Updater so UpdateSim and LateUpdateSim run. It also builds a child face
    /// object whose renderer and animator stay disabled until entry.
    /// </summary>
    private void Awake()

    {

        anchor = GetComponent<FixTransform>();

        Updater.RegisterUpdatable(this);

        GameObject faceObject = new GameObject("Possession eyes");

        faceObject.transform.SetParent(transform, false);

        face = faceObject.AddComponent<SpriteRenderer>();

        faceAnimator = faceObject.AddComponent<SpriteAnimator>();

        faceAnimator.HierarchyNumber = 2;

        faceAnimator.AlwaysStopDuringTimeStop = true;

        faceAnimator.enabled = false;

    }



    /// <summary>
    /// Castable only when no possession is running and the player's body stands on valid terrain
    /// that no possession owns.
    /// </summary>
    public override bool IsCastable(Player player)

    {

        if (player == null || active)

        {

            return false;

        }



        SlimeController controller = GetSlimeController();

        if (controller == null)

        {

            // Looks up the live SlimeController whose ability list holds this instance.
            foreach (MonoUpdatable updatable in Updater.updatables)

            {

                if (updatable is SlimeController candidate &&

                    candidate != null &&

                    !candidate.IsDestroyed &&

                    candidate.abilities.Contains(this))

                {

                    controller = candidate;

                    break;

                }

            }

        }



        if (controller == null || controller.IsDestroyed)

        {

            return false;

        }



        PlayerPhysics physics = controller.GetComponent<PlayerPhysics>();

        // A player who is not grounded yields null, which ValidTarget rejects.
        StickyRoundedRectangle target = physics.IsGrounded() ? physics.getAttachedGround() : null;

        return ValidTarget(target) && !Owners.ContainsKey(target);

    }



    /// <summary>
    /// Checks the terrain, its rounded rect and its ground body all exist, are alive and enabled,
    /// and the body is initialized. Every per-frame path calls this before it touches platform.
    /// </summary>
    private static bool ValidTarget(StickyRoundedRectangle target)

    {

        return target != null &&

               !target.IsDestroyed &&

               target.isActiveAndEnabled &&

               target.rr != null &&

               !target.rr.IsDestroyed &&

               target.rr.enabled &&

               target.GetGroundBody() != null &&

               target.GetGroundBody().HasBeenInitialized;

    }



    public override void EnterAbility(PlayerInfo playerInfo, Action<AbilityExitInfo> onExitAbility)

    {

        info = playerInfo;

        exit = onExitAbility;

        lastPosition = info.position;



        StickyRoundedRectangle target = info.currentlyAttachedGround;

        // The checks are repeated against currentlyAttachedGround at entry. On failure the ability
        // exits at once, alive, at the current position.
        if (!ValidTarget(target) || Owners.ContainsKey(target))

        {

            ExitAbility(new AbilityExitInfo

            {

                position = info.position,

                isFacingRight = info.isFacingRight

            });

            return;

        }



        PlatformPossessionHandoff.EjectCreator(target);



        active = true;

        session = new PossessionSession();

        phase = Phase.Entering;

        entryElapsed = Fix.Zero;

        exitElapsed = Fix.Zero;

        AttachTerrain(target, target.GetSpriteRenderer().color);

        AudioManager.Get().Play("transform1");



        Vec2 offset = info.position - terrainBody.position;

        // Projects the world offset onto the terrain's right and up axes, giving a local offset
        // that UpdatePosition later rotates back with ComplexMul.
        entryLocalOffset = new Vec2(Vec2.Dot(offset, terrainBody.right),

            Vec2.Dot(offset, terrainBody.up));

        SpriteFrame[] enter = FaceAnimations.GetAnimation("Enter");

        // Entry length is the sum of the absolute frame durations plus one tick. For example,
        // three 4-tick frames give 13 ticks times FixedTimeStep. The extra tick keeps
        // entryDuration positive even for an empty animation.
        int enterTicks = 1;

        foreach (SpriteFrame frame in enter)

        {

            enterTicks += Math.Abs(frame.frameDuration);

        }

        entryDuration = (Fix)(long)enterTicks * GameTime.FixedTimeStep;

        terrainRenderer.color = previousColor;



        gameObject.SetActive(true);

        face.sharedMaterial = info.playerMaterial;

        face.enabled = true;

        SpriteFrame[] loop = FaceAnimations.GetAnimation("WidthLoop");

        // Reads frame 0, so "WidthLoop" needs at least one frame.
        faceReferenceSize = Mathf.Max(loop[0].sprite.bounds.size.x, loop[0].sprite.bounds.size.y);

        faceAnimator.enabled = true;

        // When the Enter animation completes, FinishEntry switches the phase to Holding.
        faceAnimator.beginAnimThenDoAction(enter, FinishEntry);

        UpdatePosition();

        Plugin.Log.LogInfo($"Possession entered: player {info.playerId}, terrain hierarchy {platform.HierarchyNumber}");

    }



    private void AttachTerrain(StickyRoundedRectangle target, Color naturalColor)

    {

        // Own the terrain until the ability is released.

        platform = target;

        // Adding before any other step claims the terrain even if a later line fails.
        Owners.Add(target, this);

        terrainBody = target.GetGroundBody();

        possessedStone = target.GetComponent<Boulder>();

        motion = target.GetComponent<AnimateVelocity>();

        if (motion != null)

        {

            previousRotationHome = motion.interpolateRotationHome;

            // Stop interpolating back to the home rotation while the terrain is held,

            // so its rendering follows the simulated rotation.

            motion.interpolateRotationHome = false;

        }

        terrainRenderer = target.GetSpriteRenderer();

        previousColor = naturalColor;

        // The tint comes from the material's _ShadowColor when it has one, otherwise from its main
        // colour. The alpha is copied from the natural colour, so the terrain's transparency does
        // not change.
        occupiedTint = info.playerMaterial.HasProperty("_ShadowColor")

            ? info.playerMaterial.GetColor("_ShadowColor")

            : info.playerMaterial.color;

        occupiedTint.a = naturalColor.a;

        terrainRenderer.color = occupiedTint;



        // Draw the animated face above the terrain's own sprite.

        face.sortingLayerID = terrainRenderer.sortingLayerID;

        // Sorting order plus 20 on the terrain's own layer keeps the face drawn above the terrain.
        face.sortingOrder = terrainRenderer.sortingOrder + 20;

    }



    /// <summary>

    /// Moves the held state from the current terrain to a freshly thrown stone, restoring

    /// the discarded terrain's colour and taking over the stone's body and renderer.

    /// </summary>

    internal bool TryTransferToStone(StickyRoundedRectangle source, StickyRoundedRectangle stone, Color naturalColor)

    {

        // Refuses the transfer unless this instance is entering or holding on exactly that source,
        // and the stone is valid, carries a Boulder and a renderer, and has no owner.
        if (!active ||

            (phase != Phase.Holding && phase != Phase.Entering) ||

            platform != source ||

            !ValidTarget(stone) ||

            stone.GetComponent<Boulder>() == null ||

            stone.GetSpriteRenderer() == null ||

            Owners.ContainsKey(stone))

        {

            return false;

        }



        // Detaching first restores the old terrain's colour and gives up its Owners entry before
        // the stone is claimed.
        DetachTerrain();

        AttachTerrain(stone, naturalColor);

        // TryFindExit's first sample reads this, so an exit from the stone starts at local
        // position zero.
        info.groundedLocalPosition = Fix.Zero;

        if (phase == Phase.Entering)

        {

            // Bring the stone to the end of the interrupted entrance smoothly rather

            // than replacing a lower anchor point with its held position on one frame.

            entryLocalOffset = Vec2.up * (stone.rr.CalcExtents().y + stone.rr.radius + info.radius);

            // Sets the stone's colour to the point the interrupted fade had reached, so it does
            // not jump to full tint.
            terrainRenderer.color = Color.Lerp(previousColor, occupiedTint, (float)EntryProgress());

        }

        UpdatePosition();

        Plugin.Log.LogInfo($"Possession transferred to thrown stone: player {info.playerId}, elapsed {session.Elapsed}");

        return true;

    }



    /// <summary>
    /// Runs each simulation step. Position is updated before the time check, so the player stays
    /// pinned even when scaled time is zero.
    /// </summary>
    public override void UpdateSim(Fix simDeltaTime)

    {

        if (!active)

        {

            return;

        }



        Player player = PlayerHandler.Get().GetPlayer(info.playerId);

        if (info.slimeController == null || info.slimeController.IsDestroyed ||

            player == null || !player.IsAlive)

        {

            // If the player is gone or dead, the terrain is released without a result and without
            // calling the exit callback.
            Release();

            gameObject.SetActive(false);

            return;

        }



        if (!ValidTarget(platform))

        {

            // Losing the terrain kills the bearer.
            Finish(true);

            return;

        }



        UpdatePosition();

        // During a time stop the scaled delta is zero or less, which freezes entry progress, the
        // hold timer and ejection.
        Fix scaled = simDeltaTime * GameTime.PlayerTimeScale;

        if (scaled <= Fix.Zero)

        {

            return;

        }



        if (phase == Phase.Entering)

        {

            entryElapsed += scaled;

            // Advance returns true once 6 units have passed in total or as soon as the ability
            // button is not held. Letting go of the button during entry therefore starts the exit
            // early.
            if (session.Advance(scaled, (Fix)6L, player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012))) BeginExit();

            // BeginExit with no free exit finishes the possession and lets go of the terrain.
            if (active) UpdatePosition();

            return;

        }



        if (phase == Phase.Holding)

        {

            Vec2 input = player.InputVector();

            if (possessedStone == null)

            {

                // Inside the deadzone the spin stops. Otherwise full stick with x = 1 gives an
                // angular velocity of -π/2·3.5, about -5.50.
                terrainBody.angularVelocity = Fix.Abs(input.x) < Constants.DEADZONE

                    ? Fix.Zero

                    : -input.x * Fix.PiOver2 * (Fix)3.5m;

            }

            else if (possessedStone.HasBeenDropped() && Fix.Abs(input.x) >= Constants.DEADZONE)

            {

                // A stone is only steered once it has been dropped.

                terrainBody.angularVelocity = -input.x * Fix.PiOver2 * (Fix)3.5m;

            }

            // Keeps the home rotation equal to the current rotation, so the terrain stays where it
            // was turned once interpolation is switched back on.
            if (motion != null)

            {

                motion.homeRotation = terrainBody.rotation;

            }

            if (session.Advance(scaled, (Fix)6L, player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012))) BeginExit();

            return;

        }



        // In PreparingExit and Ejecting, plain terrain stops spinning, but a stone keeps its
        // motion.
        if (possessedStone == null)

        {

            terrainBody.angularVelocity = Fix.Zero;

        }

        if (motion != null)

        {

            motion.homeRotation = terrainBody.rotation;

        }

        if (phase == Phase.Ejecting)

        {

            exitElapsed += scaled;

            UpdatePosition();

            // The ejection ends with the player alive.
            if (exitElapsed >= EjectionDuration)

            {

                Finish(false);

            }

        }

    }



    /// <summary>
    /// Kills the bearer when the terrain is wholly below the water line or past the left, right or
    /// top blast zones.
    /// </summary>
    public override void LateUpdateSim(Fix simDeltaTime)

    {

        if (active && ValidTarget(platform))

        {

            UpdatePosition();

            Vec2 extents = platform.rr.CalcExtents();

            // Vertical half-height of the rotated rounded rect. Unrotated (up.y = 1, right.y = 0)
            // it is extents.y + radius. Turned 90° it becomes extents.x + radius.
            Fix habitableRadius = Fix.Abs(terrainBody.up.y) * extents.y +

                Fix.Abs(terrainBody.right.y) * extents.x + platform.rr.radius;

            if (terrainBody.position.y + habitableRadius < SceneBounds.WaterHeight ||

                terrainBody.position.x < SceneBounds.BlastZone_XMin ||

                terrainBody.position.x > SceneBounds.BlastZone_XMax ||

                terrainBody.position.y > SceneBounds.BlastZone_YMax)

            {

                Finish(true);

            }

        }

    }



    /// <summary>
    /// World position is the terrain position plus the local offset rotated by the terrain's right
    /// vector. In Holding the offset stays zero, so the player sits at the terrain's centre.
    /// </summary>
    private void UpdatePosition()

    {

        lastPosition = terrainBody.position;

        Vec2 localOffset = Vec2.zero;

        if (phase == Phase.Entering)

        {

            // At progress 0 with a curve value of 0 the player sits at the full starting offset.
            // When the curve reaches 1 the offset is zero.
            localOffset = entryLocalOffset *

                (Fix.One - Fix.Clamp(EjectionCurve.Evaluate(EntryProgress()), Fix.Zero, Fix.One));

        }

        else if (phase == Phase.PreparingExit)

        {

            localOffset = exitStartLocalOffset;

        }

        else if (phase == Phase.Ejecting)

        {

            Fix progress = Fix.Clamp(exitElapsed / EjectionDuration, Fix.Zero, Fix.One);

            Fix eased = EjectionCurve.Evaluate(progress);

            // Moves from the start offset toward the exit offset by the eased progress, both
            // measured in the terrain's current frame.
            localOffset = Vec2.Lerp(exitStartLocalOffset, exitLocalOffset, eased);

        }



        lastPosition += Vec2.ComplexMul(terrainBody.right, localOffset);

        anchor.position = lastPosition;

        anchor.rotation = terrainBody.rotation;

        Player player = PlayerHandler.Get().GetPlayer(info.playerId);

        player?.SetPosition(lastPosition, info.slimeController);

    }



    /// <summary>
    /// Handles rendering only: the entry colour fade, face scaling, and the blink near the time
    /// limit.
    /// </summary>
    private void LateUpdate()

    {

        if (!active || face == null || !ValidTarget(platform))

        {

            return;

        }

        if (phase == Phase.Entering)

        {

            terrainRenderer.color = Color.Lerp(previousColor, occupiedTint, (float)EntryProgress());

        }

        Vec2 extents = platform.rr.CalcExtents();

        // Takes the smaller of the two half-sizes including corner radius. For example, with a
        // reference size of 1 and faceReferenceSize 0.8, the scale is 1·1.2/0.8 = 1.5, inside the
        // [0.15, 2] clamp.
        float referenceSize = Mathf.Min(

            (float)(extents.x + platform.rr.radius), (float)(extents.y + platform.rr.radius));

        float scale = Mathf.Clamp(

            referenceSize * 1.2f / Mathf.Max(faceReferenceSize, 0.01f), 0.15f, 2f);

        face.transform.localScale = new Vector3(scale, scale, 1f);

        // From 5 units onward, one second before the 6-unit limit, the face switches between dim
        // and white every 6 simulation ticks.
        bool warning = session.Elapsed >= (Fix)5L && Updater.SimulationTicks / 6 % 2 == 0;

        face.color = warning ? new Color(1f, 1f, 1f, 0.35f) : Color.white;

    }



    private Fix EntryProgress()

    {

        return Fix.Clamp(entryElapsed / entryDuration, Fix.Zero, Fix.One);

    }



    /// <summary>
    /// Callback from the animator. The guard ignores it if the possession has already ended or
    /// moved to another phase.
    /// </summary>
    private void FinishEntry()

    {

        if (!active || phase != Phase.Entering)

        {

            return;

        }



        phase = Phase.Holding;

        terrainRenderer.color = occupiedTint;

        faceAnimator.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));

        UpdatePosition();

    }



    private void BeginExit()

    {

        // If no free exit exists, the bearer dies at once instead of starting the exit animation.
        if (!TryFindExit(info.slimeController.GetComponent<PlayerPhysics>().radius,

                out Vec2 exitPosition, out _))

        {

            Finish(true);

            return;

        }



        Vec2 exitOffset = exitPosition - terrainBody.position;

        exitLocalOffset = new Vec2(Vec2.Dot(exitOffset, terrainBody.right),

            Vec2.Dot(exitOffset, terrainBody.up));

        // lastPosition still holds the player's current placed position, which becomes the
        // ejection's starting point.
        Vec2 current = lastPosition - terrainBody.position;

        exitStartLocalOffset = new Vec2(Vec2.Dot(current, terrainBody.right),

            Vec2.Dot(current, terrainBody.up));

        phase = Phase.PreparingExit;

        if (possessedStone == null)

        {

            terrainBody.angularVelocity = Fix.Zero;

        }

        AudioManager.Get().Play("transform3");

        // BeginEjection runs when "ToExit" finishes and starts the timed slide.
        faceAnimator.beginAnimThenDoAction(FaceAnimations.GetAnimation("ToExit"), BeginEjection);

    }



    private void BeginEjection()

    {

        if (!active || phase != Phase.PreparingExit)

        {

            return;

        }



        phase = Phase.Ejecting;

        exitElapsed = Fix.Zero;

        faceAnimator.beginAnimation(FaceAnimations.GetAnimation("Exit"));

    }



    private void Finish(bool dead)

    {

        // The result starts as an environmental death at the last position. The alive path
        // overwrites the position and adds velocities.
        AbilityExitInfo result = new AbilityExitInfo

        {

            position = lastPosition,

            isFacingRight = info.isFacingRight,

            radius = info.radius,

            killerId = Constants.ENVIRONMENTAL_PLAYER_ID,

            causeOfDeath = CauseOfDeath.DarknessTurret

        };



        // Provide the receding terrain's velocity and an impulse along that

        // terrain's own normal rather than raw world up.

        if (!dead && ValidTarget(platform))

        {

            Fix radius = info.slimeController.GetComponent<PlayerPhysics>().radius;

            // The search is repeated because the terrain may have moved since BeginExit. If no
            // spot is found the exit becomes a death, but the velocities are still filled in, with
            // the normal falling back to up.
            if (!TryFindExit(radius, out Vec2 safePosition, out Vec2 safeNormal))

            {

                dead = true;

                Plugin.Log.LogInfo("Possession exit blocked on every sampled surface; player is trapped.");

            }

            else

            {

                result.position = safePosition;

            }

            result.externalVelocity = terrainBody.velocity;

            // The player gets an impulse of 2 along the surface normal at the chosen exit spot.
            result.selfImposedVelocity = safeNormal * (Fix)2L;

        }



        result.isDead = dead;

        ExitAbility(result);

    }



    /// <summary>
    /// Tries 17 points on the terrain surface. Sample 0 is the player's grounded local position.
    /// Samples 1 to 16 are local positions 0, 1/16 … 15/16. Each candidate is pushed 0.125 out
    /// along the normal and accepted if it is above water, inside the scene bounds, and overlapping
    /// nothing.
    /// </summary>
    private bool TryFindExit(Fix radius, out Vec2 position, out Vec2 normal)

    {

        // Try the bearer's own spot on the terrain first, then sample along its

        // surface for a free position just outside it.

        for (int sample = 0; sample < 17; sample++)

        {

            Fix localPosition = sample == 0 ? info.groundedLocalPosition : (Fix)(long)(sample - 1) / (Fix)16L;

            Vec2 surface = platform.PositionFromLocalPlayerPos(localPosition, radius);

            normal = platform.currentNormal(surface);

            position = surface + normal * (Fix)0.125m;

            if (position.y > SceneBounds.WaterHeight && SceneBounds.IsInSceneBounds(position) &&

                DetPhysics.Get().circleCastRoundedRect(position, radius, ref exitHits) == 0)

            {

                return true;

            }

        }

        // On failure it returns the last position with an upward normal.
        position = lastPosition;

        normal = Vec2.up;

        return false;

    }



    /// <summary>
    /// The callback is cleared before it is invoked, so it fires at most once. It is skipped if the
    /// slime controller is gone.
    /// </summary>
    public override void ExitAbility(AbilityExitInfo result)

    {

        Release();

        gameObject.SetActive(false);

        Action<AbilityExitInfo> callback = exit;

        exit = null;

        if (callback != null && info.slimeController != null && !info.slimeController.IsDestroyed)

        {

            callback(result);

        }

    }



    /// <summary>
    /// Restores the colour and rotation settings and clears every terrain reference. A second call
    /// finds them null and changes nothing.
    /// </summary>
    private void DetachTerrain()

    {

        // Only remove this instance's ownership so another active possession is never disturbed.

        if (!ReferenceEquals(platform, null) && Owners.TryGetValue(platform, out PossessionAbility owner) && owner == this)

        {

            Owners.Remove(platform);

        }

        if (terrainRenderer != null)

        {

            terrainRenderer.color = previousColor;

        }

        if (motion != null && terrainBody != null && !terrainBody.IsDestroyed)

        {

            motion.homeRotation = terrainBody.rotation;

            motion.interpolateRotationHome = previousRotationHome;

            // Stops any spin left over from steering so the terrain does not keep turning after
            // release.
            terrainBody.angularVelocity = Fix.Zero;

        }

        platform = null;

        terrainBody = null;

        terrainRenderer = null;

        motion = null;

        possessedStone = null;

    }



    /// <summary>
    /// Does not deactivate the object or invoke the callback; the callers do that.
    /// </summary>
    private void Release()

    {

        DetachTerrain();

        if (face != null)

        {

            face.enabled = false;

        }

        if (faceAnimator != null)

        {

            faceAnimator.enabled = false;

        }

        active = false;

    }



    /// <summary>

    /// Ends an active possession early and ejects the player alive.

    /// </summary>

    internal void EndTemporaryUse()

    {

        if (!active)

        {

            return;

        }



        Finish(false);

    }



    internal void AbortForLevelReset()

    {

        // Release any terrain this instance owns without invoking the exit callback.

        Release();

        gameObject.SetActive(false);

        // With the callback cleared, a later ExitAbility will not report a result.
        exit = null;

    }



    public override void OnDestroyUpdatable()

    {

        Release();

    }



    private void OnDestroy()

    {

        Release();

    }



    private void OnDisable()

    {

        // Release clears active before the callers deactivate the object, so their own
        // SetActive(false) does not run Release a second time here.
        if (active)

        {

            Release();

        }

    }

}



/// <summary>

/// Accumulates possession time and reports when the hold should end.

/// </summary>

public sealed class PossessionSession

{

    public Fix Elapsed { get; private set; }



    /// <summary>
    /// A delta of zero or less neither counts nor ends the hold. For example, with a delta of 0.5
    /// and the button held, a duration of 6 returns true on the 12th call.
    /// </summary>
    public bool Advance(Fix delta, Fix duration, bool buttonDown)

    {

        if (delta <= Fix.Zero)

        {

            return false;

        }

        Elapsed += delta;

        return Elapsed >= duration || !buttonDown;

    }

}
