// Stand-in for the game's own abilities and objects that the plug-in reads or patches: the
// platform transformation, guns and their rays, throws, spikes, drills, engines, ropes, beams,
// explosions, items and projectiles. Each keeps the members the plug-in reaches and does its
// plain job when cast.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum DuplicatePattern { Raycast, cross, line, Circle }

/// <summary>A throwable or pickable object.</summary>
public class Item : MonoUpdatable
{
    public int OwnerId;
    public int nrOfClonesWhenDuplicated = 1;
    public Fix duplicate_spacing = Fix.One;
    public DuplicatePattern duplicatePattern = DuplicatePattern.line;
    public Fix StartingMass = Fix.One;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

public class Projectile : MonoUpdatable
{
    public int PlayerOwnerId;
    public bool canHurtOwner, IgnitesExplosives = true;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

public class Orb : MonoUpdatable { void Awake() { Updater.RegisterUpdatable(this); } public override void Init() { } public override void UpdateSim(Fix simDeltaTime) { } }
/// <summary>An ability lying in the level: the first slime that touches it receives the ability as an additional one.</summary>
public class DynamicAbilityPickup : MonoUpdatable, ICollisionCallback
{
    public NamedSprite ability;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { GetComponent<DPhysicsShape>()?.RegisterCollisionCallback(this); }
    public override void UpdateSim(Fix simDeltaTime) { }
    public void OnCollide(CollisionInformation collision)
    {
        SlimeController slime = collision.colliderPP.fixTrans != null ? collision.colliderPP.fixTrans.GetComponent<SlimeController>() : null;
        if (IsDestroyed || slime == null || ability.associatedGameObject == null) return;
        GameObject instance = FixTransform.InstantiateFixed(ability.associatedGameObject, slime.GetComponent<PlayerBody>().position);
        instance.SetActive(false);
        slime.AddAdditionalAbility(instance.GetComponent<AbilityMonoBehaviour>(), ability.sprite, ability.associatedGameObject);
        Updater.DestroyFix(gameObject);
    }
}
/// <summary>A thrown grenade: its fuse runs once thrown, then it explodes.</summary>
public class Grenade : MonoUpdatable
{
    public BoplBody body;
    public bool hasBeenThrown, timedExplosion = true;
    public Fix selfDestructDelay = (Fix)3L;
    public Explosion explosionPrefab;
    void Awake() { Updater.RegisterUpdatable(this); body = GetComponent<BoplBody>(); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!hasBeenThrown || !timedExplosion) return;
        selfDestructDelay -= simDeltaTime;
        if (selfDestructDelay <= Fix.Zero) Detonate();
    }
    public void Detonate()
    {
        if (explosionPrefab != null) FixTransform.InstantiateFixed(explosionPrefab, body.position);
        Updater.DestroyFix(gameObject);
    }
}
public class Arrow : MonoUpdatable { void Awake() { Updater.RegisterUpdatable(this); } public override void Init() { } public override void UpdateSim(Fix simDeltaTime) { } }
public class Missile : MonoUpdatable { void Awake() { Updater.RegisterUpdatable(this); } public override void Init() { } public override void UpdateSim(Fix simDeltaTime) { } }
/// <summary>A smoke cloud that burns up when lit.</summary>
public class FlammableSmoke : MonoUpdatable
{
    public bool ignited;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { if (ignited) Updater.DestroyFix(gameObject); }
    public void Ignite() { ignited = true; }
}
public class ShakablePlatform : MonoUpdatable { void Awake() { Updater.RegisterUpdatable(this); } public override void Init() { } public override void UpdateSim(Fix simDeltaTime) { } }

public class Boulder : MonoUpdatable
{
    bool dropped;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    public bool HasBeenDropped() => dropped;
    public void Drop() { dropped = true; }
}

/// <summary>A blast that kills the players it touches, then fades.</summary>
public class Explosion : MonoUpdatable
{
    public int PlayerOwnerId;
    public Fix lifetime = (Fix)0.3m;
    Fix age;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { age = Fix.Zero; }
    public override void UpdateSim(Fix simDeltaTime) { age += simDeltaTime; if (age >= lifetime) Updater.DestroyFix(gameObject); }
}

public class Mine : MonoUpdatable
{
    public Explosion Explosion;
    public string SoundToPlayOnDetonation = "mineExplosion";
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

/// <summary>The ability the "Platform" icon casts: the slime turns into a platform for a while.</summary>
public class PlatformTransform : MonoUpdatable, IAbilityComponent
{
    public enum State { Entering, Platform, Leaving }
    public AnimationData animData;
    public AnimationCurveFixed EjectionCurve01 = new AnimationCurveFixed(new Vec2(Fix.Zero, Fix.Zero), new Vec2(Fix.One, Fix.One));
    public Fix TimeInExit = (Fix)0.3m;
    public GameObject platformPrefab;
    [SerializeField] StickyRoundedRectangle StickyRect;
    [SerializeField] State state;
    [SerializeField] Fix timePassed;
    [SerializeField] Fix exitTime = (Fix)4L;
    [SerializeField] SpriteRenderer cursorRenderer;
    Ability ability;
    PlayerInfo info;

    void Awake() { Updater.RegisterUpdatable(this); ability = GetComponent<Ability>(); }
    public override void Init() { }
    public void OnScaleChanged(Fix scaleMultiplier) { }

    public void OnEnterAbility()
    {
        info = ability.GetPlayerInfo();
        state = State.Entering; timePassed = Fix.Zero;
        StickyRect = FixTransform.InstantiateFixed(platformPrefab, info.position).GetComponent<StickyRoundedRectangle>();
        GetComponent<SpriteAnimator>()?.beginAnimThenDoAction(animData.GetAnimation("Enter"), () => state = State.Platform);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (state == State.Leaving) return;
        timePassed += GameTime.FixedDeltaTime(info.playerId, simDeltaTime);
        if (timePassed < exitTime) return;
        state = State.Leaving;
        GetComponent<SpriteAnimator>().beginAnimThenDoAction(animData.GetAnimation("ToExit"), beginEjection);
    }

    /// <summary>The slime pops out on top of its platform, which stays in the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void beginEjection()
    {
        if (StickyRect == null) return;
        Vec2 at = StickyRect.GetClosestPoint(StickyRect.GetGroundBody().position + Vec2.up * (Fix)100L) + Vec2.up * info.radius;
        StickyRect = null;
        ExitAbility(new AbilityExitInfo { position = at, radius = info.radius });
    }
    public void ExitAbility(AbilityExitInfo exitInfo) => ability.ExitAbility(exitInfo);
}

/// <summary>A game ability that lasts while its button is held and hands the slime back where it is when released.</summary>
public abstract class HeldAbility : MonoUpdatable, IAbilityComponent
{
    protected Ability ability;
    protected PlayerInfo cast;
    protected void Awake() { Updater.RegisterUpdatable(this); ability = GetComponent<Ability>(); }
    public override void Init() { }
    public void OnScaleChanged(Fix scaleMultiplier) { }
    public virtual void OnEnterAbility() { cast = ability.GetPlayerInfo(); }
    public override void UpdateSim(Fix simDeltaTime)
    {
        Player player = PlayerHandler.Get().GetPlayer(cast.playerId);
        if (player == null || player.AbilityButtonIsDown(cast.AbilityButtonUsedIndex012)) return;
        Released();
        ExitAbility(new AbilityExitInfo { position = GetComponent<FixTransform>().position, radius = cast.radius, isFacingRight = cast.isFacingRight });
    }
    /// <summary>What the ability does as its button comes up.</summary>
    protected virtual void Released() { }
    /// <summary>Whoever ends it, the slime comes back where the ability is.</summary>
    public virtual void ExitAbility(AbilityExitInfo exitInfo)
    {
        exitInfo.position = GetComponent<FixTransform>().position; exitInfo.radius = cast.radius; exitInfo.isFacingRight = cast.isFacingRight;
        ability.ExitAbility(exitInfo);
    }
}

/// <summary>The "Magnet gun": the caster aims a magnet while the button is held.</summary>
public class MagnetGun : HeldAbility
{
    public override void OnEnterAbility() { base.OnEnterAbility(); AudioManager.Get()?.Play("magnetEnter"); }
}

/// <summary>The "Bow": aims while held and looses an arrow along the aim on release.</summary>
public class BowTransform : HeldAbility
{
    public Fix maxSlowMoSpeed = (Fix)5L;
    public BoplBody ArrowPrefab;
    public Fix arrowSpeed = (Fix)40L;
    protected override void Released()
    {
        Vec2 aim = Vec2.NormalizedSafe(PlayerHandler.Get().GetPlayer(cast.playerId).AimVector());
        BoplBody arrow = FixTransform.InstantiateFixed(ArrowPrefab, GetComponent<FixTransform>().position + aim * (Fix)1.5m);
        arrow.StartVelocity = aim * arrowSpeed;
        arrow.GetComponent<Projectile>().PlayerOwnerId = cast.playerId;
    }
}

/// <summary>The "Grenade" throw: charges while held and throws its item along the aim on release.</summary>
public class ThrowItem2 : HeldAbility
{
    public AnimationData animData;
    public BoplBody ItemPrefab;
    public Fix ThrowForceGainSpeed = (Fix)2L, minThrowForce = (Fix)10L, maxThrowForce = (Fix)60L;
    public Fix minIndicatorSize = (Fix)0.5m, maxIndicatorSize = (Fix)1.5m;
    Fix held;
    public override void OnEnterAbility() { base.OnEnterAbility(); held = Fix.Zero; }
    public override void UpdateSim(Fix simDeltaTime) { held += simDeltaTime; base.UpdateSim(simDeltaTime); }
    protected override void Released()
    {
        Player player = PlayerHandler.Get().GetPlayer(cast.playerId);
        Fix force = Fix.Lerp(minThrowForce, maxThrowForce, Fix.Clamp01(held * ThrowForceGainSpeed));
        BoplBody item = FixTransform.InstantiateFixed(ItemPrefab, GetComponent<FixTransform>().position + Vec2.up);
        item.StartVelocity = Vec2.NormalizedSafe(player.AimVector()) * force / Fix.Max(ItemPrefab.StartingMass, (Fix)0.01m);
        Grenade grenade = item.GetComponent<Grenade>();
        if (grenade != null) grenade.hasBeenThrown = true;
        AudioManager.Get()?.Play("throwSmallItem");
    }
}

/// <summary>The "Push" ability: steers the platform it was cast on while held.</summary>
public class ControlPlatform : HeldAbility
{
    [SerializeField] AnimationData animData;
    public override void UpdateSim(Fix simDeltaTime)
    {
        Player player = PlayerHandler.Get().GetPlayer(cast.playerId);
        BoplBody platform = cast.currentlyAttachedGround != null ? cast.currentlyAttachedGround.GetGroundBody() : null;
        if (player != null && platform != null && platform.HasBeenInitialized) platform.velocity = player.InputVector() * (Fix)10L;
        base.UpdateSim(simDeltaTime);
    }
}

public struct PlatformColors { public PlatformType type; public Color light, medium, dark; }

/// <summary>The "Drill": digs through platforms while held.</summary>
public class Drill : HeldAbility
{
    public Fix drillstr = (Fix)30L, minUndergroundSpeed = (Fix)15L;
    public PlatformColors[] platformDependentColors = new PlatformColors[0];
    [SerializeField] SpriteRenderer slimeTrail_dark, slimeTrail_medium, slimeTrail_light;
    [SerializeField] bool isUnderground;
    [SerializeField] StickyRoundedRectangle currentPlatform;
    [SerializeField] PlayerBody body;
    [SerializeField] PlayerInfo playerInfo;
    [SerializeField] Fix gravityStr = (Fix)1L, strongGravity = (Fix)2L;
    public override void OnEnterAbility() { base.OnEnterAbility(); playerInfo = cast; body = GetComponent<PlayerBody>(); currentPlatform = cast.currentlyAttachedGround; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix SimDeltaTime) { base.UpdateSim(SimDeltaTime); }
    /// <summary>Underground while its body is inside a platform.</summary>
    public override void LateUpdateSim(Fix simDeltaTime) { isUnderground = body != null && DetPhysics.Get() != null && DetPhysics.Get().PointCheckAllRoundedRects(body.position); }
}

/// <summary>The "Engine": plants a rocket engine on the platform under the caster.</summary>
public class PlaceRocketEngine : HeldAbility
{
    [SerializeField] GameObject plantablePrefab;
    public override void OnEnterAbility()
    {
        base.OnEnterAbility();
        if (plantablePrefab == null || cast.currentlyAttachedGround == null) return;
        FixTransform.InstantiateFixed(plantablePrefab, cast.position).GetComponent<RocketEngine>().AttachToPlatform(cast.currentlyAttachedGround, cast.groundedLocalPosition);
    }
}

/// <summary>A rocket engine planted on a platform: it pushes the platform away from the side it sits on.</summary>
public class RocketEngine : MonoUpdatable, IPlatformAttachable
{
    public LayerMask smokeOnlyLayerMask;
    public Fix thrust = (Fix)20L;
    [SerializeField] DPhysicsBox hitbox;
    [SerializeField] StickyRoundedRectangle srr;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => (Fix)0.5m;
    void Awake() { Updater.RegisterUpdatable(this); hitbox = GetComponent<DPhysicsBox>(); }
    public override void Init() { }
    public void AttachToPlatform(StickyRoundedRectangle platform, Fix localPosition) { srr = platform; LocalPlatformPosition = localPosition; RepositionOnParent(); }
    public StickyRoundedRectangle GetPlatform() => srr;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        RepositionOnParent();
        BoplBody platform = srr == null ? null : srr.GetGroundBody();
        if (platform != null && platform.HasBeenInitialized) platform.velocity -= srr.currentNormal(hitbox.position) * thrust * simDeltaTime;
    }
    /// <summary>Stands on the surface at its position, its up along the surface normal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepositionOnParent()
    {
        if (srr == null || hitbox == null) return;
        srr.UpdateBounds();
        Vec2 at = srr.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
        hitbox.right = -Vec2.MulByI(srr.currentNormal(at));
        hitbox.position = at;
    }
}

/// <summary>The "Spike" ability: while held, its spike juts out of the far side of the platform under the caster.</summary>
public class Spike : HeldAbility
{
    public SpikeAttack spikePrefab;
    [SerializeField] SpikeAttack currentSpike;
    [SerializeField] PlayerPhysics playerPhysics;
    bool spiked;
    public override void OnEnterAbility()
    {
        base.OnEnterAbility();
        playerPhysics = GetComponent<PlayerPhysics>();
        playerPhysics.SyncPhysicsTo(cast);
        spiked = false;
        if (currentSpike == null && spikePrefab != null) currentSpike = FixTransform.InstantiateFixed(spikePrefab, cast.position);
    }
    /// <summary>The spike juts out once the level has taken in its body, and sinks back on release.</summary>
    public override void UpdateSim(Fix simDeltaTime)
    {
        BoplBody body = currentSpike == null ? null : currentSpike.GetComponent<BoplBody>();
        if (!spiked && (body == null || body.HasBeenInitialized)) { spiked = true; CastSpike(); }
        base.UpdateSim(simDeltaTime);
    }
    protected override void Released() { if (currentSpike != null) currentSpike.Retract(); }
    /// <summary>Moves the spike to where the caster's platform ends below the caster, or makes a new one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CastSpike()
    {
        StickyRoundedRectangle ground = playerPhysics.getAttachedGround();
        if (spikePrefab == null || ground == null) return;
        if (currentSpike == null) currentSpike = FixTransform.InstantiateFixed(spikePrefab, cast.position);
        ground.UpdateBounds();
        Vec2 up = ground.currentNormal(cast.position);
        Fix near = Fix.Zero, far = Fix.Zero;
        Raycast.RayCastRoundedRect(cast.position, -up, ground.rr.GetRoundedRect(), ref near, ref far);
        currentSpike.GetComponent<FixTransform>().up = up;
        currentSpike.Initialize(cast.position - up * far, ground);
    }
}

/// <summary>A spike standing out of a platform, pointing away from it; a player it pierces dies.</summary>
public class SpikeAttack : MonoUpdatable, ICollisionCallback, IPlatformAttachable
{
    [SerializeField] DPhysicsBox hitbox;
    [SerializeField] StickyRoundedRectangle attachedGround;
    bool retracted;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => Fix.Zero;
    void Awake() { Updater.RegisterUpdatable(this); hitbox = GetComponent<DPhysicsBox>(); hitbox.RegisterCollisionCallback(this); }
    public override void Init() { }
    public DPhysicsBox GetHitbox() => hitbox;
    /// <summary>Stands the spike out of the platform at the surface point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Vec2 surfacePosition, StickyRoundedRectangle attachedGround)
    {
        this.attachedGround = attachedGround;
        attachedGround.UpdateBounds();
        LocalPlatformPosition = attachedGround.LocalPlayerPosFromPos(surfacePosition, Fix.Zero);
        retracted = false;
        UpdatePosition();
    }
    public void Retract() { retracted = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { UpdatePosition(); }
    /// <summary>Out where it stands, or sunk back into its platform and switched off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePosition()
    {
        hitbox.enabled = GetComponent<SpriteRenderer>().enabled = !retracted && attachedGround != null;
        if (hitbox.enabled) RepositionOnParent();
    }
    /// <summary>Its base on the surface, its up into the platform.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepositionOnParent()
    {
        if (attachedGround == null || hitbox == null) return;
        attachedGround.UpdateBounds();
        Vec2 surface = attachedGround.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
        Vec2 normal = attachedGround.currentNormal(surface);
        hitbox.right = Vec2.MulByI(normal);
        hitbox.position = surface + normal * hitbox.CalcExtents().y;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        PlayerCollision player = collision.colliderPP.fixTrans == null ? null : collision.colliderPP.fixTrans.GetComponent<PlayerCollision>();
        if (player != null) player.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID);
    }
}

/// <summary>A node of the lightning ability, planted on a platform.</summary>
public class SimpleSparkNode : MonoUpdatable, IPlatformAttachable
{
    public SimpleSparkNode childNode;
    public SpriteAnimator OrbAnimation;
    [SerializeField] SimpleSparkNode parentNode;
    [SerializeField] DPhysicsBox lightningLine;
    [SerializeField] DPhysicsCircle hitbox;
    [SerializeField] StickyRoundedRectangle attachedGround;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => (Fix)0.3m;
    void Awake() { Updater.RegisterUpdatable(this); hitbox = GetComponent<DPhysicsCircle>(); }
    public override void Init() { }
    public void SetLocalPlatformPos(Fix position) { LocalPlatformPosition = position; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { RepositionOnParent(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepositionOnParent()
    {
        if (attachedGround == null || hitbox == null) return;
        hitbox.position = attachedGround.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
    }
}

public class RopeBody : MonoUpdatable
{
    public Vec2[] segment = new Vec2[2];
    public int segmentCount => segment.Length;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

/// <summary>An end of a rope, held by an object or planted on a platform.</summary>
public class RopeAttachment : MonoUpdatable, IPlatformAttachable
{
    public bool topAttachment;
    public RopeBody ropeBody;
    [SerializeField] StickyRoundedRectangle platformParent;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => Fix.Zero;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public FixTransform GetFixTrans() => GetComponent<FixTransform>();
    public RopeBody GetInitializedRopeBody() => ropeBody;
    public StickyRoundedRectangle GetPlatformParent() => platformParent;
    public bool IsPlatformAttachment() => platformParent != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { if (IsPlatformAttachment()) RepositionOnParent(); }
    public void RepositionOnParent()
    {
        if (platformParent == null) return;
        GetFixTrans().position = platformParent.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
    }
}

public class BounceBall : MonoUpdatable
{
    public RopeAttachment topAttachment;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { }
    public void AttachRope(RopeBody rope, RopeAttachment attachment) { if (attachment != null) attachment.ropeBody = rope; }
}

/// <summary>The drawn and deadly part of a beam: a box along it (a trigger) that kills the players it touches.</summary>
public class BeamObject : MonoUpdatable
{
    public int beamId;
    public int PlayerOwnerId;
    public Fix baseWidth01 = (Fix)0.5m;
    public Fix extraLength = (Fix)0.5m;
    public Vec2 basePosition, direction;
    public Fix length, width;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    /// <summary>Lays the beam from its base along its direction: its length is the distance plus the extra end length.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDimensions(int beamId, Vec2 basePos, Vec2 direction, Fix distance, Fix width)
    {
        this.beamId = beamId; basePosition = basePos; this.direction = direction; length = distance + extraLength; this.width = width;
        FixTransform t = GetComponent<FixTransform>();
        t.position = basePos + direction * (length / 2); t.right = direction;
        GetComponent<DPhysicsBox>().SetExtents(new Vec2(length / 2, width * baseWidth01));
    }
}

/// <summary>
/// The beam ability: while held it fires a beam from the caster, one beam body a tick that the
/// physics casts to what it meets; its aim turns toward the stick by a step a tick that follows a curve.
/// </summary>
public class Beam : HeldAbility
{
    public Fix angularAimSpeed = (Fix)0.05m;
    public AnimationCurveFixed angularAimSpeedAnim01 = new AnimationCurveFixed(new Vec2(Fix.Zero, Fix.One));
    Vec2 aim;
    Fix timePassed;
    int beamId;
    public override void OnEnterAbility()
    {
        base.OnEnterAbility();
        aim = Vec2.NormalizedSafe(PlayerHandler.Get().GetPlayer(cast.playerId).AimVector());
        timePassed = Fix.Zero; beamId = DetPhysics.NewId();
    }
    public override void UpdateSim(Fix simDeltaTime)
    {
        Player player = PlayerHandler.Get().GetPlayer(cast.playerId);
        if (player == null) return;
        if (Vec2.Magnitude(player.AimVector()) > Constants.DEADZONE)
            aim = Vec2.ApproachNormalizedVector(aim, Vec2.NormalizedSafe(player.AimVector()), angularAimSpeed * angularAimSpeedAnim01.Evaluate(timePassed));
        DetPhysics.Get().AddBeamBody(new BeamBody { id = beamId, ownerId = cast.playerId, position = GetComponent<FixTransform>().position, direction = aim, scale = player.Scale, timePassed = timePassed });
        timePassed += simDeltaTime;
        base.UpdateSim(simDeltaTime);
    }
}

public class QuantumTunnel : MonoUpdatable
{
    public AnimationCurve OpacityAnim = AnimationCurve.Linear(0, 1, 1, 0);
    public AnimationCurve ScaleAnim = AnimationCurve.Linear(0, 1, 1, 1);
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

public class BlackHole : MonoUpdatable
{
    public DPhysicsCircle dCircle;
    void Awake() { Updater.RegisterUpdatable(this); dCircle = GetComponent<DPhysicsCircle>(); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

/// <summary>The game's gravity ability on a player.</summary>
public class Gravity : MonoUpdatable
{
    [SerializeField] PlayerBody body;
    void Awake() { Updater.RegisterUpdatable(this); body = GetComponent<PlayerBody>(); }
    public override void Init() { }
    /// <summary>Pulls its player's body down by the level's gravity, on the player's own clock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        IPlayerIdHolder holder = GetComponent<IPlayerIdHolder>();
        Fix dt = holder == null ? simDeltaTime : GameTime.FixedDeltaTime(holder.GetPlayerId(), simDeltaTime);
        DetPhysics physics = DetPhysics.Get();
        if (body != null) body.selfImposedVelocity += new Vec2(Fix.Zero, (physics == null ? (Fix)(-40L) : physics.gravityAccel) * dt * GameTime.PlayerTimeScale);
    }
}

/// <summary>What a scale ray leaves on a hit object: its size multiplier.</summary>
public class ScaleChanger : MonoUpdatable
{
    public Fix multiplier = (Fix)1.5m;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

/// <summary>A gun that fires a ray from a fire point.</summary>
public interface IGun { void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater); }

/// <summary>A gun the caster aims while its button is held; it fires one ray along the aim as the button comes up.</summary>
public abstract class RayGun : HeldAbility, IGun
{
    [SerializeField] protected Fix maxDistance = (Fix)60L;
    public LayerMask collisionMask = ~0;
    [SerializeField] protected LayerMask collisionMaskNoWater = ~0;
    public readonly List<(Vector2 from, Vector2 direction, float distance)> Rays = new List<(Vector2, Vector2, float)>();
    protected override void Released()
    {
        bool hasFired = false;
        Shoot(GetComponent<FixTransform>().position, Vec2.NormalizedSafe(PlayerHandler.Get().GetPlayer(cast.playerId).AimVector()), ref hasFired, cast.playerId, false);
    }
    /// <summary>Casts the ray: what it meets first within reach.</summary>
    protected RaycastInformation Cast(Vec2 firepointFIX, Vec2 directionFIX, bool alreadyHitWater)
        => DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask);
    /// <summary>How far a ray with this hit is drawn.</summary>
    protected float Reach(RaycastInformation hit) => (float)(hit ? hit.nearDist : maxDistance);
    public abstract void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater);
}

/// <summary>The growth/shrink ray: scales what it hits by its ScaleChanger's multiplier.</summary>
public class ShootScaleChange : RayGun
{
    public ScaleChanger ScaleChangerPrefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = Cast(firepointFIX, directionFIX, alreadyHitWater);
        spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, Reach(hit), hit, !hasFired);
        hasFired = true;
        IPhysicsCollider target = hit && hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<IPhysicsCollider>() : null;
        if (target != null && ScaleChangerPrefab != null) target.Scale *= ScaleChangerPrefab.multiplier;
    }
    /// <summary>Draws a ray.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, bool isFirstRay) => Rays.Add((start, dir, dist));
}

/// <summary>The duplicator ray: copies what it hits.</summary>
public class ShootDuplicator : RayGun
{
    public Fix tripleRaycastRadius = (Fix)0.25m;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestTriple(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask, tripleRaycastRadius);
        spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, Reach(hit), hit, !hasFired);
        hasFired = true;
        if (hit && hit.pp.fixTrans != null) ApplyDuplicationEffect(hit.pp.fixTrans.gameObject, false);
    }
    /// <summary>Draws a ray.</summary>
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, bool isFirstRay) => Rays.Add((start, dir, dist));

    /// <summary>A copy of the object where it is, with the live mass and motion of its body; the copy of a platform wakes as a Boulder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject DuplicateObject(GameObject obj)
    {
        GameObject copy = UnityEngine.Object.Instantiate(obj);
        BoplBody source = obj.GetComponent<BoplBody>();
        if (source != null && source.HasBeenInitialized) copy.GetComponent<BoplBody>().StartFrom(source);
        if (copy.GetComponent<StickyRoundedRectangle>() != null && copy.GetComponent<Boulder>() == null) copy.AddComponent<Boulder>();
        return copy;
    }
    /// <summary>Copies what the ray hit: an item into its number of clones (one when forced), set out by its pattern and spacing; a player, or a player's ability form, into an ability-less clone; anything else once, beside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyDuplicationEffect(GameObject obj, bool forceSingleClone)
    {
        Ability form = obj.GetComponent<Ability>();
        SlimeController slime = form != null ? form.GetSlimeController() : obj.GetComponent<SlimeController>();
        if (slime != null) { slime.GetComponent<PlayerCollision>().SpawnAbilityLessClone(slime); return; }
        Item item = obj.GetComponent<Item>();
        int count = item == null || forceSingleClone ? 1 : item.nrOfClonesWhenDuplicated;
        Fix spacing = item == null ? (Fix)2L : item.duplicate_spacing;
        DuplicatePattern pattern = item == null ? DuplicatePattern.line : item.duplicatePattern;
        FixTransform from = obj.GetComponent<FixTransform>();
        for (int i = 0; i < count; i++)
        {
            FixTransform to = DuplicateObject(obj).GetComponent<FixTransform>();
            Vec2 offset = pattern == DuplicatePattern.Circle ? new Vec2(Fix.PiTimes2 * (Fix)i / (Fix)count) * spacing
                : pattern == DuplicatePattern.cross ? new Vec2(Fix.PiOver2 * (Fix)i) * spacing
                : Vec2.right * spacing * (Fix)(i + 1);
            if (from != null && to != null) to.position = from.position + offset;
        }
    }
}

/// <summary>The quantum ray: its player passes to where it hits, and leaves the gun there.</summary>
public class ShootQuantum : RayGun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = Cast(firepointFIX, directionFIX, alreadyHitWater);
        spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, Reach(hit), hit, -directionFIX, !hasFired);
        hasFired = true;
        if (hit) GetComponent<FixTransform>().position = hit.nearPos - directionFIX * cast.radius;
    }
    /// <summary>Draws a ray.</summary>
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, Vec2 normal, bool isFirstRay) => Rays.Add((start, dir, dist));
}

/// <summary>The "throw" ability: lifts a stone out of the platform under the caster while held, with the
/// attachables near the caster on it, and throws it along the aim on release.</summary>
public class MachoThrow2 : HeldAbility
{
    public Fix maxDistToPickupAttachable = (Fix)3L;
    public Boulder boulderPrefab;
    public Fix throwSpeed = (Fix)20L;
    [SerializeField] SpriteRenderer boulderDummy;
    StickyRoundedRectangle source;
    readonly List<RocketEngine> pickedUp = new List<RocketEngine>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnterAbility()
    {
        base.OnEnterAbility();
        GetComponent<PlayerPhysics>().SyncPhysicsTo(cast);
        if (cast.currentlyAttachedGround != null) pickUpNearbyAttachables(cast.currentlyAttachedGround);
    }
    /// <summary>Holds up a stone of the platform's look, and lifts the engines within reach along its surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void pickUpNearbyAttachables(StickyRoundedRectangle srr)
    {
        source = srr;
        boulderDummy.sprite = srr.GetSpriteRenderer().sprite; boulderDummy.color = srr.GetSpriteRenderer().color; boulderDummy.enabled = true;
        Fix at = GetComponent<PlayerPhysics>().LocalPlatformPos, around = srr.Circumference();
        foreach (MonoUpdatable u in Updater.updatables)
            if (u is RocketEngine engine && engine.isActiveAndEnabled && engine.GetPlatform() == srr
                && Fix.Min(Fix.Abs(engine.LocalPlatformPosition - at), Fix.One - Fix.Abs(engine.LocalPlatformPosition - at)) * around < maxDistToPickupAttachable) pickedUp.Add(engine);
        foreach (RocketEngine engine in pickedUp) engine.gameObject.SetActive(false);
    }
    /// <summary>The stone leaves from where the dummy is held, 2 above the caster, with the dummy's look; its body
    /// joins the physics at once, so what is attached to it finds it simulated.</summary>
    protected override void Released()
    {
        if (source == null || source.IsDestroyed || boulderPrefab == null) return;
        Boulder boulder = FixTransform.InstantiateFixed(boulderPrefab, GetComponent<FixTransform>().position + Vec2.up * (Fix)2L);
        boulder.GetComponent<SpriteRenderer>().sprite = boulderDummy.sprite; boulder.GetComponent<SpriteRenderer>().color = boulderDummy.color;
        BoplBody body = boulder.GetComponent<BoplBody>();
        body.StartVelocity = Vec2.NormalizedSafe(PlayerHandler.Get().GetPlayer(cast.playerId).AimVector()) * throwSpeed;
        body.Init();
        boulder.Drop();
        attachPickupedAttachableToBoulder(boulder.GetComponent<StickyRoundedRectangle>());
    }
    /// <summary>Plants the lifted engines on the stone at the same share of its surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void attachPickupedAttachableToBoulder(StickyRoundedRectangle boulderSrr)
    {
        foreach (RocketEngine engine in pickedUp) { engine.gameObject.SetActive(true); engine.AttachToPlatform(boulderSrr, engine.LocalPlatformPosition); }
        pickedUp.Clear();
    }
    /// <summary>A throw that ends without a stone puts the lifted engines back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExitAbility(AbilityExitInfo exitInfo)
    {
        foreach (RocketEngine engine in pickedUp) if (engine != null) engine.gameObject.SetActive(true);
        pickedUp.Clear(); source = null; boulderDummy.enabled = false;
        base.ExitAbility(exitInfo);
    }
}
