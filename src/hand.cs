/*
 * Runs a player's transformation into a hand that aims, reaches forward, grips and returns, and
 * can take an opponent's skill in the slot used to cast it. CreatePrefab builds an inactive
 * template from a MagnetGun copy, and Awake adds child renderers for the hand body, its eyes and a
 * stolen-skill icon. OnEnterAbility resets the per-cast state. Each UpdateSim step then moves
 * through the phases by way of Change, which restarts the phase timer. Grip calls TryGrab once,
 * which uses HandReach.Hit to pick the nearest eligible opponent, and Return ends in ExitAbility.
 * IconLayout separately computes a grid placement for icons.
 */
namespace BoplArsenal {
  using UnityEngine;

  public sealed class HandAbility : MonoUpdatable, IAbilityComponent {
    /// <summary>
    /// Phases run in declared order, and only Change advances them, zeroing elapsed each time.
    /// </summary>
    private enum Phase { Enter, Aim, Reach, Grip, Return }
    public Sprite OpenSprite, ReachSprite, CurlSprite, GripSprite;
    public AnimationData FaceAnimations;
    private Ability ability;
    private PlayerBody body;
    private PlayerPhysics physics;
    private DPhysicsBox hitbox;
    private SpriteRenderer root, visual, face, prize;
    private SpriteAnimator eyes;
    private PlayerInfo info;
    private Player player;
    private Vec2 direction;
    /// <summary>
    /// elapsed counts time since the current phase began, not since the cast. normalRadius is the
    /// physics radius at scale 1, kept so it can be rescaled on exit.
    /// </summary>
    private BoplFixedMath.Fix elapsed, normalRadius;
    /// <summary>
    /// grabbed limits TryGrab to one call per Grip. stolen decides whether ExitAbility destroys
    /// this object. exited makes UpdateSim and ExitAbility do nothing after the first exit.
    /// </summary>
    private bool grabbed, stolen, exited;
    private Phase phase;
    public SlimeController Owner => info.slimeController;
    public bool HasStolen => stolen;
    public Vec2 AimDirection => direction;

    /// <summary>
    /// The clone is made under an inactive staging parent, so Unity defers Awake on the copy and on
    /// the added HandAbility until the sprites and animations have been assigned.
    /// </summary>
    internal static GameObject CreatePrefab(MagnetGun source, Sprite open,
        Sprite reach, Sprite curl, Sprite grip, AnimationData faces) {
      var staging = new GameObject("Hand template staging");
      staging.SetActive(false);
      var copy = Object.Instantiate(source.gameObject, staging.transform);
      copy.SetActive(false);
      Object.DestroyImmediate(copy.GetComponent<MagnetGun>());
      // Children are destroyed from the last index down, so the remaining indices stay valid while
      // the list shrinks.
      for (var i = copy.transform.childCount - 1; i >= 0; i--)
        Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
      copy.GetComponent<SpriteAnimator>().enabled = false;
      AbilityAirControl.Configure(copy.GetComponent<PlayerPhysics>());
      var ability = copy.GetComponent<Ability>();
      ability.Cooldown = (BoplFixedMath.Fix)4L;
      ability.OnlyCastableOnGround = false;
      ability.KillPlayersOnContact = false;
      ability.cooldownStoppedDuringTimeStop = true;
      var hand = copy.AddComponent<HandAbility>();
      hand.HierarchyNumber = source.HierarchyNumber;
      hand.OpenSprite = open;
      hand.ReachSprite = reach;
      hand.CurlSprite = curl;
      hand.GripSprite = grip;
      hand.FaceAnimations = faces;
      copy.name = "Bopl stealing hand ability";
      // The copy was deactivated itself, so detaching it from staging leaves it inactive.
      copy.transform.SetParent(null, false);
      Object.DontDestroyOnLoad(copy);
      copy.hideFlags = HideFlags.DontSave;
      // Staging is destroyed only after the copy has been detached; otherwise the template would
      // be destroyed with it.
      Object.Destroy(staging);
      return copy;
    }

    void Awake() {
      Updater.RegisterUpdatable(this);
      ability = GetComponent<Ability>();
      body = GetComponent<PlayerBody>();
      physics = GetComponent<PlayerPhysics>();
      hitbox = GetComponent<DPhysicsBox>();
      root = GetComponent<SpriteRenderer>();
      // Sorting places the body at the root's order, the eyes one above and the stolen icon two
      // above. The root itself is hidden on enter and again every LateUpdate.
      visual = Child("Hand animated body", transform, root.sortingOrder);
      face = Child("Hand animated eyes", visual.transform, root.sortingOrder + 1);
      eyes = face.gameObject.AddComponent<SpriteAnimator>();
      eyes.HierarchyNumber = HierarchyNumber + 1;
      eyes.AlwaysStopDuringTimeStop = true;
      prize = Child("Hand stolen ability", visual.transform, root.sortingOrder + 2);
      // This material belongs to this instance and is released in OnDestroy.
      prize.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
    }

    private SpriteRenderer Child(string name, Transform parent, int order) {
      var child = new GameObject(name);
      child.transform.SetParent(parent, false);
      var renderer = child.AddComponent<SpriteRenderer>();
      renderer.sortingLayerID = root.sortingLayerID;
      renderer.sortingOrder = order;
      return renderer;
    }

    public override void Init() { }
    public void OnScaleChanged(BoplFixedMath.Fix multiplier) { }

    public void OnEnterAbility() {
      info = ability.GetPlayerInfo();
      player = PlayerHandler.Get().GetPlayer(info.playerId);
      physics.SyncPhysicsTo(info);
      AbilityAirControl.Enter(physics, body, info);
      // For example, radius 2 at scale 2 gives normalRadius 1, and the next line puts radius back
      // to 2.
      normalRadius = physics.radius / player.Scale;
      physics.radius = normalRadius * player.Scale;
      GetComponent<FixTransform>().offset = Vec2.zero;
      // For example, at scale 2 the hitbox extents are 4 by 2.6.
      hitbox.SetExtents(new Vec2((BoplFixedMath.Fix)2L, (BoplFixedMath.Fix)1.3m) * player.Scale);
      root.enabled = false;
      visual.sharedMaterial = face.sharedMaterial = info.playerMaterial;
      visual.transform.localPosition = Vector3.zero;
      visual.transform.localScale = Vector3.one;
      visual.sprite = OpenSprite;
      face.enabled = true;
      eyes.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));
      // face.sprite must already be set by beginAnimation. The scale makes the eyes 2.7 units
      // wide, so a 0.9-unit sprite gets scale 3.
      face.transform.localScale = Vector3.one * (2.7f / face.sprite.bounds.size.x);
      face.transform.localPosition = new Vector3(-0.85f, 0, -0.01f);
      prize.enabled = false;
      // A zero forwards vector falls back to right, so direction is never zero.
      direction = info.forwardsVector == Vec2.zero ? Vec2.right : Vec2.NormalizedSafe(info.forwardsVector);
      phase = Phase.Enter;
      elapsed = BoplFixedMath.Fix.Zero;
      grabbed = stolen = exited = false;
      AudioManager.Get().Play("transform3");
    }

    public override void UpdateSim(BoplFixedMath.Fix simDeltaTime) {
      if (exited) return;
      var dt = GameTime.FixedDeltaTime(info.playerId, simDeltaTime);
      // A zero or negative scaled step freezes every phase timer.
      if (dt <= BoplFixedMath.Fix.Zero) return;
      elapsed += dt;
      if (phase == Phase.Enter || phase == Phase.Aim) {
        var aim = player.AimVector();
        // Aim is read only in Enter and Aim, and only outside the deadzone. A released stick keeps
        // the last direction, and the direction is locked from Reach onward.
        if (Vec2.Magnitude(aim) > Constants.DEADZONE) direction = Vec2.NormalizedSafe(aim);
      }
      AbilityAirControl.Step(physics, body, simDeltaTime, phase == Phase.Enter || phase == Phase.Aim);
      // Rotating direction 90 degrees counterclockwise makes the body's right axis point along it;
      // direction (1,0) gives up (0,1).
      body.up = new Vec2(-direction.y, direction.x);
      hitbox.UpdatePhysicsPositions();

      if (phase == Phase.Enter) {
        AnimateTransition((float)(elapsed / (BoplFixedMath.Fix)0.12m));
        if (elapsed >= (BoplFixedMath.Fix)0.12m) Change(Phase.Aim);
      } else if (phase == Phase.Aim) {
        visual.sprite = OpenSprite;
        // The x and y scales move in opposite directions, so the wobble squashes rather than
        // grows. At most it is ±0.035.
        var wait = Mathf.Sin((float)elapsed * 9f) * 0.035f;
        visual.transform.localScale = new Vector3(1 + wait, 1 - wait, 1);
        // Aim lasts as long as the cast button is held; releasing it starts the reach.
        if (!player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012)) Change(Phase.Reach);
      } else if (phase == Phase.Reach) {
        var t = Mathf.Clamp01((float)(elapsed / (BoplFixedMath.Fix)0.12m));
        // At t = 0.5 this shows ReachSprite, with x position 1 and scale 1.2 by 0.94.
        visual.sprite = t < 0.25f ? OpenSprite : t < 0.8f ? ReachSprite : CurlSprite;
        visual.transform.localPosition = new Vector3(t * 2, 0, 0);
        visual.transform.localScale = new Vector3(1 + 0.4f * t, 1 - 0.12f * t, 1);
        if (elapsed >= (BoplFixedMath.Fix)0.12m) Change(Phase.Grip);
      } else if (phase == Phase.Grip) {
        visual.sprite = elapsed < (BoplFixedMath.Fix)0.04m ? CurlSprite : GripSprite;
        // The grab happens once, 0.04 s into Grip, and Grip lasts 0.18 s.
        if (!grabbed && elapsed >= (BoplFixedMath.Fix)0.04m) { grabbed = true; TryGrab(); }
        if (elapsed >= (BoplFixedMath.Fix)0.18m) Change(Phase.Return);
      } else {
        var t = Mathf.Clamp01((float)(elapsed / (BoplFixedMath.Fix)0.16m));
        visual.transform.localPosition = new Vector3((1 - t) * 2, 0, 0);
        visual.sprite = t < 0.35f ? GripSprite : t < 0.65f ? CurlSprite : ReachSprite;
        // This plays the entry transition backwards. At t = 0.825 it passes 0.5, the sprite swap,
        // and at t = 1 it passes 0, the player's entry sprite.
        if (t > 0.65f) AnimateTransition((1 - t) / 0.35f);
        // This overrides the 0.45 scale set by TryGrab, shrinking the icon from 1.1 to 0 over the
        // return.
        prize.transform.localScale = Vector3.one * (1.1f * (1 - t));
        if (elapsed >= (BoplFixedMath.Fix)0.16m) ExitAbility(default);
      }
      face.flipY = direction.x < BoplFixedMath.Fix.Zero;
    }

    void Change(Phase next) {
      phase = next;
      elapsed = BoplFixedMath.Fix.Zero;
      if (next == Phase.Grip) eyes.beginAnimation(FaceAnimations.GetAnimation("ToExit"));
      if (next == Phase.Return) eyes.beginAnimation(FaceAnimations.GetAnimation("WidthLoop"));
    }

    /// <summary>
    /// This is used for both entry and exit. The eyes are visible only while the open hand is
    /// shown.
    /// </summary>
    void AnimateTransition(float t) {
      t = Mathf.Clamp01(t);
      visual.sprite = t < 0.5f ? info.EntrySprite : OpenSprite;
      face.enabled = t >= 0.5f;
      // Here squeeze is 1 at both ends and 0 at t = 0.5. The sprite is squeezed thinnest at the swap,
      // for example x scale 0.35 at t = 0.5 and 1.0 at t = 0.
      var squeeze = Mathf.Abs(t * 2 - 1);
      visual.transform.localScale = new Vector3(0.35f + 0.65f * squeeze, 1.2f - 0.2f * squeeze, 1);
    }

    /// <summary>
    /// Candidates are live SlimeControllers of other players on another team that have a skill in
    /// the slot used to cast. Ties in distance keep the earlier candidate, because only a strictly
    /// smaller distance replaces best.
    /// </summary>
    void TryGrab() {
      AbilityAudio.Play("hand-grab", 0.5f, 1f);
      SlimeController best = null;
      var bestDistance = BoplFixedMath.Fix.MaxValue;
      foreach (MonoUpdatable updatable in Updater.updatables) {
        var target = updatable as SlimeController;
        if (target == null || target.IsDestroyed || target.playerNumber == info.playerId) continue;
        if (AbilityTheft.FindSkill(target, info.AbilityButtonUsedIndex012).associatedGameObject == null) continue;
        var targetPlayer = PlayerHandler.Get().GetPlayer(target.playerNumber);
        if (targetPlayer.Team == player.Team) continue;
        // An inactive slime is taken to be transformed, so the collider of its first active,
        // undestroyed ability is used instead.
        IPhysicsCollider collider = target.gameObject.activeSelf ? target.GetComponent<IPhysicsCollider>() : null;
        if (collider == null) {
          foreach (var ability in target.abilities)
            if (ability != null && !ability.IsDestroyed && ability.gameObject.activeSelf) {
              collider = ability.GetComponent<IPhysicsCollider>();
              break;
            }
        }
        if (collider == null || collider.IsDestroyed || !collider.enabled) continue;
        var offset = collider.position - body.position;
        var targetRadius = target.GetComponent<PlayerPhysics>().radius;
        // The reach strip is 6.2 long and 1.6 half-wide, both times the player's scale.
        if (!HandReach.Hit(offset, direction, targetRadius,
            (BoplFixedMath.Fix)6.2m * player.Scale, (BoplFixedMath.Fix)1.6m * player.Scale, out var distance) || distance >= bestDistance) continue;
        var offsetLength = Vec2.Magnitude(offset);
        // The raycast skips targets with a rounded rect between the hand and them. Offsets of 0.01
        // or less skip the raycast, which avoids normalizing a near-zero vector.
        if (offsetLength > (BoplFixedMath.Fix)0.01m && DetPhysics.Get().RaycastToClosestRoundedRect(body.position, offset / offsetLength, offsetLength)) continue;
        best = target;
        bestDistance = distance;
      }
      if (best == null) return;
      // The icon is read before Steal, so it reflects the target's slot as it stood before the
      // call.
      var icon = AbilityTheft.FindSkill(best, info.AbilityButtonUsedIndex012).sprite;
      stolen = AbilityTheft.Steal(this, best, info.AbilityButtonUsedIndex012);
      if (!stolen) return;
      prize.sprite = icon;
      prize.transform.localPosition = new Vector3(0.6f, 0, -0.02f);
      prize.transform.localScale = Vector3.one * 0.45f;
      prize.enabled = true;
    }

    void LateUpdate() {
      // Returns until Awake has built the child renderers.
      if (visual == null) return;
      root.enabled = false;
      // The children copy the hidden root's colour each frame, then apply invisibility fading to
      // each one.
      visual.color = face.color = prize.color = root.color;
      Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, visual);
      Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, face);
      Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, prize);
    }
    void OnDestroy() {
      if (prize != null && prize.sharedMaterial != null) Object.Destroy(prize.sharedMaterial);
    }

    /// <summary>
    /// Restores rotation, gravity and radius, fills exitInfo from the current physics state, and
    /// hands it to Ability. The object is destroyed only after a successful steal.
    /// </summary>
    public void ExitAbility(AbilityExitInfo exitInfo) {
      if (exited) return;
      exited = true;
      body.rotation = BoplFixedMath.Fix.Zero;
      physics.gravity_modifier = BoplFixedMath.Fix.One;
      AbilityAirControl.PrepareExit(physics, body);
      // Uses the current scale, so a scale change during the cast applies on exit.
      physics.radius = normalRadius * player.Scale;
      exitInfo.groundedSpeed = physics.groundedSpeed;
      exitInfo.isGrounded = physics.IsGrounded();
      // A purely vertical direction counts as facing right.
      exitInfo.isFacingRight = direction.x >= BoplFixedMath.Fix.Zero;
      exitInfo.position = body.position;
      exitInfo.selfImposedVelocity = body.selfImposedVelocity;
      exitInfo.externalVelocity = body.externalVelocity;
      exitInfo.currentlyAttachedGround = physics.getAttachedGround();
      exitInfo.lastSprite = info.EntrySprite;
      exitInfo.groundedLocalPosition = physics.LocalPlatformPos;
      exitInfo.radius = physics.radius;
      ability.ExitAbility(exitInfo);
      if (stolen) Updater.DestroyFix(gameObject);
    }
  }

  /// <summary>
  /// Splits offset into a part along the aim and a part across it. outside is how far the target's
  /// centre lies beyond the strip's side. The hit distance is along minus the circle's half-chord
  /// at that depth. Example: offset (5,2), direction (1,0), radius 1, halfWidth 1.6 gives outside
  /// 0.4 and distance 5 - sqrt(0.84) ≈ 4.08, a hit for reach 6.2.
  /// </summary>
  public static class HandReach {
    public static bool Hit(Vec2 offset, Vec2 direction, BoplFixedMath.Fix radius,
        BoplFixedMath.Fix reach, BoplFixedMath.Fix halfWidth, out BoplFixedMath.Fix distance) {
      var along = Vec2.Dot(offset, direction);
      var across = Vec2.Dot(offset, new Vec2(-direction.y, direction.x));
      var outside = BoplFixedMath.Fix.Max(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.Abs(across) - halfWidth);
      distance = BoplFixedMath.Fix.MaxValue;
      // A circle that misses the strip, or a centre behind the hand, fails.
      if (outside > radius || along < BoplFixedMath.Fix.Zero) return false;
      distance = BoplFixedMath.Fix.Max(BoplFixedMath.Fix.Zero, along - BoplFixedMath.Fix.Sqrt(radius * radius - outside * outside));
      return distance <= reach;
    }
    /// <summary>
    /// The result is 0 when newCooldown covers the original remaining time. Otherwise it is the
    /// negative of the excess; for example, original 4, elapsed 1 and new 2 give -1.
    /// </summary>
    public static BoplFixedMath.Fix StolenCooldown(BoplFixedMath.Fix elapsed,
        BoplFixedMath.Fix originalCooldown, BoplFixedMath.Fix newCooldown) {
      var remaining = BoplFixedMath.Fix.Max(newCooldown, BoplFixedMath.Fix.Max(BoplFixedMath.Fix.Zero, originalCooldown - elapsed));
      return newCooldown - remaining;
    }
  }

  public struct IconLayout {
    public int Rows;
    public float Cell, EntrySize, Left, Top;
    /// <summary>
    /// Rows use ceiling division, so 7 items in 3 columns give 3 rows. Cell is the smaller of the
    /// width term and the height term. For example, width 10 and height 10 give min(7.6/3, 8.25/3)
    /// ≈ 2.53. Then Left is -3.8 and Top is 3.7, centring the grid horizontally.
    /// </summary>
    public static IconLayout Fit(int count, int columns, float width, float height, float largestScale) {
      // Rejecting non-positive inputs also prevents division by zero in Rows, Cell and EntrySize.
      if (count < 1 || columns < 1 || width <= 0 || height <= 0 || largestScale <= 0)
        throw new System.ArgumentOutOfRangeException("Grid dimensions must be positive.");
      var layout = new IconLayout { Rows = (count + columns - 1) / columns };
      var sideMargins = width * 0.12f;
      var header = height * 0.13f;
      var footerClearance = height * 0.045f;
      var availableHeight = height - header - footerClearance;
      layout.Cell = System.Math.Min((width - 2 * sideMargins) / columns, availableHeight / layout.Rows);
      // The entry with the largest scale fills 88% of a cell.
      layout.EntrySize = layout.Cell * 0.88f / largestScale;
      layout.Left = -columns * layout.Cell / 2f;
      layout.Top = height / 2f - header;
      return layout;
    }
  }
}
