// Stand-in for the game's players: Player and PlayerHandler (input the host sets each tick), the
// SlimeController with its ability slots, cooldowns and casting, PlayerPhysics (grounded on a
// StickyRoundedRectangle or flying under gravity), PlayerBody, PlayerCollision, the Ability
// component that hands a cast to its IAbilityComponent, ready indicators, and the platforms
// players stand on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using PhysicsEngine;
using UnityEngine;

public class Player
{
    public int Id;
    public int Team;
    public bool IsAlive = true;
    public bool IsLocalPlayer = true;
    public Fix Scale = Fix.One;
    public Material Color;
    public bool isInvisible;
    public bool isProtectedFromTimeStop => GameTime.IsProtected(Id);
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public List<GameObject> CurrentAbilities = new List<GameObject>();
    public SlimeController slime;
    /// <summary>The host's hands on the controller, set each tick.</summary>
    public readonly bool[] AbilityButtons = new bool[3];
    public Vec2 Input, Aim = Vec2.right;

    public Player(int id, int team) { Id = id; Team = team; }
    public bool AbilityButtonIsDown(int index) => index >= 0 && index < AbilityButtons.Length && AbilityButtons[index];
    public Vec2 InputVector() => Input;
    public Vec2 AimVector() => Aim;
    /// <summary>Puts the player's slime at the position, in the air.</summary>
    public void SetPosition(Vec2 position, SlimeController slimeController)
    {
        SlimeController target = slimeController != null ? slimeController : slime;
        if (target == null) return;
        target.GetComponent<PlayerPhysics>().UnGround();
        target.GetComponent<PlayerBody>().position = position;
    }
}

public class PlayerHandler
{
    static readonly PlayerHandler handler = new PlayerHandler();
    readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => handler;
    public Player GetPlayer(int id) => players.FirstOrDefault(p => p.Id == id);
    public List<Player> PlayerList() => players;
    public void AddPlayer(Player player) { players.RemoveAll(p => p.Id == player.Id); players.Add(player); }
    public void Clear() => players.Clear();
}

public struct PlayerInfo
{
    public int playerId;
    public SlimeController slimeController;
    public Material playerMaterial;
    public Vec2 position;
    public bool isGrounded;
    public StickyRoundedRectangle currentlyAttachedGround;
    public Fix groundedLocalPosition;
    public int AbilityButtonUsedIndex012;
    public Vec2 selfImposedVelocity, externalVelocity, forwardsVector;
    public bool isFacingRight;
    public Fix radius;
    public Sprite EntrySprite;
}

public struct AbilityExitInfo
{
    public Vec2 position, selfImposedVelocity, externalVelocity;
    public bool isGrounded, isFacingRight, isDead;
    public StickyRoundedRectangle currentlyAttachedGround;
    public Fix groundedLocalPosition, groundedSpeed, radius;
    public Sprite lastSprite;
    public int killerId;
    public CauseOfDeath causeOfDeath;
}

public interface IAbilityComponent
{
    void OnEnterAbility();
    void ExitAbility(AbilityExitInfo exitInfo);
    void OnScaleChanged(Fix scaleMultiplier);
}
public interface IPlayerIdHolder { int GetPlayerId(); void SetPlayerId(int id); }

/// <summary>What a slot holds: cast through EnterAbility, back to the slime through the exit callback.</summary>
public abstract class AbilityMonoBehaviour : MonoUpdatable
{
    public bool OnlyCastableOnGround;
    public virtual bool IsRope => false;
    public virtual bool CooldownStoppedDuringTimeStop => false;
    public virtual bool IgnoreNextCooldown => false;
    public abstract Fix GetCooldown();
    public abstract bool IsInstant();
    public abstract bool IsCastable(Player player);
    public abstract void UpdateCooldowns(PlayerBody body);
    public abstract PlayerCollision GetPlayerCollision();
    public abstract SlimeController GetSlimeController();
    public abstract void EnterAbility(PlayerInfo playerInfo, Action<AbilityExitInfo> onExitAbility);
    public abstract void ExitAbility(AbilityExitInfo exitInfo);
}

/// <summary>The game's ability shell: keeps the cast's PlayerInfo and passes the cast on to its IAbilityComponent.</summary>
public class Ability : AbilityMonoBehaviour, IPlayerIdHolder
{
    public Fix Cooldown = (Fix)2L;
    public bool KillPlayersOnContact = true;
    public bool cooldownStoppedDuringTimeStop;
    public bool isInstant;
    PlayerInfo playerInfo;
    Action<AbilityExitInfo> onExit;

    public override bool CooldownStoppedDuringTimeStop => cooldownStoppedDuringTimeStop;
    public override Fix GetCooldown() => Cooldown;
    public override bool IsInstant() => isInstant;
    public override bool IsCastable(Player player) => player != null && player.IsAlive;
    public override void UpdateCooldowns(PlayerBody body) { }
    public override PlayerCollision GetPlayerCollision() => GetComponent<PlayerCollision>();
    public override SlimeController GetSlimeController() => playerInfo.slimeController;
    public PlayerInfo GetPlayerInfo() => playerInfo;
    public int GetPlayerId() => playerInfo.playerId;
    public void SetPlayerId(int id) { playerInfo.playerId = id; }
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }

    public override void EnterAbility(PlayerInfo info, Action<AbilityExitInfo> exit)
    {
        playerInfo = info; onExit = exit;
        FixTransform t = GetComponent<FixTransform>();
        if (t != null) t.position = info.position;
        gameObject.SetActive(true);
        GetComponent<IAbilityComponent>()?.OnEnterAbility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExitAbility(AbilityExitInfo exitInfo)
    {
        Action<AbilityExitInfo> exit = onExit; onExit = null;
        gameObject.SetActive(false);
        exit?.Invoke(exitInfo);
    }
}

public class SlimeController : MonoUpdatable
{
    public int playerNumber;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    public AnimationData animData;
    public Sprite CloseToPlayerRopeIcon;
    public Fix ropeReach = (Fix)5L;
    [SerializeField] Fix[] abilityCooldownTimers = new Fix[3];
    [SerializeField] int nextAbiltityToChangeOnPickup;
    [SerializeField] SpriteRenderer playerSprite;
    Fix ragdollLeft;
    public AbilityMonoBehaviour CastingAbility { get; private set; }

    void Awake() { Updater.RegisterUpdatable(this); if (playerSprite == null) playerSprite = GetComponent<SpriteRenderer>(); }
    public override void Init() { }
    public SpriteRenderer GetPlayerSprite() => playerSprite;
    public Material GetPlayerMaterial() => playerSprite.material;
    Player Owner => PlayerHandler.Get().GetPlayer(playerNumber);

    /// <summary>Moves by the stick and casts the slot whose button is down, when it is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        Player player = Owner;
        if (player == null || !player.IsAlive) return;
        Fix dt = GameTime.FixedDeltaTime(playerNumber, simDeltaTime);
        for (int i = 0; i < abilityCooldownTimers.Length; i++)
            if (i < abilities.Count && !(abilities[i] != null && abilities[i].CooldownStoppedDuringTimeStop && dt == Fix.Zero))
                abilityCooldownTimers[i] += dt;
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        if (ragdollLeft > Fix.Zero) { ragdollLeft -= dt; physics.Move(Vec2.zero, simDeltaTime, false); return; }
        physics.Move(player.InputVector(), simDeltaTime, false);
        for (int slot = 0; slot < abilities.Count; slot++)
            if (player.AbilityButtonIsDown(slot) && TryCast(player, slot)) return;
        for (int slot = 0; slot < AbilityReadyIndicators.Length && slot < abilities.Count; slot++)
            if (AbilityReadyIndicators[slot] != null && abilities[slot] != null)
            {
                AbilityReadyIndicators[slot].SetReady(abilityCooldownTimers[slot] >= abilities[slot].GetCooldown());
                AbilityReadyIndicators[slot].UpdateOverriden(CloseToPlayerRopeIcon, abilities[slot].IsRope && PlayerInRopeReach());
            }
    }

    /// <summary>Whether another living player is within a rope's reach; a rope's slot then shows CloseToPlayerRopeIcon.</summary>
    bool PlayerInRopeReach()
    {
        Vec2 at = GetComponent<PlayerBody>().position;
        return PlayerHandler.Get().PlayerList().Any(p => p.Id != playerNumber && p.IsAlive && p.slime != null && Vec2.Distance(p.slime.GetComponent<PlayerBody>().position, at) <= ropeReach);
    }

    bool TryCast(Player player, int slot)
    {
        AbilityMonoBehaviour ability = abilities[slot];
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        if (ability == null || ability.IsDestroyed || abilityCooldownTimers[slot] < ability.GetCooldown() || !ability.IsCastable(player)) return false;
        if (ability.OnlyCastableOnGround && !physics.IsGrounded()) return false;
        PlayerBody body = GetComponent<PlayerBody>();
        var info = new PlayerInfo
        {
            playerId = playerNumber, slimeController = this, playerMaterial = GetPlayerMaterial(),
            position = body.position, isGrounded = physics.IsGrounded(), currentlyAttachedGround = physics.getAttachedGround(),
            groundedLocalPosition = physics.LocalPlatformPos, AbilityButtonUsedIndex012 = slot,
            selfImposedVelocity = body.selfImposedVelocity, externalVelocity = body.externalVelocity,
            forwardsVector = physics.IsGrounded() ? physics.getAttachedGround().forwardsDirection(body) : Vec2.right,
            isFacingRight = body.selfImposedVelocity.x >= Fix.Zero, radius = physics.radius, EntrySprite = playerSprite != null ? playerSprite.sprite : null,
        };
        abilityCooldownTimers[slot] = Fix.Zero;
        CastingAbility = ability;
        FixTransform t = ability.GetComponent<FixTransform>();
        if (t != null) t.position = body.position;
        bool instant = ability.IsInstant();
        if (!instant) gameObject.SetActive(false);
        ability.gameObject.SetActive(true);
        ability.EnterAbility(info, exit => OnAbilityExit(ability, exit));
        if (instant) CastingAbility = null;
        return true;
    }

    void OnAbilityExit(AbilityMonoBehaviour ability, AbilityExitInfo exit)
    {
        if (CastingAbility != ability) return;
        CastingAbility = null;
        PlayerBody body = GetComponent<PlayerBody>();
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        body.position = exit.position;
        body.selfImposedVelocity = exit.selfImposedVelocity; body.externalVelocity = exit.externalVelocity;
        gameObject.SetActive(true);
        if (exit.isGrounded && exit.currentlyAttachedGround != null) physics.AttachToGround(exit.currentlyAttachedGround, exit.position);
        else physics.UnGround();
        if (exit.isDead) GetComponent<PlayerCollision>().killPlayer(exit.killerId);
    }

    /// <summary>Puts the ability in the slot that pickups change next; when its prefab is given, the player's current abilities hold it too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAbility(AbilityMonoBehaviour ability, Sprite indicatorSprite, GameObject abilityPrefab)
    {
        int slot = nextAbiltityToChangeOnPickup;
        if (slot < abilities.Count) abilities[slot] = ability; else { slot = abilities.Count; abilities.Add(ability); }
        if (slot < AbilityReadyIndicators.Length && AbilityReadyIndicators[slot] != null) AbilityReadyIndicators[slot].SetSprite(indicatorSprite);
        Player player = Owner;
        if (player != null)
        {
            while (player.AbilityIcons.Count <= slot) player.AbilityIcons.Add(null);
            player.AbilityIcons[slot] = indicatorSprite;
            if (abilityPrefab != null)
            {
                while (player.CurrentAbilities.Count <= slot) player.CurrentAbilities.Add(null);
                player.CurrentAbilities[slot] = ability.gameObject;
            }
        }
        abilityCooldownTimers[slot] = (Fix)100000L;
        nextAbiltityToChangeOnPickup = (slot + 1) % Math.Max(1, abilities.Count);
    }

    /// <summary>A pickup: a new slot while fewer than three are held, else the slot pickups change next.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdditionalAbility(AbilityMonoBehaviour ability, Sprite indicatorSprite, GameObject abilityPrefab)
    {
        if (abilities.Count < 3) nextAbiltityToChangeOnPickup = abilities.Count;
        AddAbility(ability, indicatorSprite, abilityPrefab);
    }

    /// <summary>Throws the slime without control for the duration.</summary>
    public void ApplyRagDoll(Fix duration, Vec2 velocity)
    {
        ragdollLeft = duration;
        PlayerBody body = GetComponent<PlayerBody>();
        GetComponent<PlayerPhysics>().UnGround();
        body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = velocity;
    }
    public void ApplyRagDoll(Vec2 velocity) => ApplyRagDoll((Fix)0.5m, velocity);
}

/// <summary>Movement of a slime or of an ability that moves like one.</summary>
public class PlayerPhysics : MonoUpdatable
{
    public Fix radius = (Fix)0.9m;
    public Fix Speed = (Fix)18L;
    public Fix jumpStrength = (Fix)30L;
    public Fix gravity_modifier = Fix.One;
    public Fix groundedSpeed;
    [SerializeField] bool ApplyGravity = true;
    [SerializeField] Fix maxFallSpeed = (Fix)15L;
    [SerializeField] Fix PlatformSlipperyness01 = (Fix)0.8m;
    [SerializeField] Fix IcePlatformSlipperyness01 = (Fix)0.98m;
    [SerializeField] Fix AirSlipperyness01 = (Fix)0.9m;
    [SerializeField] StickyRoundedRectangle attachedGround;
    [SerializeField] Fix localPlatformPos;
    PlayerBody body;

    public Fix LocalPlatformPos => localPlatformPos;
    void Awake() { Updater.RegisterUpdatable(this); body = GetComponent<PlayerBody>(); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
    public PlayerBody GetPlayerBody() => body != null ? body : body = GetComponent<PlayerBody>();
    public bool IsGrounded() => attachedGround != null && !attachedGround.IsDestroyed;
    public StickyRoundedRectangle getAttachedGround() => IsGrounded() ? attachedGround : null;

    /// <summary>A step of movement: along the ground by the stick, or through the air under gravity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vec2 inputVector, Fix simDeltaTime, bool isAbility)
    {
        PlayerBody b = GetPlayerBody();
        Fix dt = simDeltaTime * GameTime.PlayerTimeScale;
        if (IsGrounded())
        {
            Fix slip = attachedGround.platformType == PlatformType.Ice ? IcePlatformSlipperyness01 : PlatformSlipperyness01;
            groundedSpeed = groundedSpeed * slip + inputVector.x * Speed * (Fix.One - slip);
            Fix around = attachedGround.Circumference();
            // A positive speed runs clockwise: rightward on top of a platform.
            if (around > Fix.Zero) localPlatformPos = ((localPlatformPos + groundedSpeed * dt / around) % Fix.One + Fix.One) % Fix.One;
            AlignToGround();
            return;
        }
        AirealMovement(inputVector.x);
        if (ApplyGravity) AddGravityFactor();
        VelocityBasedRaycasts(true, dt);
    }

    /// <summary>Steers the horizontal speed toward the stick's, so that momentum carries and dies down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AirealMovement(Fix inputHorz)
    {
        PlayerBody b = GetPlayerBody();
        Fix x = b.selfImposedVelocity.x * AirSlipperyness01 + inputHorz * Speed * (Fix.One - AirSlipperyness01);
        b.selfImposedVelocity = new Vec2(x, b.selfImposedVelocity.y);
    }

    /// <summary>A step of gravity on the body's own vertical velocity, which falls no faster than maxFallSpeed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddGravityFactor()
    {
        PlayerBody b = GetPlayerBody();
        DetPhysics physics = DetPhysics.Get();
        Fix gravity = physics == null ? (Fix)(-40L) : physics.gravityAccel;
        Fix fall = b.selfImposedVelocity.y + gravity * gravity_modifier * Updater.standardFixedDeltaTime * GameTime.PlayerTimeScale;
        b.selfImposedVelocity = new Vec2(b.selfImposedVelocity.x, Fix.Max(-maxFallSpeed, fall));
    }

    /// <summary>Lands on the first platform that the step's travel meets.</summary>
    public void VelocityBasedRaycasts(bool landing, Fix simDeltaTime)
    {
        PlayerBody b = GetPlayerBody();
        Vec2 travel = b.Velocity * simDeltaTime;
        Fix distance = Vec2.Magnitude(travel);
        if (!landing || distance <= Fix.Zero || DetPhysics.Get() == null) return;
        Vec2 direction = travel / distance;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(b.position, direction, distance + radius);
        if (!hit || hit.pp.fixTrans == null) return;
        StickyRoundedRectangle ground = hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
        if (ground != null) AttachToGround(ground, hit.nearPos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToGround(StickyRoundedRectangle wall, Vec2 location)
    {
        attachedGround = wall;
        wall.UpdateBounds();
        localPlatformPos = wall.LocalPlayerPosFromPos(location, Fix.Zero);
        PlayerBody b = GetPlayerBody();
        b.externalVelocity = Vec2.zero; b.selfImposedVelocity = Vec2.zero;
        AlignToGround();
    }

    /// <summary>Stands the body on the ground at its local position, its up along the surface normal.</summary>
    public void AlignToGround()
    {
        if (!IsGrounded()) return;
        PlayerBody b = GetPlayerBody();
        attachedGround.UpdateBounds();
        b.position = attachedGround.PositionFromLocalPlayerPos(localPlatformPos, radius);
        Vec2 normal = attachedGround.currentNormal(b.position);
        b.rotation = Fix.Atan2(normal.y, normal.x) - Fix.PiOver2;
    }

    public void DropPlatformTest() { if (IsGrounded() && attachedGround.IsDestroyed) UnGround(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!IsGrounded()) return;
        Vec2 normal = attachedGround.currentNormal(GetPlayerBody().position);
        UnGround();
        GetPlayerBody().externalVelocity = normal * jumpStrength;
    }

    public void UnGround() => UnGround(false, false);
    /// <summary>Leaves the ground; with keepSpeed the ground speed carries on as air velocity along the surface.</summary>
    public void UnGround(bool keepSpeed, bool jumped)
    {
        if (keepSpeed && IsGrounded())
        {
            PlayerBody b = GetPlayerBody();
            b.externalVelocity += attachedGround.forwardsDirection(b) * groundedSpeed;
        }
        attachedGround = null;
        groundedSpeed = Fix.Zero;
    }

    /// <summary>Takes over the caster's state at the start of a cast.</summary>
    public void SyncPhysicsTo(PlayerInfo info)
    {
        PlayerBody b = GetPlayerBody();
        b.position = info.position;
        b.selfImposedVelocity = info.selfImposedVelocity; b.externalVelocity = info.externalVelocity;
        radius = info.radius;
        if (info.isGrounded && info.currentlyAttachedGround != null)
        {
            attachedGround = info.currentlyAttachedGround;
            localPlatformPos = info.groundedLocalPosition;
        }
        else attachedGround = null;
    }
}

public class PlayerBody : MonoUpdatable
{
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    public bool simulated = true;
    FixTransform fix;

    FixTransform Fix_ => fix != null ? fix : fix = GetComponent<FixTransform>();
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public Vec2 Velocity => selfImposedVelocity + externalVelocity;
    public Vec2 position { get => Fix_.position; set => Fix_.position = value; }
    public Fix rotation { get => Fix_.rotation; set => Fix_.rotation = value; }
    public Vec2 right { get => Fix_.right; set => Fix_.right = value; }
    public Vec2 up { get => Fix_.up; set => Fix_.up = value; }

    /// <summary>Flies by its velocity while off the ground; outside forces die down by 0.95 a tick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        PlayerPhysics physics = GetComponent<PlayerPhysics>();
        Fix dt = simDeltaTime * GameTime.PlayerTimeScale;
        if (dt == Fix.Zero) return;
        if (simulated && (physics == null || !physics.IsGrounded())) position += Velocity * dt;
        externalVelocity *= (Fix)0.95m;
    }
}

/// <summary>What kills a slime, and the kill itself.</summary>
public class PlayerCollision : MonoUpdatable, ICollisionCallback, IPlayerIdHolder
{
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { GetComponent<DPhysicsShape>()?.RegisterCollisionCallback(this); }
    /// <summary>A slime that falls into the water or leaves past a blast zone dies.</summary>
    public override void UpdateSim(Fix simDeltaTime)
    {
        PlayerBody body = GetComponent<PlayerBody>();
        if (body != null && SceneBounds.OutOfLevel(body.position)) killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID);
    }
    /// <summary>The slime's player, or on an ability's body the player who cast it.</summary>
    public int GetPlayerId() => GetComponent<SlimeController>()?.playerNumber ?? GetComponent<Ability>()?.GetPlayerId() ?? -1;
    public void SetPlayerId(int id) { SlimeController slime = GetComponent<SlimeController>(); if (slime != null) slime.playerNumber = id; }
    public void OnCollide(CollisionInformation collision) => KillPlayerOnCollision(collision);

    /// <summary>Explosions, and beams, projectiles and deadly abilities of other players kill (a projectile that can hurt its owner, its owner too); returns whether this one did.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillPlayerOnCollision(CollisionInformation collision)
    {
        FixTransform other = collision.colliderPP.fixTrans;
        if (other == null) return false;
        Explosion explosion = other.GetComponent<Explosion>();
        Ability ability = other.GetComponent<Ability>();
        BeamObject beam = other.GetComponent<BeamObject>();
        Projectile projectile = other.GetComponent<Projectile>();
        int killer;
        if (explosion != null) killer = explosion.PlayerOwnerId;
        else if (beam != null && beam.PlayerOwnerId != GetPlayerId()) killer = beam.PlayerOwnerId;
        else if (projectile != null && projectile.enabled && (projectile.canHurtOwner || projectile.PlayerOwnerId != GetPlayerId())) killer = projectile.PlayerOwnerId;
        else if (ability != null && ability.KillPlayersOnContact && ability.GetPlayerId() != GetPlayerId()) killer = ability.GetPlayerId();
        else return false;
        killPlayer(killer);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void killPlayer(int killerId)
    {
        Player player = PlayerHandler.Get().GetPlayer(GetPlayerId());
        if (player == null || !player.IsAlive) return;
        player.IsAlive = false;
        gameObject.SetActive(false);
    }

    /// <summary>A revived copy of the slime with no abilities of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SlimeController SpawnAbilityLessClone(SlimeController slimeContToRevive)
    {
        SlimeController clone = FixTransform.InstantiateFixed(slimeContToRevive, slimeContToRevive.GetComponent<PlayerBody>().position);
        clone.abilities = new List<AbilityMonoBehaviour>();
        return clone;
    }
}

/// <summary>The icon of a slot over a slime, dimmed while the slot cools down.</summary>
public class AbilityReadyIndicator : MonoBehaviour
{
    [SerializeField] SpriteRenderer spriteRen;
    Sprite primary;
    void Awake() { if (spriteRen == null) spriteRen = GetComponent<SpriteRenderer>(); }
    public SpriteRenderer GetSpriteRen() => spriteRen;
    public Sprite GetPrimarySprite() => primary;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSprite(Sprite sprite) { primary = sprite; if (spriteRen != null) spriteRen.sprite = sprite; }
    public void SetReady(bool ready) { if (spriteRen != null) { Color c = spriteRen.color; c.a = ready ? 1 : 0.4f; spriteRen.color = c; } }
    /// <summary>Shows another sprite in place of the slot's own while shouldOverride holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOverriden(Sprite overrideSprite, bool shouldOverride)
    {
        if (spriteRen != null) spriteRen.sprite = shouldOverride ? overrideSprite : primary;
    }
}

public static class Invisibility
{
    /// <summary>Fades the renderer out while its player is invisible; a local player still sees a trace of itself.</summary>
    public static void SetAlphaBasedOnPlayerInvisibiltyTime(Player player, SpriteRenderer renderer)
    {
        if (player == null || renderer == null) return;
        Color c = renderer.color;
        c.a = !player.isInvisible ? 1 : player.IsLocalPlayer ? 0.2f : 0;
        renderer.color = c;
    }
}

/// <summary>Leaves a trail of slime blobs on the ground where its slime goes: the oldest blob moves to the newest spot.</summary>
public class SlimeTrailHandler : MonoBehaviour
{
    [SerializeField] PlayerPhysics playerPhysics;
    [SerializeField] List<GameObject> slimeTrailBlobs = new List<GameObject>();
    int next;
    void Awake() { playerPhysics = GetComponent<PlayerPhysics>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (playerPhysics == null || !playerPhysics.IsGrounded()) return;
        StickyRoundedRectangle ground = playerPhysics.getAttachedGround();
        if (slimeTrailBlobs.Count < 8) slimeTrailBlobs.Add(new GameObject("Slime trail blob", typeof(SpriteRenderer)));
        GameObject blob = slimeTrailBlobs[next++ % slimeTrailBlobs.Count];
        blob.transform.position = ground.PositionFromLocalPlayerPos(playerPhysics.LocalPlatformPos, Fix.Zero);
        blob.SetActive(true);
    }
}

public enum PlatformType { SOLID, Ice, Air, slime }

/// <summary>Something planted on a platform at a position along its surface.</summary>
public interface IPlatformAttachable
{
    Fix LocalPlatformPosition { get; set; }
    Fix SurfaceOffset { get; }
    void RepositionOnParent();
}

/// <summary>
/// A platform players stick to. Positions on it ("local player positions") are fractions of the
/// way around its surface, from 0 at the right end of the top edge, clockwise, to 1.
/// </summary>
public class StickyRoundedRectangle : MonoUpdatable
{
    public PlatformType platformType = PlatformType.SOLID;
    public DPhysicsRoundedRect rr;
    RoundedRect shape;

    void Awake() { Updater.RegisterUpdatable(this); if (rr == null) rr = GetComponent<DPhysicsRoundedRect>(); }
    public override void Init() { UpdateBounds(); }
    public override void UpdateSim(Fix simDeltaTime) { UpdateBounds(); }
    public void UpdateBounds() { if (rr != null) shape = rr.GetRoundedRect(); }
    public BoplBody GetGroundBody() => GetComponent<BoplBody>();
    public SpriteRenderer GetSpriteRenderer() => GetComponent<SpriteRenderer>();

    Fix Ex => shape.box.extents.x;
    Fix Ey => shape.box.extents.y;
    Fix R => shape.radius;
    Fix QuarterArc => Fix.PiOver2 * R;
    public Fix Circumference() => (Fix)4L * (Ex + Ey) + Fix.PiTimes2 * R;
    public bool ContainsPoint(Vec2 point) => Geometry.DistanceToRoundedRect(shape, point) <= Fix.Zero;
    public Vec2 GetClosestPoint(Vec2 point) { Closest(point, out Vec2 at, out _, out _); return at; }
    public Vec2 currentNormal(Vec2 point) { Closest(point, out _, out Vec2 normal, out _); return normal; }
    public Vec2 currentNormal(PlayerBody body) => currentNormal(body.position);
    public Fix LocalPlayerPosFromPos(Vec2 point, Fix offset)
    {
        Closest(point, out _, out _, out Fix s);
        Fix around = Circumference();
        return around > Fix.Zero ? (Fix.One - s / around) % Fix.One : Fix.Zero;
    }

    /// <summary>The surface point nearest to p, its outward normal and its position along the surface.</summary>
    void Closest(Vec2 p, out Vec2 at, out Vec2 normal, out Fix s)
    {
        Box box = shape.box;
        Vec2 l = box.ToLocal(p);
        Vec2 c = new Vec2(Fix.Clamp(l.x, -Ex, Ex), Fix.Clamp(l.y, -Ey, Ey));
        Vec2 d = l - c;
        Vec2 n;
        if (d == Vec2.zero)
        {
            Fix dx = Ex - Fix.Abs(l.x), dy = Ey - Fix.Abs(l.y);
            n = dx < dy ? new Vec2(l.x >= Fix.Zero ? Fix.One : -Fix.One, Fix.Zero) : new Vec2(Fix.Zero, l.y >= Fix.Zero ? Fix.One : -Fix.One);
            c = dx < dy ? new Vec2(n.x * Ex, l.y) : new Vec2(l.x, n.y * Ey);
        }
        else n = Vec2.NormalizedSafe(d);
        s = Along(c, n);
        Vec2 local = c + n * R;
        at = box.ToWorld(local);
        normal = box.right * n.x + box.up * n.y;
    }

    Fix Along(Vec2 c, Vec2 n)
    {
        bool cornerX = Fix.Abs(c.x) == Ex && n.x != Fix.Zero, cornerY = Fix.Abs(c.y) == Ey && n.y != Fix.Zero;
        if (cornerX && cornerY)
        {
            Fix angle = Fix.Atan2(n.y, n.x);
            if (angle < Fix.Zero) angle += Fix.PiTimes2;
            if (n.x > Fix.Zero && n.y > Fix.Zero) return (Fix)4L * Ex + (Fix)4L * Ey + (Fix)3L * QuarterArc + R * angle;
            if (n.x < Fix.Zero && n.y > Fix.Zero) return (Fix)2L * Ex + R * (angle - Fix.PiOver2);
            if (n.x < Fix.Zero) return (Fix)2L * Ex + QuarterArc + (Fix)2L * Ey + R * (angle - Fix.Pi);
            return (Fix)4L * Ex + (Fix)2L * QuarterArc + (Fix)2L * Ey + R * (angle - Fix.Pi - Fix.PiOver2);
        }
        if (n.y > Fix.Zero) return Ex - c.x;
        if (n.x < Fix.Zero) return (Fix)2L * Ex + QuarterArc + (Ey - c.y);
        if (n.y < Fix.Zero) return (Fix)2L * Ex + (Fix)2L * QuarterArc + (Fix)2L * Ey + (c.x + Ex);
        return (Fix)4L * Ex + (Fix)2L * Ey + (Fix)3L * QuarterArc + (c.y + Ey);
    }

    /// <summary>The world point at a position along the surface, lifted off it by offset along the normal.</summary>
    public Vec2 PositionFromLocalPlayerPos(Fix localPos, Fix offset)
    {
        Fix around = Circumference();
        Fix s = ((Fix.One - localPos % Fix.One) % Fix.One) * around;
        Vec2 c, n;
        Fix[] pieces = { (Fix)2L * Ex, QuarterArc, (Fix)2L * Ey, QuarterArc, (Fix)2L * Ex, QuarterArc, (Fix)2L * Ey, QuarterArc };
        int piece = 0;
        while (piece < 7 && s > pieces[piece]) { s -= pieces[piece]; piece++; }
        Fix a = R > Fix.Zero ? s / R : Fix.Zero;
        switch (piece)
        {
            case 0: c = new Vec2(Ex - s, Ey); n = Vec2.up; break;
            case 1: c = new Vec2(-Ex, Ey); n = new Vec2(Fix.PiOver2 + a); break;
            case 2: c = new Vec2(-Ex, Ey - s); n = Vec2.left; break;
            case 3: c = new Vec2(-Ex, -Ey); n = new Vec2(Fix.Pi + a); break;
            case 4: c = new Vec2(-Ex + s, -Ey); n = Vec2.down; break;
            case 5: c = new Vec2(Ex, -Ey); n = new Vec2(Fix.Pi + Fix.PiOver2 + a); break;
            case 6: c = new Vec2(Ex, -Ey + s); n = Vec2.right; break;
            default: c = new Vec2(Ex, Ey); n = new Vec2(a); break;
        }
        return shape.box.ToWorld(c + n * (R + offset));
    }

    /// <summary>The way a positive ground speed runs along the surface at the body: clockwise.</summary>
    public Vec2 forwardsDirection(PlayerBody body) => -Vec2.MulByI(currentNormal(body.position));
}

/// <summary>Moves a platform back toward its home pose.</summary>
public class AnimateVelocity : MonoUpdatable
{
    public Vec2 HomePosition;
    public Fix homeRotation;
    public bool inSuddenDeath, isBeingControlled, interpolateRotationHome = true;
    BoplBody body;
    void Awake() { Updater.RegisterUpdatable(this); body = GetComponent<BoplBody>(); }
    public override void Init() { if (body != null) { HomePosition = body.position; homeRotation = body.rotation; } }
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (body == null || !body.HasBeenInitialized || isBeingControlled || inSuddenDeath) return;
        body.velocity = (HomePosition - body.position) * (Fix)2L;
        if (interpolateRotationHome) body.angularVelocity = (homeRotation - body.rotation) * (Fix)2L;
    }
}

public class AnimateGround : MonoUpdatable
{
    void Awake() { Updater.RegisterUpdatable(this); }
    public override void Init() { }
    public override void UpdateSim(Fix simDeltaTime) { }
}
