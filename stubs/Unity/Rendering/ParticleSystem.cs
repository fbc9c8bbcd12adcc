// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer: the modules keep the values the
// game sets (module structs write through to their system, as in Unity); no particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public ParticleSystemStopAction stopAction { get => s.m_StopAction; set => s.m_StopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.m_Bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
            public float angle { get => s.m_Angle; set => s.m_Angle = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
            public float randomDirectionAmount { get => s.m_RandomDirection; set => s.m_RandomDirection = value; }
            public float sphericalDirectionAmount { get => s.m_SphericalDirection; set => s.m_SphericalDirection = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ColorEnabled; set => s.m_ColorEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_SizeEnabled; set => s.m_SizeEnabled = value; }
            public MinMaxCurve size { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_NoiseEnabled; set => s.m_NoiseEnabled = value; }
            public MinMaxCurve strength { get => s.m_NoiseStrength; set => s.m_NoiseStrength = value; }
            public float frequency { get => s.m_NoiseFrequency; set => s.m_NoiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.m_NoiseScrollSpeed; set => s.m_NoiseScrollSpeed = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_CollisionEnabled; set => s.m_CollisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.m_CollisionType; set => s.m_CollisionType = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_CollisionQuality; set => s.m_CollisionQuality = value; }
            public MinMaxCurve lifetimeLoss { get => s.m_LifetimeLoss; set => s.m_LifetimeLoss = value; }
        }

        [SerializeField] bool m_Loop = true, m_PlayOnAwake = true;
        [SerializeField] ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f;
        [SerializeField] MinMaxGradient m_StartColor = Color.white;
        [SerializeField] int m_MaxParticles = 1000;
        [SerializeField] ParticleSystemStopAction m_StopAction;
        [SerializeField] bool m_EmissionEnabled = true;
        [SerializeField] MinMaxCurve m_RateOverTime = 10f;
        [SerializeField] Burst[] m_Bursts = new Burst[0];
        [SerializeField] bool m_ShapeEnabled = true;
        [SerializeField] ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] float m_Radius = 1f, m_Angle = 25f, m_RandomDirection, m_SphericalDirection;
        [SerializeField] Vector3 m_ShapeScale = Vector3.one;
        [SerializeField] bool m_ColorEnabled, m_SizeEnabled, m_NoiseEnabled, m_CollisionEnabled;
        [SerializeField] MinMaxGradient m_ColorOverLifetime = Color.white;
        [SerializeField] MinMaxCurve m_SizeOverLifetime = 1f, m_NoiseStrength = 1f, m_NoiseScrollSpeed = 0f, m_LifetimeLoss = 0f;
        [SerializeField] float m_NoiseFrequency = 0.5f;
        [SerializeField] ParticleSystemCollisionType m_CollisionType;
        [SerializeField] ParticleSystemCollisionQuality m_CollisionQuality;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);

        /// <summary>
        /// Both start false and stay so until Play: playOnAwake is only stored here, whereas Unity
        /// starts a system that has it set when the system wakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        /// <summary>
        /// Only raises the flags; child systems are not started and nothing simulates, unlike
        /// Unity, whose Play also plays children.
        /// </summary>
        public void Play() { isPlaying = true; isEmitting = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// withChildren and stopBehavior are ignored and both flags drop at once; Unity stops
        /// children when withChildren is true, and under StopEmitting lets live particles finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; isEmitting = false; }
        /// <summary>
        /// Does nothing, as no particles exist; Unity removes all live particles.
        /// </summary>
        public void Clear() { }
        /// <summary>
        /// Emits nothing; Unity spawns count particles with the given overrides.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float lengthScale = 2f;
        public float velocityScale;
    }
}
