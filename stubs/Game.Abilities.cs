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
public class DynamicAbilityPickup : MonoUpdatable { void Awake() { Updater.RegisterUpdatable(this); } public override void Init() { } public override void UpdateSim(Fix simDeltaTime) { } }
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
    public virtual void ExitAbility(AbilityExitInfo exitInfo) => ability.ExitAbility(exitInfo);
}

/// <summary>The "Magnet gun": the caster aims a magnet while the button is held.</summary>
public class MagnetGun : HeldAbility
{
    public override void OnEnterAbility() { base.OnEnterAbility(); AudioManager.Get()?.Play("magnetEnter"); }
}

public class BowTransform : MonoUpdatable
{
    public Fix maxSlowMoSpeed = (Fix)5L;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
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

/// <summary>The "Engine" pickup places a RocketEngine on a platform.</summary>
public class PlaceRocketEngine : MonoUpdatable
{
    [SerializeField] GameObject plantablePrefab;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}

public class RocketEngine : MonoUpdatable, IPlatformAttachable
{
    public LayerMask smokeOnlyLayerMask;
    [SerializeField] DPhysicsBox hitbox;
    [SerializeField] StickyRoundedRectangle srr;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => (Fix)0.5m;
    void Awake() { Updater.RegisterUpdatable(this); hitbox = GetComponent<DPhysicsBox>(); }
    public override void Init() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { RepositionOnParent(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepositionOnParent()
    {
        if (srr == null || hitbox == null) return;
        hitbox.position = srr.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
    }
}

/// <summary>The "Spike" ability plants a SpikeAttack in the ground under the caster.</summary>
public class Spike : HeldAbility
{
    public SpikeAttack spikePrefab;
    [SerializeField] SpikeAttack currentSpike;
    [SerializeField] PlayerPhysics playerPhysics;
    public override void OnEnterAbility() { base.OnEnterAbility(); playerPhysics = GetComponent<PlayerPhysics>(); CastSpike(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CastSpike()
    {
        if (spikePrefab == null || cast.currentlyAttachedGround == null) return;
        currentSpike = FixTransform.InstantiateFixed(spikePrefab, cast.position);
        currentSpike.Initialize(cast.position, cast.currentlyAttachedGround);
    }
}

public class SpikeAttack : MonoUpdatable, ICollisionCallback, IPlatformAttachable
{
    [SerializeField] DPhysicsBox hitbox;
    [SerializeField] StickyRoundedRectangle attachedGround;
    public Fix LocalPlatformPosition { get; set; }
    public Fix SurfaceOffset => Fix.Zero;
    void Awake() { Updater.RegisterUpdatable(this); hitbox = GetComponent<DPhysicsBox>(); }
    public override void Init() { }
    public DPhysicsBox GetHitbox() => hitbox;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Vec2 surfacePosition, StickyRoundedRectangle attachedGround)
    {
        this.attachedGround = attachedGround;
        LocalPlatformPosition = attachedGround.LocalPlayerPosFromPos(surfacePosition, Fix.Zero);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { UpdatePosition(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePosition() { RepositionOnParent(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepositionOnParent()
    {
        if (attachedGround == null || hitbox == null) return;
        hitbox.position = attachedGround.PositionFromLocalPlayerPos(LocalPlatformPosition, SurfaceOffset);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision) { }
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

/// <summary>The drawn part of a beam.</summary>
public class BeamObject : MonoUpdatable
{
    public int beamId;
    public Fix baseWidth01 = (Fix)0.5m;
    public Fix extraLength = (Fix)0.5m;
    public Vec2 basePosition, direction;
    public Fix length, width;
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDimensions(int beamId, Vec2 basePos, Vec2 direction, Fix distance, Fix width)
    {
        this.beamId = beamId; basePosition = basePos; this.direction = direction; length = distance + extraLength; this.width = width;
    }
}

/// <summary>The beam ability: its aim turns toward the stick at a speed that follows a curve.</summary>
public class Beam : MonoUpdatable
{
    public Fix angularAimSpeed = (Fix)3L;
    public AnimationCurveFixed angularAimSpeedAnim01 = new AnimationCurveFixed(new Vec2(Fix.Zero, Fix.One));
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime) { }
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

public abstract class RayGun : MonoUpdatable, IGun
{
    [SerializeField] protected Fix maxDistance = (Fix)60L;
    public LayerMask collisionMask = ~0;
    [SerializeField] protected LayerMask collisionMaskNoWater = ~0;
    public readonly List<(Vector2 from, Vector2 direction, float distance)> Rays = new List<(Vector2, Vector2, float)>();
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    /// <summary>Casts the ray and draws it to what it meets; returns that hit.</summary>
    protected RaycastInformation Cast(Vec2 firepointFIX, Vec2 directionFIX, bool alreadyHitWater)
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask);
        Rays.Add(((Vector2)firepointFIX, (Vector2)directionFIX, (float)(hit ? hit.nearDist : maxDistance)));
        return hit;
    }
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
        hasFired = true;
        IPhysicsCollider target = hit && hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<IPhysicsCollider>() : null;
        if (target != null && ScaleChangerPrefab != null) target.Scale *= ScaleChangerPrefab.multiplier;
    }
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, bool isFirstRay) => Rays.Add((start, dir, dist));
}

/// <summary>The duplicator ray: copies what it hits.</summary>
public class ShootDuplicator : RayGun
{
    public Fix tripleRaycastRadius = (Fix)0.5m;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestTriple(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask, tripleRaycastRadius);
        Rays.Add(((Vector2)firepointFIX, (Vector2)directionFIX, (float)(hit ? hit.nearDist : maxDistance)));
        hasFired = true;
        if (hit && hit.pp.fixTrans != null) DuplicateObject(hit.pp.fixTrans.gameObject);
    }
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, bool isFirstRay) => Rays.Add((start, dir, dist));

    /// <summary>Places a copy of the object beside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject DuplicateObject(GameObject obj)
    {
        FixTransform t = obj.GetComponent<FixTransform>();
        Vec2 at = t != null ? t.position : Vec2.zero;
        GameObject copy = FixTransform.InstantiateFixed(obj, at + Vec2.right * (Fix)2L);
        ApplyDuplicationEffect(copy, false);
        return copy;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyDuplicationEffect(GameObject obj, bool forceSingleClone) { }
}

/// <summary>The quantum ray: its player passes to where it hits.</summary>
public class ShootQuantum : RayGun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        Cast(firepointFIX, directionFIX, alreadyHitWater);
        hasFired = true;
    }
    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float dist, bool hitSomething, Vec2 normal, bool isFirstRay) => Rays.Add((start, dir, dist));
}

/// <summary>The "throw" ability: lifts the platform under the caster while held.</summary>
public class MachoThrow2 : HeldAbility
{
    public Fix maxDistToPickupAttachable = (Fix)3L;
    [SerializeField] SpriteRenderer boulderDummy;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnterAbility()
    {
        base.OnEnterAbility();
        if (cast.currentlyAttachedGround != null) pickUpNearbyAttachables(cast.currentlyAttachedGround);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void pickUpNearbyAttachables(StickyRoundedRectangle srr) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void attachPickupedAttachableToBoulder(StickyRoundedRectangle boulderSrr) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExitAbility(AbilityExitInfo exitInfo) => base.ExitAbility(exitInfo);
}
