// Stand-in for Unity's particle system: its modules keep their settings and write through to
// the system, as Unity's module structs do; Emit counts live particles, which age and die with
// their lifetime. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's particle system with no drawing. Each module struct holds the system's one
    /// Settings object, so its setters write straight through to it. Emit adds entries to parallel
    /// age and lifetime lists, which Simulate ages and trims.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum AnimationCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        /// <summary>Piecewise linear between keys, held flat outside them.</summary>
        public float Evaluate(float time)
        {
            // Unity interpolates between keys with tangents, so only straight segments, such as
            // Linear and Constant give, evaluate alike in both.
            if (keys == null || keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
    [Serializable] public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public AnimationCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public MinMaxCurve(float constant) { mode = AnimationCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { mode = AnimationCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = AnimationCurveMode.Curve; constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct EmitParams
        {
            public Vector3 position, velocity; public float startSize, startLifetime; public Color32 startColor;
            internal bool hasLifetime;
        }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }

        /// <summary>Settings shared by the module structs of one system.</summary>
        [Serializable] internal sealed class Settings
        {
            public bool playOnAwake = true, loop = true, useUnscaledTime, emission = true, colorOverLifetime, sizeOverLifetime, velocityOverLifetime, sheet;
            public int maxParticles = 1000;
            public float simulationSpeed = 1, radius = 1, radiusThickness = 1, rateOverTime = 10;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, size = 1, x, y, orbitalZ, radial, frameOverTime, startFrame;
            public MinMaxGradient startColor = Color.white, color = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemAnimationMode mode;
            public ParticleSystemAnimationType animation;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public List<Sprite> sprites = new List<Sprite>();
        }
        Settings settings = new Settings();
        readonly List<float> ages = new List<float>(), lifetimes = new List<float>();
        bool playing;
        public uint randomSeed;
        public bool useAutoRandomSeed = true;

        public struct MainModule
        {
            internal Settings s;
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        /// <summary>
        /// The setter keeps only constantMax, so a curve or a min-max pair reads back as a
        /// constant, while Unity keeps the whole MinMaxCurve.
        /// </summary>
        public struct EmissionModule { internal Settings s; public bool enabled { get => s.emission; set => s.emission = value; } public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constantMax; } }
        public struct ShapeModule
        {
            internal Settings s;
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
        }
        public struct ColorOverLifetimeModule { internal Settings s; public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; } public MinMaxGradient color { get => s.color; set => s.color = value; } }
        public struct SizeOverLifetimeModule { internal Settings s; public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; } public MinMaxCurve size { get => s.size; set => s.size = value; } }
        public struct VelocityOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.velocityOverLifetime; set => s.velocityOverLifetime = value; }
            public MinMaxCurve x { get => s.x; set => s.x = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
            public MinMaxCurve orbitalZ { get => s.orbitalZ; set => s.orbitalZ = value; }
            public MinMaxCurve radial { get => s.radial; set => s.radial = value; }
        }
        public struct TextureSheetAnimationModule
        {
            internal Settings s;
            public bool enabled { get => s.sheet; set => s.sheet = value; }
            public ParticleSystemAnimationMode mode { get => s.mode; set => s.mode = value; }
            public ParticleSystemAnimationType animation { get => s.animation; set => s.animation = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public int spriteCount => s.sprites.Count;
            public void AddSprite(Sprite sprite) => s.sprites.Add(sprite);
            public Sprite GetSprite(int index) => s.sprites[index];
        }

        public MainModule main => new MainModule { s = settings };
        public EmissionModule emission => new EmissionModule { s = settings };
        public ShapeModule shape => new ShapeModule { s = settings };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = settings };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = settings };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = settings };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = settings };

        public bool isPlaying => playing;
        public bool isStopped => !playing && ages.Count == 0;

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored here. Unlike Unity, Play emits nothing over time or by bursts,
        /// so only Emit adds particles.
        /// </summary>
        public void Play(bool withChildren) { playing = true; }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { playing = false; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { ages.Clear(); lifetimes.Clear(); }
        /// <summary>
        /// Each particle gets constantMax as its lifetime, while Unity draws the lifetime from the
        /// whole startLifetime range or curve.
        /// </summary>
        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(settings.startLifetime.constantMax); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Spawn(emitParams.startLifetime > 0 ? emitParams.startLifetime : settings.startLifetime.constantMax); }
        void Spawn(float lifetime)
        {
            if (ages.Count >= settings.maxParticles) return;
            ages.Add(0); lifetimes.Add(lifetime);
        }
        /// <summary>Ages the particles by t seconds; those past their lifetime die.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = false, bool fixedTimeStep = true)
        {
            // restart defaults to false here, while Unity's default is true. Unity's Simulate also
            // pauses the system, but this stub leaves playing as it was.
            if (restart) Clear();
            for (int i = ages.Count - 1; i >= 0; i--)
            {
                ages[i] += t * settings.simulationSpeed;
                if (ages[i] >= lifetimes[i]) { ages.RemoveAt(i); lifetimes.RemoveAt(i); }
            }
        }
        void Awake() { if (settings.playOnAwake) playing = true; }
        /// <summary>
        /// Unity steps a playing system every frame on its own. Here this runs only when Update is
        /// sent to the system, and EngineLoop.RunFrame sends Update only to MonoBehaviours.
        /// </summary>
        void Update() { if (playing) Simulate(settings.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity calls Awake and OnEnable on a new ScriptableObject, but this stub only constructs
        /// it.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
