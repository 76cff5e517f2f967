// Stand-in for UnityEngine.ParticleSystem as plain settings: its modules are structs that read and write the system's
// fields (as in Unity, `var m = ps.main; m.loop = true;` changes the system); Play/Stop/Emit keep a playing flag and a
// particle count, with no simulation. Also MinMaxCurve/MinMaxGradient, Gradient, AnimationCurve (keys only) and
// ParticleSystemRenderer.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public sealed class AnimationCurve
    {
        // Keys as (time, value).
        internal readonly Vector2[] keys;
        AnimationCurve(Vector2[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Only the two keys are kept, with no tangents, whereas Unity's Linear also sets
            // tangents so the curve is a straight line between them.
            return new AnimationCurve(new[] { new Vector2(timeStart, valueStart), new Vector2(timeEnd, valueEnd) });
        }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        internal Color color;
        internal float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        internal float alpha, time;
    }

    public sealed class Gradient
    {
        internal GradientColorKey[] colorKeys = new GradientColorKey[0];
        internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal float constant, curveMultiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }

        public struct Burst
        {
            internal float time;
            internal short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get { return ps.loop; } set { ps.loop = value; } }
            public float duration { get { return ps.duration; } set { ps.duration = value; } }
            public bool playOnAwake { get { return ps.playOnAwake; } set { ps.playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return ps.simulationSpace; } set { ps.simulationSpace = value; } }
            public int maxParticles { get { return ps.maxParticles; } set { ps.maxParticles = value; } }
            public MinMaxCurve gravityModifier { get { return ps.gravityModifier; } set { ps.gravityModifier = value; } }
            public MinMaxCurve startLifetime { get { return ps.startLifetime; } set { ps.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.startSpeed; } set { ps.startSpeed = value; } }
            public MinMaxCurve startSize { get { return ps.startSize; } set { ps.startSize = value; } }
            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.emissionEnabled; } set { ps.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return ps.rateOverTime; } set { ps.rateOverTime = value; } }
            public void SetBursts(Burst[] bursts) { ps.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.shapeEnabled; } set { ps.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return ps.shapeType; } set { ps.shapeType = value; } }
            public float radius { get { return ps.shapeRadius; } set { ps.shapeRadius = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.colorOverLifetimeEnabled; } set { ps.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return ps.lifetimeColor; } set { ps.lifetimeColor = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.sizeOverLifetimeEnabled; } set { ps.sizeOverLifetimeEnabled = value; } }
            public MinMaxCurve size { get { return ps.lifetimeSize; } set { ps.lifetimeSize = value; } }
        }

        // The settings, with Unity's defaults; plain fields so a copy made by Instantiate has its own.
        bool loop = true, playOnAwake = true;
        float duration = 5f;
        ParticleSystemSimulationSpace simulationSpace;
        int maxParticles = 1000;
        MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        MinMaxGradient startColor = Color.white;
        bool emissionEnabled = true;
        MinMaxCurve rateOverTime = 10f;
        Burst[] bursts = new Burst[0];
        bool shapeEnabled = true;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeRadius = 1f;
        bool colorOverLifetimeEnabled, sizeOverLifetimeEnabled;
        MinMaxGradient lifetimeColor = Color.white;
        MinMaxCurve lifetimeSize = 1f;

        // A system plays from the moment it is added (play on awake) until stopped; Emit adds to a plain count.
        internal bool playing = true;
        /// <summary>
        /// Nothing here ever removes particles except a clearing Stop: none age out and
        /// rateOverTime and bursts never emit. In Unity particles die at the end of their lifetime
        /// and emission adds new ones while playing.
        /// </summary>
        internal int particles;

        public MainModule main { get { return new MainModule(Own()); } }
        public EmissionModule emission { get { return new EmissionModule(Own()); } }
        public ShapeModule shape { get { return new ShapeModule(Own()); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(Own()); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(Own()); } }

        public void Play() { Play(true); }
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem s in Systems(withChildren)) s.Own().playing = true;
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.Own().playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles = 0;
            }
        }
        /// <summary>
        /// emitParams is ignored, so position, velocity, size, lifetime, colour and rotation are
        /// dropped. Only the count grows, capped at maxParticles (for example 998 + 5 gives 1000
        /// with the default cap), whereas Unity spawns particles with these values.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { Own().particles = Mathf.Min(maxParticles, particles + count); }

        ParticleSystem[] Systems(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }

        // In Unity a ParticleSystem always comes with its ParticleSystemRenderer; the stand-in adds it on first use.
        ParticleSystem Own()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            return this;
        }
    }
}
