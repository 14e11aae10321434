// Stand-in for the Unity engine (namespace UnityEngine): particle systems. Plain: the modules hold the values set
// on them, Play/Stop keep the state, and Emit adds particles that stay where they are (there is no
// simulation) up to main.maxParticles; GetParticles/SetParticles read and write them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0 }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5, Mesh = 6, Circle = 10, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxEdge = 16 }
    public enum ParticleSystemMeshShapeType { Triangle = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { Low = 2 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemForceFieldShape { Sphere = 0 }

    public class ParticleSystem : Component
    {
        /// <summary>A value that is a constant, a range, or curves scaled by a multiplier.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour that is a constant, a range, or gradients.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float probability { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; cycleCount = 1; probability = 1f; }
        }

        /// <summary>One particle.</summary>
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        /// <summary>Overrides for Emit.</summary>
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        [Serializable]
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            /// <summary>
            /// Each of these multipliers reads and writes only the constant (constantMax) in this
            /// stub, in every mode; in Unity a Curve-mode multiplier is curveMultiplier, which this
            /// leaves unchanged.
            /// </summary>
            public float startLifetimeMultiplier { get => startLifetime.constant; set { var c = startLifetime; c.constant = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public float startSpeedMultiplier { get => startSpeed.constant; set { var c = startSpeed; c.constant = value; startSpeed = c; } }
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startSize3D { get; set; }
            public float startSizeMultiplier { get => startSize.constant; set { var c = startSize; c.constant = value; startSize = c; } }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public float gravityModifierMultiplier { get => gravityModifier.constant; set { var c = gravityModifier; c.constant = value; gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool useUnscaledTime { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
        }

        [Serializable]
        public class EmissionModule
        {
            private List<Burst> m_Bursts = new List<Burst>();
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set { var c = rateOverTime; c.constant = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get; set; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constant; set { var c = rateOverDistance; c.constant = value; rateOverDistance = c; } }
            public int burstCount { get => m_Bursts.Count; set { while (m_Bursts.Count < value) m_Bursts.Add(new Burst(0f, 30)); if (value < m_Bursts.Count) m_Bursts.RemoveRange(value, m_Bursts.Count - value); } }
            public Burst GetBurst(int index) => m_Bursts[index];
            public void SetBurst(int index, Burst burst) { if (index >= m_Bursts.Count) burstCount = index + 1; m_Bursts[index] = burst; }
        }

        [Serializable]
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
            public ParticleSystemMeshShapeType meshShapeType { get; set; }
            public float normalOffset { get; set; }
            public float randomDirectionAmount { get; set; }
        }

        [Serializable]
        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float strengthMultiplier { get => strength.constant; set { var c = strength; c.constant = value; strength = c; } }
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public MinMaxCurve positionAmount { get; set; } = 1f;
        }

        [Serializable]
        public class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public LayerMask collidesWith { get; set; } = -1;
            public float radiusScale { get; set; } = 1f;
            private Transform[] m_Planes = new Transform[8];
            public void SetPlane(int index, Transform transform) => m_Planes[index] = transform;
        }

        [Serializable]
        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
        }

        [Serializable]
        public class InheritVelocityModule
        {
            public bool enabled { get; set; }
            public ParticleSystemInheritVelocityMode mode { get; set; }
            public MinMaxCurve curve { get; set; }
            public float curveMultiplier { get => curve.constant; set { var c = curve; c.constant = value; curve = c; } }
        }

        [Serializable]
        public class SubEmittersModule
        {
            public bool enabled { get; set; }
            public int subEmittersCount => 0;
            /// <summary>There are no sub-emitters in the stand-in.</summary>
            public ParticleSystem GetSubEmitterSystem(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        }

        [Serializable]
        public class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public int cycleCount { get; set; } = 1;
        }

        [Serializable]
        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public class TrailModule
        {
            public bool enabled { get; set; }
        }

        [Serializable]
        public class LightsModule
        {
            public bool enabled { get; set; }
        }

        private List<Particle> m_Particles = new List<Particle>();
        private bool m_Playing;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public InheritVelocityModule inheritVelocity { get; } = new InheritVelocityModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public SubEmittersModule subEmitters { get; } = new SubEmittersModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public TrailModule trails { get; } = new TrailModule();
        public LightsModule lights { get; } = new LightsModule();

        public bool isPlaying => m_Playing;
        public bool isStopped => !m_Playing;
        public int particleCount => m_Particles.Count;

        /// <summary>This system and, with withChildren, the ones below it.</summary>
        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.m_Playing = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear();
            }
        }
        /// <summary>
        /// This stub ignores applyShapeToPosition, unlike Unity, so every particle starts at the
        /// given position and the shape module never moves it.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Vector3 at = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position + emitParams.position : emitParams.position;
            for (int i = 0; i < count && m_Particles.Count < main.maxParticles; i++)
                m_Particles.Add(new Particle
                {
                    position = at,
                    velocity = emitParams.velocity,
                    startSize = emitParams.startSize > 0f ? emitParams.startSize : main.startSize.constant,
                    startLifetime = emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.constant,
                    remainingLifetime = emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.constant,
                    startColor = main.startColor.color,
                });
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) m_Particles.Add(particles[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public float cameraVelocityScale { get; set; }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float endRange { get; set; } = 1f;
    }
}
