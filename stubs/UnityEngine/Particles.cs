// Stand-in for Unity's particle systems. No particle is simulated: a system knows whether it plays,
// keeps the module values set on it, and holds the particles handed to SetParticles.
using System;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) / 2 : constant;
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            /// <summary>
            /// totalVelocity equals velocity here. In Unity it also adds the velocity that modules
            /// animate.
            /// </summary>
            public Vector3 totalVelocity => velocity;
            public float remainingLifetime;
            public float startLifetime;
            public float startSize;
            public Color32 startColor;
            public float rotation;
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startSize;
            public float startLifetime;
            public Color32 startColor;
            public bool applyShapeToPosition;
        }

        /// <summary>Module values, shared by every copy of a module struct of one system.</summary>
        [Serializable]
        public class Settings
        {
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1, radiusThickness = 1, normalOffset, angle = 25, length = 5;
            public Vector3 shapeScale = Vector3.one, shapePosition;
            public Mesh shapeMesh;
            public int maxParticles = 1000;
            public MinMaxCurve startSize = 1, startLifetime = 5, startSpeed = 5, startDelay, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public float duration = 5, simulationSpeed = 1;
            public bool loop = true, playOnAwake = true;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public Settings settings = new Settings();
        private Particle[] alive = new Particle[0];
        private bool playing;
        private bool emitting;

        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public bool isStopped => !playing;
        /// <summary>
        /// isPaused is always false and Pause keeps no state in this stub. In Unity, Pause halts
        /// the simulation and isPaused turns true.
        /// </summary>
        public bool isPaused => false;
        public int particleCount => alive.Length;
        public float time;
        public bool useAutoRandomSeed = true;
        public uint randomSeed;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.playing = true; ps.emitting = ps.settings.emissionEnabled; }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.playing = false;
                ps.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.alive = new Particle[0];
            }
        }
        public void Pause() { }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem ps in Systems(withChildren)) ps.alive = new Particle[0]; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (ParticleSystem ps in Systems(withChildren)) if (ps.playing || ps.alive.Length > 0) return true; return false; }
        /// <summary>
        /// Simulate does nothing here, so no time passes and no particle moves or dies. Unity's
        /// Simulate advances the system by t seconds.
        /// </summary>
        public void Simulate(float t) { }

        public void Emit(int count)
        {
            var add = new Particle[count];
            // Each particle starts at the transform's position with zero velocity and default
            // colour. Unity instead places emitted particles on the shape and applies start speed
            // and start colour.
            for (int i = 0; i < count; i++) add[i] = new Particle { position = transform.position, remainingLifetime = settings.startLifetime.constant, startLifetime = settings.startLifetime.constant, startSize = settings.startSize.constant };
            Append(add);
        }
        public void Emit(EmitParams emitParams, int count)
        {
            var add = new Particle[count];
            for (int i = 0; i < count; i++) add[i] = new Particle { position = emitParams.position, velocity = emitParams.velocity, remainingLifetime = emitParams.startLifetime, startLifetime = emitParams.startLifetime, startSize = emitParams.startSize, startColor = emitParams.startColor };
            Append(add);
        }
        private void Append(Particle[] add)
        {
            int n = Math.Min(add.Length, Math.Max(0, settings.maxParticles - alive.Length));
            Array.Resize(ref alive, alive.Length + n);
            Array.Copy(add, 0, alive, alive.Length - n, n);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, alive.Length);
            Array.Copy(alive, particles, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            alive = Array.FindAll(particles[..Math.Min(size, particles.Length)], p => p.remainingLifetime > 0);
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        /// <summary>
        /// Modules other than main, emission and shape return a fresh default each time and are not
        /// tied to settings, so a value set on them is lost. In Unity, each module struct writes
        /// through to its system.
        /// </summary>
        public VelocityOverLifetimeModule velocityOverLifetime => default;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => default;
        public InheritVelocityModule inheritVelocity => default;
        public ForceOverLifetimeModule forceOverLifetime => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public ColorBySpeedModule colorBySpeed => default;
        public SizeOverLifetimeModule sizeOverLifetime => default;
        public SizeBySpeedModule sizeBySpeed => default;
        public RotationOverLifetimeModule rotationOverLifetime => default;
        public RotationBySpeedModule rotationBySpeed => default;
        public ExternalForcesModule externalForces => default;
        public NoiseModule noise => default;
        public CollisionModule collision => default;
        public TriggerModule trigger => default;
        public TextureSheetAnimationModule textureSheetAnimation => default;
        public LightsModule lights => default;
        public TrailModule trails => default;
        public CustomDataModule customData => default;

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float length { get => s.length; set => s.length = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float normalOffset { get => s.normalOffset; set => s.normalOffset = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Mesh mesh { get => s.shapeMesh; set => s.shapeMesh = value; }
        }

        public struct VelocityOverLifetimeModule { public bool enabled { get; set; } }
        public struct LimitVelocityOverLifetimeModule { public bool enabled { get; set; } }
        public struct InheritVelocityModule { public bool enabled { get; set; } }
        public struct ForceOverLifetimeModule { public bool enabled { get; set; } }
        public struct ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public struct ColorBySpeedModule { public bool enabled { get; set; } }
        public struct SizeOverLifetimeModule { public bool enabled { get; set; } }
        public struct SizeBySpeedModule { public bool enabled { get; set; } }
        public struct RotationOverLifetimeModule { public bool enabled { get; set; } }
        public struct RotationBySpeedModule { public bool enabled { get; set; } }
        public struct ExternalForcesModule { public bool enabled { get; set; } }
        public struct NoiseModule { public bool enabled { get; set; } }
        public struct CollisionModule { public bool enabled { get; set; } }
        public struct TriggerModule { public bool enabled { get; set; } }
        public struct TextureSheetAnimationModule { public bool enabled { get; set; } }
        public struct LightsModule { public bool enabled { get; set; } }
        public struct TrailModule { public bool enabled { get; set; } }
        public struct CustomDataModule { public bool enabled { get; set; } }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape;
        public float startRange;
        public float endRange = 1;
        public ParticleSystem.MinMaxCurve gravity;
        public ParticleSystem.MinMaxCurve vectorFieldSpeed;
        public bool multiplyDragByParticleSize;
        public bool multiplyDragByParticleVelocity;
    }
}
