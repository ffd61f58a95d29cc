// A stand-in for the host, not the host: the engine's particle system, its modules and renderer. Only the members the plug-in calls.
// Particles are neither simulated nor drawn, and nothing reads a setting, a particle or the play state back: a module is a fresh
// copy each time (what is written through it is not kept), and Play/Stop/Emit/SetParticles do nothing.

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemSortMode { Distance = 1, OldestInFront = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// The constructors keep none of their arguments, so every curve holds nothing, unlike
        /// Unity, whose MinMaxCurve keeps its constant, range or curve and its mode.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { }
            public MinMaxCurve(float min, float max) : this() { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Likewise keeps neither colours nor gradient, unlike Unity, where the gradient or colour
        /// pair is stored.
        /// </summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max) : this() { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient();
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }

        public struct MainModule
        {
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; }
        }
        public struct EmissionModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; }
        }
        public struct ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
        }
        public struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }
        public struct ColorBySpeedModule
        {
            public bool enabled { get; set; }
        }
        public struct TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; }
            public int numTilesY { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
        }

        public MainModule main => new MainModule();
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule();
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule();
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule();

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Clear() { }
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }
        public void SetParticles(Particle[] particles, int size) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }
}
