// Stand-in for the game's core: MonoUpdatable and the deterministic Updater (registration,
// simulation tick, level boundaries, seeded random), GameTime, FixTransform, the level constants
// and scene bounds, sprite animation data and the SpriteAnimator that plays it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>A behaviour that the Updater ticks in HierarchyNumber order.</summary>
public abstract class MonoUpdatable : MonoBehaviour
{
    public int HierarchyNumber;
    public bool IsDestroyed { get; internal set; }
    public abstract void Init();
    public abstract void UpdateSim(Fix simDeltaTime);
    public virtual void LateUpdateSim(Fix simDeltaTime) { }
    public virtual void OnDestroyUpdatable() { }
    internal override void BeforeDestroy()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        OnDestroyUpdatable();
    }
}

public class Updater : MonoBehaviour
{
    public static List<MonoUpdatable> updatables = new List<MonoUpdatable>();
    static readonly HashSet<MonoUpdatable> initialized = new HashSet<MonoUpdatable>();
    public static int SimulationTicks;
    public static int AddedUpdatables;
    public static readonly Fix standardFixedDeltaTime = Fix.One / (Fix)60L;
    static uint seed = 1;

    /// <summary>Adds an updatable once; Init runs before its first tick.</summary>
    public static void RegisterUpdatable(MonoUpdatable updatable)
    {
        if (updatable == null || updatables.Contains(updatable)) return;
        updatables.Add(updatable);
        AddedUpdatables++;
    }

    public static void DestroyFix(GameObject obj)
    {
        if (obj == null) return;
        foreach (MonoUpdatable u in obj.GetComponentsInChildren<MonoUpdatable>(true)) u.BeforeDestroy();
        UnityEngine.Object.Destroy(obj);
    }

    /// <summary>A deterministic draw in [min, max) from the simulation's own seed.</summary>
    public static int RandomInt(int min, int max)
    {
        if (max <= min) return min;
        seed = seed * 1664525u + 1013904223u;
        return min + (int)((seed >> 8) % (uint)(max - min));
    }

    /// <summary>One simulation step: UpdateSim, then LateUpdateSim, on active updatables in HierarchyNumber order, then physics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        updatables.RemoveAll(u => u == null || u.IsDestroyed);
        MonoUpdatable[] ordered = updatables.OrderBy(u => u.HierarchyNumber).ToArray();
        foreach (MonoUpdatable u in ordered)
            if (Ticks(u) && initialized.Add(u)) u.Init();
        foreach (MonoUpdatable u in ordered) if (Ticks(u)) u.UpdateSim(deltaTime);
        foreach (MonoUpdatable u in ordered) if (Ticks(u)) u.LateUpdateSim(deltaTime);
        DetPhysics.Get()?.Simulate(deltaTime);
        SimulationTicks++;
        GameTime.Advance(deltaTime);
        EngineLoop.FlushDestroyed();
    }
    static bool Ticks(MonoUpdatable u) => u != null && !u.IsDestroyed && u.isActiveAndEnabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        foreach (MonoUpdatable u in updatables.ToArray()) if (u != null && u.gameObject.scene != UnityEngine.SceneManagement.SceneManager.DontDestroyOnLoadScene) u.BeforeDestroy();
        updatables.RemoveAll(u => u == null || u.IsDestroyed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReInit()
    {
        SimulationTicks = 0;
        seed = 1;
        GameTime.Reset();
        initialized.RemoveWhere(u => u == null || u.IsDestroyed);
    }
}

public static class GameTime
{
    public static Fix FixedTimeStep => Updater.standardFixedDeltaTime;
    /// <summary>How fast the players' world runs: one, less in slow motion.</summary>
    public static Fix PlayerTimeScale = Fix.One;
    static Fix stopRemaining;
    static readonly HashSet<int> protectedPlayers = new HashSet<int>();
    public static bool IsTimeStopped() => stopRemaining > Fix.Zero;
    /// <summary>Stops time for everyone but the caster for the given duration.</summary>
    public static void StopTime(Fix duration, int caster)
    {
        stopRemaining = duration; protectedPlayers.Clear(); protectedPlayers.Add(caster);
    }
    /// <summary>The step a player's own clock moves: none while time is stopped, unless the player is protected.</summary>
    public static Fix FixedDeltaTime(int playerId, Fix deltaTime)
        => IsTimeStopped() && !protectedPlayers.Contains(playerId) ? Fix.Zero : deltaTime;
    public static Fix FixedDeltaTime(Player player, Fix deltaTime) => FixedDeltaTime(player.Id, deltaTime);
    internal static bool IsProtected(int playerId) => protectedPlayers.Contains(playerId);
    internal static void Advance(Fix deltaTime)
    {
        if (stopRemaining <= Fix.Zero) return;
        stopRemaining -= deltaTime;
        if (stopRemaining <= Fix.Zero) Reset();
    }
    internal static void Reset() { stopRemaining = Fix.Zero; protectedPlayers.Clear(); }
}

/// <summary>The fixed-point position and rotation of an object, mirrored onto its Unity transform.</summary>
public class FixTransform : MonoBehaviour
{
    [SerializeField] Vec2 fixPosition;
    [SerializeField] Fix fixRotation;
    public Vec2 offset;
    public Vector3 startScale = Vector3.one;
    public bool IsDestroyed => this == null;

    public Vec2 position
    {
        get => fixPosition;
        set { fixPosition = value; transform.position = new Vector3((float)value.x, (float)value.y, transform.position.z); }
    }
    /// <summary>The angle in radians, counter-clockwise.</summary>
    public Fix rotation
    {
        get => fixRotation;
        set { fixRotation = value; transform.rotation = Quaternion.Euler(0, 0, (float)value * Mathf.Rad2Deg); }
    }
    public Vec2 right { get => new Vec2(fixRotation); set => rotation = Fix.Atan2(value.y, value.x); }
    public Vec2 up { get => Vec2.MulByI(new Vec2(fixRotation)); set => rotation = Fix.Atan2(value.y, value.x) - Fix.PiOver2; }

    /// <summary>Instantiates the prefab at a fixed-point position, as the game spawns everything it simulates.</summary>
    /// <summary>The clone comes back active, its Awake run, as the spawners that configure it expect.</summary>
    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : UnityEngine.Object
    {
        GameObject source = prefab as GameObject ?? ((Component)(object)prefab).gameObject;
        T clone = UnityEngine.Object.Instantiate(prefab, new Vector3((float)position.x, (float)position.y, source.transform.position.z), Quaternion.identity);
        GameObject go = clone as GameObject ?? ((Component)(object)clone).gameObject;
        FixTransform fix = go.GetComponent<FixTransform>();
        if (fix != null) { fix.position = position; fix.rotation = Fix.Zero; }
        go.SetActive(true);
        return clone;
    }
}

/// <summary>Moves a transform along with another one.</summary>
public class FollowTransform : MonoBehaviour
{
    public Transform Leader;
    public Vector3 offset;
    void LateUpdate() { if (Leader != null) transform.position = Leader.position + offset; }
}

public enum LevelType { Grass, Snow, Space, Ball }
public enum CauseOfDeath { Other, Drowned, Exploded, Crushed, Spiked, Shot, OutOfBounds, DROWNING_IN_BEER }

public static class Constants
{
    public static string version = "2.5.0";
    public static readonly Fix DEADZONE = (Fix)0.2m;
    public static readonly Fix WATER_HEIGHT = (Fix)(-11L);
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
    public static bool isSpaceLevel;
    public static LevelType leveltype = LevelType.Grass;
}

/// <summary>The level's limits, set when a level loads.</summary>
public static class SceneBounds
{
    public static Fix WaterHeight = Constants.WATER_HEIGHT;
    public static Fix BlastZone_XMin = (Fix)(-97L);
    public static Fix BlastZone_XMax = (Fix)97L;
    public static Fix BlastZone_YMax = (Fix)80L;
    public static Fix Camera_YMin = (Fix)(-26L);
    public static bool IsInSceneBounds(Vec2 position)
        => position.x >= BlastZone_XMin && position.x <= BlastZone_XMax && position.y <= BlastZone_YMax && position.y >= Camera_YMin;
    /// <summary>Whether something at the position has left the level: into the water, or past a blast zone.</summary>
    public static bool OutOfLevel(Vec2 position)
        => (!Constants.isSpaceLevel && position.y < WaterHeight) || position.x < BlastZone_XMin || position.x > BlastZone_XMax || position.y > BlastZone_YMax;
}

public static class GameLobby
{
    public static bool isOnlineGame;
    public static bool isPlayingAReplay;
}

public static class GameSession
{
    public static bool inMenus = true;
}

/// <summary>One frame of a sprite animation: the sprite and how many ticks it shows (negative: held).</summary>
[Serializable]
public class SpriteFrame
{
    public Sprite sprite;
    public int frameDuration;
    public SpriteFrame(Sprite sprite, int frameDuration) { this.sprite = sprite; this.frameDuration = frameDuration; }
}

[Serializable]
public class NamedAnimation
{
    public string name;
    public SpriteFrame[] frames;
}

/// <summary>A set of named animations.</summary>
public class AnimationData : ScriptableObject
{
    public List<NamedAnimation> animations = new List<NamedAnimation>();
    public SpriteFrame[] GetAnimation(string animationName) => animations.FirstOrDefault(a => a.name == animationName)?.frames;
    public void Add(string animationName, params SpriteFrame[] frames) => animations.Add(new NamedAnimation { name = animationName, frames = frames });
}

/// <summary>A curve of fixed-point keys, linear between them and flat outside.</summary>
[Serializable]
public class AnimationCurveFixed
{
    public Vec2[] keys;
    public AnimationCurveFixed(params Vec2[] keys) { this.keys = keys; }
    public Fix Evaluate(Fix time)
    {
        if (keys == null || keys.Length == 0) return Fix.Zero;
        if (time <= keys[0].x) return keys[0].y;
        for (int i = 1; i < keys.Length; i++)
            if (time <= keys[i].x)
            {
                Fix span = keys[i].x - keys[i - 1].x;
                return span == Fix.Zero ? keys[i].y : keys[i - 1].y + (keys[i].y - keys[i - 1].y) * ((time - keys[i - 1].x) / span);
            }
        return keys[keys.Length - 1].y;
    }
}

/// <summary>Plays SpriteFrame animations on the SpriteRenderer beside it, a frame per its ticks.</summary>
public class SpriteAnimator : MonoUpdatable
{
    public bool AlwaysStopDuringTimeStop;
    SpriteFrame[] current;
    int frame, ticksLeft;
    Action onDone;
    SpriteRenderer spriteRenderer;

    void Awake() { spriteRenderer = GetComponent<SpriteRenderer>(); Updater.RegisterUpdatable(this); }
    public override void Init() { }

    public void beginAnimation(SpriteFrame[] frames) => beginAnimThenDoAction(frames, null);
    public void beginAnimThenDoAction(SpriteFrame[] frames, Action action)
    {
        current = frames; onDone = action; frame = 0;
        Show();
    }
    void Show()
    {
        if (current == null || current.Length == 0) { Finish(); return; }
        ticksLeft = Math.Abs(current[frame].frameDuration);
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        if (spriteRenderer != null) spriteRenderer.sprite = current[frame].sprite;
    }
    void Finish()
    {
        Action action = onDone; onDone = null;
        action?.Invoke();
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (current == null || (AlwaysStopDuringTimeStop && GameTime.IsTimeStopped())) return;
        if (--ticksLeft > 0) return;
        if (frame + 1 < current.Length) { frame++; Show(); return; }
        SpriteFrame[] finished = current;
        if (onDone != null) { Finish(); if (current == finished) current = null; return; }
        frame = 0; Show();
    }
}
