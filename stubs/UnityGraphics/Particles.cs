// A stand-in for the host, not the host: the engine's particle system, its modules and renderer. Only the members the plug-in calls.
// Modules are views onto the system's settings (writing through a copied module changes the system, as in the engine).
// Play/Stop/Emit/SetParticles keep state; particles are not simulated (they neither move nor age).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasColor, hasSize, hasLifetime, hasRotation;
            Vector3 m_Position, m_Velocity; Color32 m_Color; float m_Size, m_Lifetime, m_Rotation;
            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
            public float rotation { get => m_Rotation; set { m_Rotation = value; hasRotation = true; } }
        }

        [Serializable] internal sealed class MainData { public bool loop = true, playOnAwake = true; public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation; public MinMaxGradient startColor = Color.white; public ParticleSystemSimulationSpace simulationSpace; public int maxParticles = 1000; }
        [Serializable] internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        [Serializable] internal sealed class ShapeData { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f; public Vector3 position; }
        [Serializable] internal sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] internal sealed class SheetData { public bool enabled; public int numTilesX = 1, numTilesY = 1; public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0, 0, 1, 1)); }

        public struct MainModule
        {
            internal MainData d;
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = Math.Max(0, value); }
        }
        public struct EmissionModule
        {
            internal EmissionData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            internal ShapeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ColorData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }
        public struct ColorBySpeedModule
        {
            internal ColorData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }
        public struct TextureSheetAnimationModule
        {
            internal SheetData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public int numTilesX { get => d.numTilesX; set => d.numTilesX = Math.Max(1, value); }
            public int numTilesY { get => d.numTilesY; set => d.numTilesY = Math.Max(1, value); }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
        }

        MainData m_Main = new MainData();
        EmissionData m_Emission = new EmissionData();
        ShapeData m_Shape = new ShapeData();
        ColorData m_ColorOverLifetime = new ColorData(), m_ColorBySpeed = new ColorData();
        SheetData m_Sheet = new SheetData();
        List<Particle> m_Particles = new List<Particle>();
        bool m_Playing, m_Emitting;
        float m_StartTime;

        public MainModule main => new MainModule { d = m_Main };
        public EmissionModule emission => new EmissionModule { d = m_Emission };
        public ShapeModule shape => new ShapeModule { d = m_Shape };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = m_ColorOverLifetime };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { d = m_ColorBySpeed };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { d = m_Sheet };

        // playOnAwake: the system starts playing when its object wakes (AddComponent on an active object, activation).
        void Awake() { if (m_Main.playOnAwake) Play(false); }
        public float time { get => m_Playing ? Time.time - m_StartTime : 0f; set => m_StartTime = Time.time - value; }

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var s in Tree(withChildren)) { if (!s.m_Playing) s.m_StartTime = Time.time; s.m_Playing = s.m_Emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Tree(withChildren))
            {
                s.m_Playing = false; s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Particles.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Tree(withChildren)) s.m_Particles.Clear(); }

        // Emitted particles take the main module's start values (random picks between two constants) at the system's
        // position (world simulation) or origin (local), up to maxParticles.
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Add(new EmitParams());
        }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Add(emitParams); }
        void Add(EmitParams e)
        {
            if (m_Particles.Count >= m_Main.maxParticles) return;
            float Pick(MinMaxCurve c) => c.Evaluate(0f, Random.value);
            var p = new Particle
            {
                position = e.hasPosition ? e.position : m_Main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                velocity = e.hasVelocity ? e.velocity : Vector3.zero,
                startSize = e.hasSize ? e.startSize : Pick(m_Main.startSize),
                startColor = e.hasColor ? e.startColor : (Color32)m_Main.startColor.Evaluate(0f, Random.value),
                rotation = e.hasRotation ? e.rotation : Pick(m_Main.startRotation),
            };
            p.startLifetime = p.remainingLifetime = e.hasLifetime ? e.startLifetime : Pick(m_Main.startLifetime);
            if (!e.hasVelocity) p.velocity = (m_Main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.forward : Vector3.forward) * Pick(m_Main.startSpeed);
            m_Particles.Add(p);
        }
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            m_Particles = particles.Skip(offset).Take(Math.Min(size, m_Main.maxParticles)).ToList();
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderer() { sharedMaterial = Material.DefaultLit; }
    }
}
