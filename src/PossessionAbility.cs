/*
 * Lets a player take over the ground they stand on. The player rides the terrain as a face, steers
 * its spin with the stick, and is pushed back out onto a free spot on its surface when the ability
 * button is released or six seconds pass. Face-animation callbacks (FinishEntry, BeginEjection)
 * and the timers in UpdateSim move the ability through its phases. UpdatePosition pins the player
 * to the terrain every tick, and the static Owners map keeps each platform to one possessor. Small
 * helpers draw trails on expansion shots and fading streaks after growth rays, the streaks
 * triggered by a Harmony postfix.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplArsenal
{
  public sealed class PossessionAbility : AbilityMonoBehaviour, IPlayerIdHolder
  {
    /// <summary>
    /// Shared across all instances. AttachTerrain adds an entry, and DetachTerrain removes it only
    /// while it still points at this instance. IsCastable, EnterAbility and TryTransferToStone
    /// refuse any platform already present.
    /// </summary>
    internal static readonly Dictionary<StickyRoundedRectangle, PossessionAbility> Owners = new Dictionary<StickyRoundedRectangle, PossessionAbility>();
    /// <summary>
    /// Entering slides the player from where they stood to the terrain centre during the Enter
    /// animation. Holding steers the terrain. PreparingExit waits on the ToExit animation. Ejecting
    /// moves the player out over EjectionDuration.
    /// </summary>
    private enum Phase { Entering, Holding, PreparingExit, Ejecting }

    public AnimationData FaceAnimations;
    /// <summary>
    /// Shapes both the entry slide and the ejection move in UpdatePosition.
    /// </summary>
    public AnimationCurveFixed EjectionCurve;
    public Fix EjectionDuration;

    private Phase phase;
    private Fix entryElapsed, entryDuration;
    /// <summary>
    /// Terrain-local offsets: x is measured along the terrain's right vector and y along its up
    /// vector, so a stored offset turns with the terrain.
    /// </summary>
    private Vec2 entryLocalOffset;
    private Fix exitElapsed;
    private Vec2 exitLocalOffset, exitStartLocalOffset;
    /// <summary>
    /// Largest side of the first WidthLoop sprite; LateUpdate divides by it to size the face to the
    /// terrain.
    /// </summary>
    private float faceReferenceSize;
    private PlayerInfo info;
    private Action<AbilityExitInfo> exit;
    private StickyRoundedRectangle platform;
    private BoplBody terrainBody;
    private AnimateVelocity motion;
    private Boulder possessedStone;
    private bool previousRotationHome;
    private Color previousColor, occupiedTint;
    private SpriteRenderer terrainRenderer, face;
    private SpriteAnimator faceAnimator;
    private FixTransform anchor;
    private PossessionSession session;
    private Vec2 lastPosition;
    private bool active;
    private SpriteRenderer exitPreview;
    private Vec2 previewPosition;
    private bool previewSafe;
    internal Color NaturalTerrainColor { get { return previousColor; } }
    /// <summary>
    /// Buffer reused by every circle cast in TryFindExit.
    /// </summary>
    private PhysicsParent[] exitHits = new PhysicsParent[32];
    public override bool IsRope { get { return false; } }
    public override bool CooldownStoppedDuringTimeStop { get { return true; } }
    public override bool IgnoreNextCooldown { get { return false; } }
    public override bool IsInstant() { return false; }
    public override Fix GetCooldown() { return (Fix)5.5m; }
    public override PlayerCollision GetPlayerCollision() { return null; }
    public override SlimeController GetSlimeController() { return this.info.slimeController; }
    public override void UpdateCooldowns(PlayerBody body) { }
    public override void Init() { }
    public int GetPlayerId() { return this.info.playerId; }
    public Material GetPlayerMaterial() { return this.info.playerMaterial; }
    public void SetPlayerId(int id) { this.info.playerId = id; }

    /// <summary>
    /// Builds the face and exit-preview children disabled. Registering with Updater is what makes
    /// UpdateSim and LateUpdateSim run.
    /// </summary>
    private void Awake()
    {
      this.anchor = base.GetComponent<FixTransform>();
      Updater.RegisterUpdatable(this);
      GameObject eyes = new GameObject("Possession eyes");
      eyes.transform.SetParent(base.transform, false);
      this.face = eyes.AddComponent<SpriteRenderer>();
      this.faceAnimator = eyes.AddComponent<SpriteAnimator>();
      this.faceAnimator.HierarchyNumber = 2; this.faceAnimator.AlwaysStopDuringTimeStop = true; this.faceAnimator.enabled = false;
      GameObject preview = new GameObject("Possession exit preview");
      preview.transform.SetParent(base.transform, false);
      this.exitPreview = preview.AddComponent<SpriteRenderer>(); this.exitPreview.enabled = false;
    }

    /// <summary>
    /// Before EnterAbility has set info there may be no slime controller, so this scans all
    /// updatables for the live one whose ability list holds this instance. The target is the
    /// attached ground only while the player is grounded.
    /// </summary>
    public override bool IsCastable(Player player)
    {
      if (player == null || this.active)
        return false;
      SlimeController slime = this.GetSlimeController();
      if (slime == null)
      {
        foreach (MonoUpdatable updatable in Updater.updatables)
        {
          SlimeController candidate = updatable as SlimeController;
          if (candidate != null && !candidate.IsDestroyed && candidate.abilities.Contains(this))
          { slime = candidate; break; }
        }
      }
      if (slime == null || slime.IsDestroyed)
        return false;
      PlayerPhysics physics = slime.GetComponent<PlayerPhysics>();
      StickyRoundedRectangle target = physics.IsGrounded() ? physics.getAttachedGround() : null;
      return ValidTarget(target) && !Owners.ContainsKey(target);
    }

    /// <summary>
    /// Requires the platform, its rounded rect and its initialized ground body to all be alive and
    /// enabled. The per-tick checks use it to end possession when terrain disappears.
    /// </summary>
    private static bool ValidTarget(StickyRoundedRectangle target)
    {
      return target != null && !target.IsDestroyed && target.isActiveAndEnabled && target.rr != null
        && !target.rr.IsDestroyed && target.rr.enabled && target.GetGroundBody() != null && target.GetGroundBody().HasBeenInitialized;
    }

    public override void EnterAbility(PlayerInfo playerInfo, Action<AbilityExitInfo> onExitAbility)
    {
      this.info = playerInfo; this.exit = onExitAbility; this.lastPosition = this.info.position;
      // Checked again at entry, because the attached ground may have changed since IsCastable; an
      // invalid or owned target exits at once with no death.
      StickyRoundedRectangle target = this.info.currentlyAttachedGround;
      if (!ValidTarget(target) || Owners.ContainsKey(target))
      { this.ExitAbility(new AbilityExitInfo { position = this.info.position, isFacingRight = this.info.isFacingRight }); return; }
      PlatformPossessionHandoff.EjectCreator(target);
      this.active = true; this.session = new PossessionSession(); this.phase = Phase.Entering;
      this.entryElapsed = Fix.Zero; this.exitElapsed = Fix.Zero;
      this.AttachTerrain(target, target.GetSpriteRenderer().color);
      AudioManager.Get().Play("transform1");
      // Projects the player's world offset onto the terrain axes. For example, an unrotated
      // terrain at (0,0) and a player at (0,2) give a local offset of (0,2), which UpdatePosition
      // shrinks toward the centre.
      Vec2 offset = this.info.position - this.terrainBody.position;
      this.entryLocalOffset = new Vec2(Vec2.Dot(offset, this.terrainBody.right), Vec2.Dot(offset, this.terrainBody.up));
      SpriteFrame[] entry = this.FaceAnimations.GetAnimation("Enter");
      // Entry length in ticks is one plus the absolute frame durations of the Enter animation, so
      // frames of 3, 4 and 5 give 13 ticks times the fixed step.
      int ticks = 1;
      foreach (SpriteFrame frame in entry) ticks += Math.Abs(frame.frameDuration);
      this.entryDuration = (Fix)ticks * GameTime.FixedTimeStep;
      // Undoes the tint AttachTerrain just applied, so LateUpdate can fade it in with entry
      // progress.
      this.terrainRenderer.color = this.previousColor;
      this.gameObject.SetActive(true); this.face.sharedMaterial = this.info.playerMaterial;
      this.exitPreview.sharedMaterial = this.info.playerMaterial; this.exitPreview.sprite = this.info.EntrySprite;
      // Draws the preview one order above the face.
      this.exitPreview.sortingLayerID = this.face.sortingLayerID; this.exitPreview.sortingOrder = this.face.sortingOrder + 1;
      this.face.enabled = true;
      SpriteFrame[] loop = this.FaceAnimations.GetAnimation("WidthLoop");
      this.faceReferenceSize = Mathf.Max(loop[0].sprite.bounds.size.x, loop[0].sprite.bounds.size.y);
      this.faceAnimator.enabled = true;
      // FinishEntry runs when the Enter animation ends and switches to Holding.
      this.faceAnimator.beginAnimThenDoAction(entry, this.FinishEntry);
      this.UpdatePosition();
      Plugin.Log.LogInfo("Possession entered: player " + this.info.playerId + ", terrain hierarchy " + this.platform.HierarchyNumber);
    }

    /// <summary>
    /// Claims the target in Owners and caches its body, boulder and AnimateVelocity. It saves and
    /// turns off rotation-home interpolation so the terrain can be spun. The tint comes from the
    /// player material's _ShadowColor when present, keeps the terrain's own alpha, and the face
    /// sorts 20 above the terrain.
    /// </summary>
    private void AttachTerrain(StickyRoundedRectangle target, Color naturalColor)
    {
      this.platform = target; Owners.Add(target, this); this.terrainBody = target.GetGroundBody();
      this.possessedStone = target.GetComponent<Boulder>(); this.motion = target.GetComponent<AnimateVelocity>();
      if (this.motion != null) { this.previousRotationHome = this.motion.interpolateRotationHome; this.motion.interpolateRotationHome = false; }
      this.terrainRenderer = target.GetSpriteRenderer(); this.previousColor = naturalColor;
      this.occupiedTint = this.info.playerMaterial.HasProperty("_ShadowColor") ? this.info.playerMaterial.GetColor("_ShadowColor") : this.info.playerMaterial.color;
      this.occupiedTint.a = naturalColor.a; this.terrainRenderer.color = this.occupiedTint;
      this.face.sortingLayerID = this.terrainRenderer.sortingLayerID; this.face.sortingOrder = this.terrainRenderer.sortingOrder + 20;
    }

    /// <summary>
    /// Works only while Entering or Holding and only from the current platform, onto a valid,
    /// unowned boulder with a renderer. Detaching first restores the old platform's colour and
    /// rotation settings. The grounded local position is zeroed so the first exit sample uses that
    /// spot on the stone.
    /// </summary>
    internal bool TryTransferToStone(StickyRoundedRectangle source, StickyRoundedRectangle stone, Color naturalColor)
    {
      if (!this.active || (this.phase != Phase.Holding && this.phase != Phase.Entering) ||
        this.platform != source || !ValidTarget(stone) || stone.GetComponent<Boulder>() == null || stone.GetSpriteRenderer() == null || Owners.ContainsKey(stone))
        return false;
      this.DetachTerrain(); this.AttachTerrain(stone, naturalColor); this.info.groundedLocalPosition = Fix.Zero;
      if (this.phase == Phase.Entering)
      {
        // The slide now starts from a point straight above the stone's centre, at its half height
        // plus rounding radius plus player radius, and the tint jumps to the current entry
        // progress.
        this.entryLocalOffset = Vec2.up * (stone.rr.CalcExtents().y + stone.rr.radius + this.info.radius);
        this.terrainRenderer.color = Color.Lerp(this.previousColor, this.occupiedTint, (float)this.EntryProgress());
      }
      this.UpdatePosition();
      Plugin.Log.LogInfo("Possession transferred to thrown stone: player " + this.info.playerId + ", elapsed " + this.session.Elapsed);
      return true;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
      if (!this.active)
        return;
      Player player = PlayerHandler.Get().GetPlayer(this.info.playerId);
      // If the player or their slime is gone, this releases without calling the exit callback;
      // lost terrain ends as a death.
      if (this.info.slimeController == null || this.info.slimeController.IsDestroyed || player == null || !player.IsAlive)
      { this.Release(); this.gameObject.SetActive(false); return; }
      if (!ValidTarget(this.platform))
      { this.Finish(true); return; }
      this.UpdatePosition();
      // Scaled by player time; with a zero or negative step only the position refresh above
      // happens.
      Fix delta = simDeltaTime * GameTime.PlayerTimeScale;
      if (delta <= Fix.Zero)
        return;
      if (this.phase == Phase.Entering)
      {
        this.entryElapsed += delta;
        // Six-second limit; Advance also reports true as soon as the button is up, so letting go
        // during entry starts the exit.
        if (this.session.Advance(delta, (Fix)6m, player.AbilityButtonIsDown(this.info.AbilityButtonUsedIndex012)))
          this.BeginExit();
        // BeginExit with no free exit finishes the possession and lets go of the terrain.
        if (this.active) this.UpdatePosition();
      }
      else if (this.phase == Phase.Holding)
      {
        Vec2 input = player.InputVector();
        Vec2 extents = this.platform.rr.CalcExtents();
        // Spin rate is -input.x · π/2 · 3.5 · speed. Full right input at speed 1 gives about -5.5
        // rad/s, so right turns clockwise. Plain terrain stops inside the deadzone; a stone only
        // takes input after it has been dropped, and keeps its last spin otherwise.
        Fix speed = ExpansionMath.PossessionSpeed(Fix.Max(extents.x, extents.y) + this.platform.rr.radius);
        if (this.possessedStone == null) this.terrainBody.angularVelocity = Fix.Abs(input.x) < Constants.DEADZONE ? Fix.Zero : -input.x * Fix.PiOver2 * (Fix)3.5m * speed;
        else if (this.possessedStone.HasBeenDropped() && Fix.Abs(input.x) >= Constants.DEADZONE) this.terrainBody.angularVelocity = -input.x * Fix.PiOver2 * (Fix)3.5m * speed;
        // Keeps AnimateVelocity's home angle equal to the current angle while the terrain is being
        // spun.
        if (this.motion != null) this.motion.homeRotation = this.terrainBody.rotation;
        if (this.session.Advance(delta, (Fix)6m, player.AbilityButtonIsDown(this.info.AbilityButtonUsedIndex012)))
          this.BeginExit();
      }
      else
      {
        // During both exit phases plain terrain stops spinning, so the stored offsets stay
        // meaningful; a stone keeps moving.
        if (this.possessedStone == null) this.terrainBody.angularVelocity = Fix.Zero;
        if (this.motion != null) this.motion.homeRotation = this.terrainBody.rotation;
        if (this.phase == Phase.Ejecting)
        {
          this.exitElapsed += delta; this.UpdatePosition();
          // The exit slide is complete, which is a living exit.
          if (this.exitElapsed >= this.EjectionDuration) this.Finish(false);
        }
      }
    }

    /// <summary>
    /// Each tick this refreshes the exit preview spot. groundExtent is the rotated box's vertical
    /// half size plus rounding; unrotated that is extents.y + radius. Terrain whose top drops below
    /// water (outside space levels), or whose centre leaves the blast zone's sides or top, kills
    /// the player.
    /// </summary>
    public override void LateUpdateSim(Fix simDeltaTime)
    { if (!this.active || !ValidTarget(this.platform)) return; this.UpdatePosition();
      Vec2 suggestedNormal;
      this.previewSafe = this.TryFindExit(this.info.slimeController.GetComponent<PlayerPhysics>().radius, out this.previewPosition, out suggestedNormal);
      Vec2 extents = this.platform.rr.CalcExtents(); Fix groundExtent = Fix.Abs(this.terrainBody.up.y) * extents.y + Fix.Abs(this.terrainBody.right.y) * extents.x + this.platform.rr.radius;
      if ((!Constants.isSpaceLevel && this.terrainBody.position.y + groundExtent < SceneBounds.WaterHeight) ||
        this.terrainBody.position.x < SceneBounds.BlastZone_XMin || this.terrainBody.position.x > SceneBounds.BlastZone_XMax || this.terrainBody.position.y > SceneBounds.BlastZone_YMax)
        this.Finish(true); }
    /// <summary>
    /// World position is the terrain centre plus the local offset rotated by the terrain's right
    /// vector. Holding uses a zero offset, so the player sits at the centre. Entering scales the
    /// entry offset by 1 − curve(progress). PreparingExit holds the start offset. Ejecting lerps
    /// from start to exit by curve(exitElapsed / EjectionDuration).
    /// </summary>
    private void UpdatePosition()
    {
      this.lastPosition = this.terrainBody.position;
      Vec2 local = Vec2.zero;
      if (this.phase == Phase.Entering)
      {
        local = this.entryLocalOffset * (Fix.One - Fix.Clamp(this.EjectionCurve.Evaluate(this.EntryProgress()), Fix.Zero, Fix.One));
      }
      else if (this.phase == Phase.PreparingExit)
      {
        local = this.exitStartLocalOffset;
      }
      if (this.phase == Phase.Ejecting)
      {
        Fix progress = Fix.Clamp(this.exitElapsed / this.EjectionDuration, Fix.Zero, Fix.One);
        Fix amount = this.EjectionCurve.Evaluate(progress);
        local = Vec2.Lerp(this.exitStartLocalOffset, this.exitLocalOffset, amount);
      }
      this.lastPosition += Vec2.ComplexMul(this.terrainBody.right, local);
      this.anchor.position = this.lastPosition; this.anchor.rotation = this.terrainBody.rotation;
      Player player = PlayerHandler.Get().GetPlayer(this.info.playerId);
      if(player != null) player.SetPosition(this.lastPosition, this.info.slimeController);
    }

    /// <summary>
    /// Render-side work: preview, tint fade, face size and the low-time blink.
    /// </summary>
    private void LateUpdate()
    {
      if (!this.active || this.face == null || !ValidTarget(this.platform))
        return;
      // The preview shows only in Entering or Holding, when the last search found a clear spot.
      this.exitPreview.enabled = this.previewSafe && (this.phase == Phase.Entering || this.phase == Phase.Holding);
      this.exitPreview.transform.position = (Vector3)this.previewPosition; this.exitPreview.transform.rotation = Quaternion.identity;
      float previewRadius = (float)this.info.slimeController.GetComponent<PlayerPhysics>().radius;
      float spriteWidth = this.exitPreview.sprite == null ? 1f : this.exitPreview.sprite.bounds.size.x;
      // Scales the preview so its width equals the player's diameter, then undoes the parent's
      // scale. With radius 0.5 and sprite width 1, desiredX is 1.
      float desiredX = previewRadius * 2f / Mathf.Max(0.01f, spriteWidth);
      this.exitPreview.transform.localScale = new Vector3(desiredX / Mathf.Max(0.001f, Mathf.Abs(this.transform.lossyScale.x)), desiredX / Mathf.Max(0.001f, Mathf.Abs(this.transform.lossyScale.y)), 1f);
      this.exitPreview.color = new Color(1f, 1f, 1f, 0.45f);
      Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(PlayerHandler.Get().GetPlayer(this.info.playerId), this.exitPreview);
      // Caps the preview alpha at 0.45 after the invisibility adjustment.
      Color pulse = this.exitPreview.color; pulse.a = Mathf.Min(0.45f, pulse.a); this.exitPreview.color = pulse;
      if (this.phase == Phase.Entering)
      {
        this.terrainRenderer.color = Color.Lerp(this.previousColor, this.occupiedTint, (float)this.EntryProgress());
      }
      Vec2 extents = this.platform.rr.CalcExtents();
      float minimumExtent = Mathf.Min((float)(extents.x + this.platform.rr.radius), (float)(extents.y + this.platform.rr.radius));
      // Face size is 1.2 × the smaller terrain half-size (rounding included) over the reference
      // sprite size, clamped to 0.15–2.
      float scale = Mathf.Clamp(minimumExtent * 1.2f / Mathf.Max(this.faceReferenceSize, 0.01f), 0.15f, 2f);
      this.face.transform.localScale = new Vector3(scale, scale, 1f);
      // From five seconds on, the face fades for six simulation ticks and shows solid for the next
      // six.
      bool warning = this.session.Elapsed >= (Fix)5m && (Updater.SimulationTicks / 6) % 2 == 0;
      this.face.color = warning ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
    }

    /// <summary>
    /// Entry progress from 0 to 1.
    /// </summary>
    private Fix EntryProgress()
    {
      return Fix.Clamp(this.entryElapsed / this.entryDuration, Fix.Zero, Fix.One);
    }

    /// <summary>
    /// Guarded so that a late animation callback after an exit or transfer does nothing.
    /// </summary>
    private void FinishEntry()
    {
      if (!this.active || this.phase != Phase.Entering)
        return;
      this.phase = Phase.Holding;
      this.terrainRenderer.color = this.occupiedTint;
      this.faceAnimator.beginAnimation(this.FaceAnimations.GetAnimation("WidthLoop"));
      this.UpdatePosition();
    }

    /// <summary>
    /// With no clear exit the player dies in place. Otherwise both the target spot and the player's
    /// current spot become terrain-local offsets, so the ejection path turns with the terrain.
    /// BeginEjection follows the ToExit animation.
    /// </summary>
    private void BeginExit()
    {
      Vec2 position, suggestedNormal;
      Fix radius = this.info.slimeController.GetComponent<PlayerPhysics>().radius;
      if (!this.TryFindExit(radius, out position, out suggestedNormal)) { this.Finish(true); return; }
      Vec2 offset = position - this.terrainBody.position;
      this.exitLocalOffset = new Vec2(Vec2.Dot(offset, this.terrainBody.right), Vec2.Dot(offset, this.terrainBody.up));
      Vec2 fromCenter = this.lastPosition - this.terrainBody.position;
      this.exitStartLocalOffset = new Vec2(Vec2.Dot(fromCenter, this.terrainBody.right), Vec2.Dot(fromCenter, this.terrainBody.up));
      this.phase = Phase.PreparingExit;
      if (this.possessedStone == null) this.terrainBody.angularVelocity = Fix.Zero;
      AudioManager.Get().Play("transform3");
      this.faceAnimator.beginAnimThenDoAction(this.FaceAnimations.GetAnimation("ToExit"), this.BeginEjection);
    }

    /// <summary>
    /// Same stale-callback guard as FinishEntry.
    /// </summary>
    private void BeginEjection()
    {
      if (!this.active || this.phase != Phase.PreparingExit) return;
      this.phase = Phase.Ejecting; this.exitElapsed = Fix.Zero;
      this.faceAnimator.beginAnimation(this.FaceAnimations.GetAnimation("Exit"));
    }

    /// <summary>
    /// Defaults to an environmental death at the last position. A living finish searches again,
    /// since the terrain may have moved since BeginExit, and becomes a death if no spot is clear.
    /// Launch velocity is the terrain's velocity plus the exit normal × 2 (upward when the search
    /// failed).
    /// </summary>
    private void Finish(bool dead)
    {
      AbilityExitInfo exitInfo = new AbilityExitInfo
      {
        position = this.lastPosition,
        isFacingRight = this.info.isFacingRight,
        radius = this.info.radius,
        killerId = Constants.ENVIRONMENTAL_PLAYER_ID,
        causeOfDeath = CauseOfDeath.DROWNING_IN_BEER
      };
      if (!dead && ValidTarget(this.platform))
      {
        Fix radius = this.info.slimeController.GetComponent<PlayerPhysics>().radius;
        Vec2 normal;
        Vec2 position;
        if (!this.TryFindExit(radius, out position, out normal)) { dead = true; Plugin.Log.LogInfo("Possession exit blocked on every sampled surface; player is trapped."); }
        else exitInfo.position = position;
        exitInfo.externalVelocity = this.terrainBody.velocity;
        exitInfo.selfImposedVelocity = normal * (Fix)2m;
      }
      exitInfo.isDead = dead;
      this.ExitAbility(exitInfo);
    }

    /// <summary>
    /// Tries 17 spots: first the player's grounded local position, then surface positions 0, 1/16 …
    /// 15/16. Each spot is lifted 0.125 along the surface normal and accepted if it clears the
    /// water, lies in scene bounds and the circle cast hits nothing. When none passes it returns
    /// the last position with an upward normal.
    /// </summary>
    private bool TryFindExit(Fix radius, out Vec2 position, out Vec2 normal)
    {
      for (int sample = 0; sample < 17; sample++)
      {
        Fix local = sample == 0 ? this.info.groundedLocalPosition : (Fix)(sample - 1) / (Fix)16m;
        Vec2 attachment = this.platform.PositionFromLocalPlayerPos(local, radius);
        normal = this.platform.currentNormal(attachment);
        position = attachment + normal * (Fix)0.125m;
        if (ExpansionMath.ClearsWater(position.y, radius, SceneBounds.WaterHeight, Constants.isSpaceLevel) && SceneBounds.IsInSceneBounds(position) &&
          DetPhysics.Get().circleCastRoundedRect(position, radius, ref this.exitHits) == 0)
          return true;
      }
      position = this.lastPosition; normal = Vec2.up; return false;
    }

    /// <summary>
    /// Releases the terrain first and clears the stored callback before invoking it, so it fires at
    /// most once, and never after the slime is destroyed.
    /// </summary>
    public override void ExitAbility(AbilityExitInfo result) { this.Release(); this.gameObject.SetActive(false); Action<AbilityExitInfo> callback = this.exit; this.exit = null; if (callback != null && this.info.slimeController != null && !this.info.slimeController.IsDestroyed) callback(result); }
    /// <summary>
    /// Hands the platform back: drops this instance's Owners entry and restores the colour and
    /// rotation-home setting with home set to the current angle. Spin is stopped even on a stone.
    /// </summary>
    private void DetachTerrain()
    {
      PossessionAbility existing;
      if (!ReferenceEquals(this.platform, null) && Owners.TryGetValue(this.platform, out existing) && existing == this) Owners.Remove(this.platform);
      if (this.terrainRenderer != null) this.terrainRenderer.color = this.previousColor;
      if (this.motion != null && this.terrainBody != null && !this.terrainBody.IsDestroyed) { this.motion.homeRotation = this.terrainBody.rotation; this.motion.interpolateRotationHome = this.previousRotationHome; this.terrainBody.angularVelocity = Fix.Zero; }
      this.platform = null; this.terrainBody = null; this.terrainRenderer = null; this.motion = null; this.possessedStone = null;
    }
    /// <summary>
    /// Can be called repeatedly; each call leaves the instance inactive with its visuals off.
    /// </summary>
    private void Release()
    { this.DetachTerrain(); if (this.face != null) this.face.enabled = false; if (this.exitPreview != null) this.exitPreview.enabled = false; this.previewSafe = false; if (this.faceAnimator != null) this.faceAnimator.enabled = false; this.active = false; }
    /// <summary>
    /// Forces a living exit if possession is still running.
    /// </summary>
    internal void EndTemporaryUse() { if (this.active) this.Finish(false); }
    /// <summary>
    /// Drops the callback so nothing reports back after the reset.
    /// </summary>
    internal void AbortForLevelReset() { this.Release(); this.gameObject.SetActive(false); this.exit = null; }
    public override void OnDestroyUpdatable() { this.Release(); }
    private void OnDestroy() { this.Release(); }
    /// <summary>
    /// Checks active because ExitAbility itself disables the object after releasing.
    /// </summary>
    private void OnDisable() { if (this.active) this.Release(); }
  }

  /// <summary>
  /// The lower limit is the camera bottom on space levels and two units below the water elsewhere.
  /// </summary>
  internal static class ProjectileBounds
  {
    internal static bool Outside(Vec2 at)
    {
      return ExpansionMath.ProjectileOutside(at, SceneBounds.BlastZone_XMin, SceneBounds.BlastZone_XMax,
        Constants.isSpaceLevel ? SceneBounds.Camera_YMin : SceneBounds.WaterHeight - (Fix)2m);
    }
  }

  /// <summary>
  /// Adds a trail to an expansion shot. Attach adds it only once.
  /// </summary>
  internal sealed class ProjectileTrace : MonoBehaviour
  {
    private TrailRenderer trail;
    private ExpansionShot owner;

    internal static void Attach(ExpansionShot shot)
    {
      if (shot.GetComponent<ProjectileTrace>() == null)
        shot.gameObject.AddComponent<ProjectileTrace>();
    }

    private void Awake()
    {
      this.owner = base.GetComponent<ExpansionShot>();
      this.trail = base.GetComponent<TrailRenderer>();
      if (this.trail == null)
        this.trail = base.gameObject.AddComponent<TrailRenderer>();
      this.trail.sharedMaterial = ExpansionCatalog.SpriteMaterial;
      this.trail.time = 0.16f; this.trail.minVertexDistance = 0.14f; this.trail.widthMultiplier = 1f;
      this.trail.startWidth = 0.23f; this.trail.endWidth = 0.025f; this.trail.numCapVertices = 2;
      this.trail.sortingLayerID = ExpansionCatalog.SortingLayer; this.trail.sortingOrder = ExpansionCatalog.SortingOrder;
      this.trail.Clear();
    }

    private void LateUpdate()
    {
      if (this.owner == null)
        return;
      LivingStatus status = base.GetComponent<LivingStatus>();
      // Emission stops while the shot is disabled or destroyed, time is stopped, or the shot is
      // frozen.
      this.trail.emitting = this.owner.enabled && !this.owner.IsDestroyed && !GameTime.IsTimeStopped() && (status == null || status.FreezeRemaining <= Fix.Zero);
      Color tint = this.owner.Kind == ExpansionKind.Ice ? new Color(0.65f, 0.98f, 1f, 0.65f) : new Color(0.3f, 1f, 0.95f, 0.65f);
      this.trail.startColor = tint;
      this.trail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
      // Widths follow the collider's scale, so a shot at scale 2 starts 0.46 wide.
      float scale = (float)base.GetComponent<IPhysicsCollider>().Scale;
      this.trail.startWidth = 0.23f * scale;
      this.trail.endWidth = 0.025f * scale;
    }
  }

  /// <summary>
  /// Short-lived line streaks, at most 24 alive at a time; OnDestroy and Reset keep the list in
  /// step.
  /// </summary>
  internal sealed class GrowthRayTrace : MonoBehaviour
  {
    private static readonly List<GrowthRayTrace> active = new List<GrowthRayTrace>();
    private LineRenderer line;
    private float age;
    private Color tint;

    internal static void Show(Vector2 start, Vector2 direction, float distance)
    { ShowTint(start, direction, distance, new Color(0.7f, 1f, 0.2f)); }

    internal static void ShowTint(Vector2 start, Vector2 direction, float distance, Color color)
    {
      if (distance <= 0f || active.Count >= 24)
        return;
      GameObject streak = new GameObject("Growth ray fading streak");
      GrowthRayTrace trace = streak.AddComponent<GrowthRayTrace>();
      trace.tint = color;
      trace.line = streak.AddComponent<LineRenderer>();
      trace.line.sharedMaterial = ExpansionCatalog.SpriteMaterial;
      trace.line.useWorldSpace = true; trace.line.positionCount = 2;
      trace.line.startWidth = 0.12f; trace.line.endWidth = 0.05f; trace.line.numCapVertices = 2;
      trace.line.sortingLayerID = ExpansionCatalog.SortingLayer; trace.line.sortingOrder = ExpansionCatalog.SortingOrder;
      trace.line.SetPosition(0, start);
      trace.line.SetPosition(1, start + direction.normalized * distance);
      active.Add(trace);
    }

    /// <summary>
    /// Fades over 0.2 s of player-scaled time that stops during time stop. At age 0.1 the start
    /// alpha is 0.2 and the end alpha is 0.08.
    /// </summary>
    private void Update()
    {
      if (!GameTime.IsTimeStopped())
        this.age += Time.deltaTime * (float)GameTime.PlayerTimeScale;
      if (this.age >= 0.2f)
      { UnityEngine.Object.Destroy(base.gameObject); return; }
      float alpha = 0.4f * (1f - this.age / 0.2f);
      this.line.startColor = new Color(this.tint.r, this.tint.g, this.tint.b, alpha);
      this.line.endColor = new Color(this.tint.r, this.tint.g, this.tint.b, alpha * 0.4f);
    }

    private void OnDestroy() { active.Remove(this); }

    /// <summary>
    /// Copies the list first, since destroying a streak later removes it from the list; clearing
    /// also forgets entries whose objects are already gone.
    /// </summary>
    internal static void Reset()
    {
      foreach (GrowthRayTrace trace in active.ToArray())
        if (trace != null) UnityEngine.Object.Destroy(trace.gameObject);
      active.Clear();
    }

    [HarmonyLib.HarmonyPatch(typeof(ShootScaleChange), "spawnRayCastEffect")]
    private static class NativeGrowthRay
    {
      /// <summary>
      /// Draws a streak only for growth rays, meaning a positive multiplier.
      /// </summary>
      private static void Postfix(ShootScaleChange __instance, Vector2 start, Vector2 dir, float dist)
      {
        if (__instance.ScaleChangerPrefab != null && __instance.ScaleChangerPrefab.multiplier > Fix.Zero)
          GrowthRayTrace.Show(start, dir, dist);
      }
    }
  }
}
