// Stand-in for the engine's ParticleSystem with the modules src/ sets, AnimationCurve and Keyframe.
// Emitted particles live out their lifetime; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps module settings as the engine's API exposes them and keeps emitted particles only as
    /// birth times and lifetimes against Time.timeAsDouble, so particleCount drops as lifetimes run
    /// out; particle motion and module effects are never simulated.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow, Sprites }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        /// <summary>
        /// EaseInOut builds the same two bare keys as Linear, because Keyframe here has no
        /// tangents; in Unity the two curves differ in their tangents.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public ParticleSystemSortMode sortMode;
        public Mesh mesh;
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, rotation;
            public Color32 startColor;
        }

        internal sealed class Settings
        {
            internal bool playOnAwake = true, loop = true, startSize3D, startRotation3D;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal MinMaxCurve gravityModifier;
        }

        public struct MainModule
        {
            internal Settings s;
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
        }

        internal sealed class Modules
        {
            internal bool emission = true, shape = true, noise, size, rotation, limit, sheet;
            internal float noiseStrength, noiseFrequency, noiseScroll, limitValue, limitDrag;
            internal bool noiseDamping;
            internal ParticleSystemNoiseQuality noiseQuality;
            internal MinMaxCurve sizeCurve, rotationZ, frameOverTime;
            internal int tilesX = 1, tilesY = 1;
            internal ParticleSystemAnimationType animation;
            internal ParticleSystemAnimationRowMode rowMode;
        }

        public struct EmissionModule { internal Modules m; public bool enabled { get => m.emission; set => m.emission = value; } }
        public struct ShapeModule { internal Modules m; public bool enabled { get => m.shape; set => m.shape = value; } }
        public struct NoiseModule
        {
            internal Modules m;
            public bool enabled { get => m.noise; set => m.noise = value; }
            /// <summary>
            /// These setters keep only constantMax, so a curve or min-max range set here reads back
            /// as a plain constant; Unity's NoiseModule keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve strength { get => m.noiseStrength; set => m.noiseStrength = value.constantMax; }
            public MinMaxCurve frequency { get => m.noiseFrequency; set => m.noiseFrequency = value.constantMax; }
            public MinMaxCurve scrollSpeed { get => m.noiseScroll; set => m.noiseScroll = value.constantMax; }
            public bool damping { get => m.noiseDamping; set => m.noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => m.noiseQuality; set => m.noiseQuality = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal Modules m;
            public bool enabled { get => m.size; set => m.size = value; }
            public MinMaxCurve size { get => m.sizeCurve; set => m.sizeCurve = value; }
        }
        public struct RotationOverLifetimeModule
        {
            internal Modules m;
            public bool enabled { get => m.rotation; set => m.rotation = value; }
            public MinMaxCurve z { get => m.rotationZ; set => m.rotationZ = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal Modules m;
            public bool enabled { get => m.limit; set => m.limit = value; }
            /// <summary>
            /// As with noise, only constantMax survives a set here, unlike Unity.
            /// </summary>
            public MinMaxCurve limit { get => m.limitValue; set => m.limitValue = value.constantMax; }
            public MinMaxCurve drag { get => m.limitDrag; set => m.limitDrag = value.constantMax; }
        }
        public struct TextureSheetAnimationModule
        {
            internal Modules m;
            public bool enabled { get => m.sheet; set => m.sheet = value; }
            public int numTilesX { get => m.tilesX; set => m.tilesX = value; }
            public int numTilesY { get => m.tilesY; set => m.tilesY = value; }
            public ParticleSystemAnimationType animation { get => m.animation; set => m.animation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => m.rowMode; set => m.rowMode = value; }
            public MinMaxCurve frameOverTime { get => m.frameOverTime; set => m.frameOverTime = value; }
        }

        [NonSerialized] private readonly Settings settings = new();
        [NonSerialized] private readonly Modules modules = new();
        [NonSerialized] private readonly List<(double Born, float Lifetime)> particles = new();
        [NonSerialized] private bool playing;

        public MainModule main => new() { s = settings };
        public EmissionModule emission => new() { m = modules };
        public ShapeModule shape => new() { m = modules };
        public NoiseModule noise => new() { m = modules };
        public SizeOverLifetimeModule sizeOverLifetime => new() { m = modules };
        public RotationOverLifetimeModule rotationOverLifetime => new() { m = modules };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new() { m = modules };
        public TextureSheetAnimationModule textureSheetAnimation => new() { m = modules };

        /// <summary>Particles still within their lifetime; a system that never played simulates none.</summary>
        public int particleCount
        {
            get
            {
                if (!playing) return 0;
                particles.RemoveAll(p => Time.timeAsDouble >= p.Born + p.Lifetime);
                return particles.Count;
            }
        }

        internal override void OnAdded()
        {
            if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>
        /// Only sets a flag: withChildren is ignored and child systems are not played, unlike
        /// Unity.
        /// </summary>
        public void Play(bool withChildren = true) => playing = true;

        /// <summary>
        /// Only the start lifetime is kept; position, velocity, size, rotation and colour in the
        /// parameters are ignored, whereas Unity applies them to the new particles.
        /// </summary>
        public void Emit(EmitParams parameters, int count)
        {
            for (int i = 0; i < count && particleCount < settings.maxParticles; i++)
                particles.Add((Time.timeAsDouble, parameters.startLifetime));
        }
    }
}
