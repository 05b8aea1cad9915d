// Stand-in for the host engine's particle system and particle renderer: the modules are views that write
// through to their system, which keeps every value set; Play/Stop/Simulate keep the playing state and time,
// and a plain emission count (rate over time and bursts, particles living their start lifetime) gives
// particleCount. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0, Loop = 1, PingPong = 2, BurstSpread = 3 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, UV2 = 5, UV3 = 6, UV4 = 7, AnimBlend = 8, AnimFrame = 9, Center = 10 }

    // Adding a component of the marked type adds the required component first when it is missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute {
        public Type m_Type0;
        /// <summary>
        /// Takes one type only, while Unity's attribute also has constructors for two and three
        /// required types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component {
        // Values set through the modules, copied on first write after the system was cloned.
        Dictionary<string, object> values = new Dictionary<string, object>();
        int valuesOwner;
        List<float> deaths = new List<float>();
        int[] burstsFired = new int[0];
        float emitCarry;
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public bool isPaused { get; private set; }
        public bool isStopped => !isPlaying && !isPaused;
        public float time { get; set; }
        public int particleCount => deaths.Count;
        public bool useAutoRandomSeed { get; set; } = true;
        /// <summary>
        /// Stored but never read, since this stub draws no random values. In Unity the seed drives
        /// every random choice of the system.
        /// </summary>
        public uint randomSeed { get; set; }

        ParticleSystem() { valuesOwner = GetInstanceID(); }

        internal T Get<T>(string module, T fallback, [CallerMemberName] string key = null) =>
            values.TryGetValue(module + "." + key, out object v) ? (T)v : fallback;
        internal void Set(string module, object value, [CallerMemberName] string key = null) {
            if (valuesOwner != GetInstanceID()) { values = new Dictionary<string, object>(values); valuesOwner = GetInstanceID(); }
            values[module + "." + key] = value;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        void OnEnable() { if (main.playOnAwake) Play(false); }

        void Update() {
            if (!isPlaying || isPaused) return;
            Advance((main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * main.simulationSpeed);
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren) {
            foreach (ParticleSystem s in Systems(withChildren)) {
                // Restart clears the state but never reads prewarm. In Unity a looping system with
                // prewarm on starts as if one full duration had already run.
                if (!s.isPlaying && !s.isPaused) s.Restart();
                s.isPlaying = s.isEmitting = true; s.isPaused = false;
            }
        }
        public void Pause(bool withChildren = true) { foreach (ParticleSystem s in Systems(withChildren)) if (s.isPlaying) { s.isPaused = true; s.isPlaying = false; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
            foreach (ParticleSystem s in Systems(withChildren)) {
                s.isEmitting = s.isPaused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.Clear(); s.isPlaying = false; s.time = 0f; }
                else if (s.deaths.Count == 0) { s.isPlaying = false; s.time = 0f; }
            }
        }
        /// <summary>
        /// withChildren defaults to false here, while Unity's Clear defaults it to true. So a bare
        /// Clear() in this stub empties only this system, not its children.
        /// </summary>
        public void Clear(bool withChildren = false) { foreach (ParticleSystem s in Systems(withChildren)) s.deaths = new List<float>(); }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) {
            foreach (ParticleSystem s in Systems(withChildren)) {
                if (restart) { s.Restart(); s.isEmitting = true; }
                s.isPlaying = false; s.isPaused = true;
                float step = fixedTimeStep ? Time.fixedDeltaTime : t;
                for (float done = 0f; done < t - 1e-6f; done += step) s.Advance(Math.Min(step, t - done));
            }
        }

        void Restart() { time = 0f; age = 0f; emitCarry = 0f; deaths = new List<float>(); burstsFired = new int[main.bursts.Length]; }

        float age;
        // Emission: rate over time and bursts while within the duration (or looping), after the start delay.
        void Advance(float dt) {
            if (dt <= 0f) return;
            MainModule m = main; EmissionModule e = emission;
            // Evaluate(0f) passes a lerp factor of 1, so a delay given as two constants always
            // takes the upper one; Unity picks a random delay in that range. Example: new
            // MinMaxCurve(1f, 3f) gives a 3-second delay each time.
            float delay = m.startDelay.Evaluate(0f), from = age - delay, to = from + dt, duration = Math.Max(m.duration, 1e-4f);
            age += dt;
            deaths.RemoveAll(d => d <= age);
            // Only rate over time and bursts add particles here. Rate over distance is never read,
            // though in Unity it emits as the system moves. The shape, velocity, noise and other
            // modules only store their values and change neither the count nor the lifetimes.
            if (isEmitting && e.enabled && to > 0f && (m.loop || from < duration)) {
                float t0 = Math.Max(from, 0f), t1 = m.loop ? to : Math.Min(to, duration);
                float norm = (t0 % duration) / duration;
                emitCarry += e.rateOverTime.Evaluate(norm) * (t1 - t0);
                int count = (int)(emitCarry + 1e-4f); emitCarry = Math.Max(emitCarry - count, 0f);
                ParticleSystem.Burst[] bursts = m.bursts;
                if (burstsFired.Length != bursts.Length) burstsFired = new int[bursts.Length];
                for (int i = 0; i < bursts.Length; i++) {
                    Burst b = bursts[i];
                    for (; ; ) {
                        int cycle = burstsFired[i];
                        if (b.cycleCount > 0 && cycle >= b.cycleCount) break;
                        float at = b.time + cycle * Math.Max(b.repeatInterval, 1e-4f);
                        if (at >= t1 || !m.loop && at >= duration) break;
                        // Probability is ignored, so every burst fires, and Evaluate(0f) takes the
                        // upper value of a two-constant count. Unity rolls each burst against its
                        // probability and picks a random count in the range.
                        count += (int)b.count.Evaluate(0f); burstsFired[i]++;
                        if (b.cycleCount == 0 && b.repeatInterval <= 0f) break;
                    }
                }
                // A lerp factor of 0.5 gives every particle the midpoint of a two-constant
                // lifetime, where Unity picks a random lifetime per particle. Example: a lifetime
                // of (2, 4) makes each particle live exactly 3 seconds here.
                for (int i = 0; i < count && deaths.Count < m.maxParticles; i++) deaths.Add(age + m.startLifetime.Evaluate(norm, 0.5f));
            }
            time = m.loop ? Math.Max(age - delay, 0f) % duration : Math.Min(Math.Max(age - delay, 0f), duration);
            if (!m.loop && age - delay >= duration) isEmitting = false;
            if (!isEmitting && deaths.Count == 0 && !isPaused) isPlaying = false;
        }

        public struct MinMaxCurve {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) {
                switch (mode) {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.LerpUnclamped(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMultiplier * (curveMax?.Evaluate(time) ?? 0f);
                    default: return curveMultiplier * Mathf.LerpUnclamped(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor);
                }
            }
        }

        public struct MinMaxGradient {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst {
            public float time, repeatInterval, probability;
            public MinMaxCurve count;
            public int cycleCount;
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }
        }

        public struct MainModule {
            readonly ParticleSystem s; const string M = "main";
            internal MainModule(ParticleSystem s) { this.s = s; }
            internal Burst[] bursts => s.Get(M, new Burst[0]);
            public float duration { get => s.Get(M, 5f); set => s.Set(M, value); }
            public bool loop { get => s.Get(M, true); set => s.Set(M, value); }
            public bool prewarm { get => s.Get(M, false); set => s.Set(M, value); }
            public bool playOnAwake { get => s.Get(M, true); set => s.Set(M, value); }
            public bool useUnscaledTime { get => s.Get(M, false); set => s.Set(M, value); }
            public float simulationSpeed { get => s.Get(M, 1f); set => s.Set(M, value); }
            public int maxParticles { get => s.Get(M, 1000); set => s.Set(M, value); }
            public MinMaxCurve startDelay { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve startLifetime { get => s.Get(M, new MinMaxCurve(5f)); set => s.Set(M, value); }
            public MinMaxCurve startSpeed { get => s.Get(M, new MinMaxCurve(5f)); set => s.Set(M, value); }
            public bool startSize3D { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve startSize { get => startSizeX; set => startSizeX = value; }
            public MinMaxCurve startSizeX { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve startSizeY { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve startSizeZ { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public bool startRotation3D { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve startRotationX { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve startRotationY { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve startRotationZ { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve startRotation { get => startRotationZ; set => startRotationZ = value; }
            public float flipRotation { get => s.Get(M, 0f); set => s.Set(M, value); }
            public MinMaxGradient startColor { get => s.Get(M, new MinMaxGradient(Color.white)); set => s.Set(M, value); }
            public MinMaxCurve gravityModifier { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get(M, ParticleSystemScalingMode.Local); set => s.Set(M, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get(M, ParticleSystemSimulationSpace.Local); set => s.Set(M, value); }
            public Transform customSimulationSpace { get => s.Get<Transform>(M, null); set => s.Set(M, value); }
            public ParticleSystemCullingMode cullingMode { get => s.Get(M, ParticleSystemCullingMode.Automatic); set => s.Set(M, value); }
        }

        public struct EmissionModule {
            readonly ParticleSystem s; const string M = "emission";
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, true); set => s.Set(M, value); }
            public MinMaxCurve rateOverTime { get => s.Get(M, new MinMaxCurve(10f)); set => s.Set(M, value); }
            public MinMaxCurve rateOverDistance { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public int burstCount => s.main.bursts.Length;
            public void SetBursts(Burst[] bursts) { s.Set("main", (Burst[])bursts.Clone(), "bursts"); s.burstsFired = new int[bursts.Length]; }
        }

        public struct ShapeModule {
            readonly ParticleSystem s; const string M = "shape";
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, true); set => s.Set(M, value); }
            public ParticleSystemShapeType shapeType { get => s.Get(M, ParticleSystemShapeType.Cone); set => s.Set(M, value); }
            public float angle { get => s.Get(M, 25f); set => s.Set(M, value); }
            public float length { get => s.Get(M, 5f); set => s.Set(M, value); }
            public float radius { get => s.Get(M, 1f); set => s.Set(M, value); }
            public float radiusThickness { get => s.Get(M, 1f); set => s.Set(M, value); }
            public ParticleSystemShapeMultiModeValue radiusMode { get => s.Get(M, ParticleSystemShapeMultiModeValue.Random); set => s.Set(M, value); }
            public float radiusSpread { get => s.Get(M, 0f); set => s.Set(M, value); }
            public MinMaxCurve radiusSpeed { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public float arc { get => s.Get(M, 360f); set => s.Set(M, value); }
            public ParticleSystemShapeMultiModeValue arcMode { get => s.Get(M, ParticleSystemShapeMultiModeValue.Random); set => s.Set(M, value); }
            public float arcSpread { get => s.Get(M, 0f); set => s.Set(M, value); }
            public MinMaxCurve arcSpeed { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public float donutRadius { get => s.Get(M, 0.2f); set => s.Set(M, value); }
            public Vector3 boxThickness { get => s.Get(M, Vector3.zero); set => s.Set(M, value); }
            public Vector3 position { get => s.Get(M, Vector3.zero); set => s.Set(M, value); }
            public Vector3 rotation { get => s.Get(M, Vector3.zero); set => s.Set(M, value); }
            public Vector3 scale { get => s.Get(M, Vector3.one); set => s.Set(M, value); }
            public bool alignToDirection { get => s.Get(M, false); set => s.Set(M, value); }
            public float randomDirectionAmount { get => s.Get(M, 0f); set => s.Set(M, value); }
            public float sphericalDirectionAmount { get => s.Get(M, 0f); set => s.Set(M, value); }
            public float randomPositionAmount { get => s.Get(M, 0f); set => s.Set(M, value); }
            public Mesh mesh { get => s.Get<Mesh>(M, null); set => s.Set(M, value); }
            public ParticleSystemMeshShapeType meshShapeType { get => s.Get(M, ParticleSystemMeshShapeType.Vertex); set => s.Set(M, value); }
            public int meshMaterialIndex { get => s.Get(M, 0); set => s.Set(M, value); }
            public bool useMeshMaterialIndex { get => s.Get(M, false); set => s.Set(M, value); }
            public bool useMeshColors { get => s.Get(M, true); set => s.Set(M, value); }
            public float normalOffset { get => s.Get(M, 0f); set => s.Set(M, value); }
        }

        public struct VelocityOverLifetimeModule {
            readonly ParticleSystem s; const string M = "velocity";
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalX { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalY { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalZ { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalOffsetX { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalOffsetY { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve orbitalOffsetZ { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve radial { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve speedModifier { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public ParticleSystemSimulationSpace space { get => s.Get(M, ParticleSystemSimulationSpace.Local); set => s.Set(M, value); }
        }

        public struct LimitVelocityOverLifetimeModule {
            readonly ParticleSystem s; const string M = "limitVelocity";
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve limit { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve limitX { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve limitY { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve limitZ { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public float dampen { get => s.Get(M, 0f); set => s.Set(M, value); }
            public MinMaxCurve drag { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public bool multiplyDragByParticleSize { get => s.Get(M, true); set => s.Set(M, value); }
            public bool multiplyDragByParticleVelocity { get => s.Get(M, true); set => s.Set(M, value); }
            public ParticleSystemSimulationSpace space { get => s.Get(M, ParticleSystemSimulationSpace.Local); set => s.Set(M, value); }
        }

        public struct InheritVelocityModule {
            readonly ParticleSystem s; const string M = "inheritVelocity";
            internal InheritVelocityModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public ParticleSystemInheritVelocityMode mode { get => s.Get(M, ParticleSystemInheritVelocityMode.Initial); set => s.Set(M, value); }
            public MinMaxCurve curve { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
        }

        public struct ForceOverLifetimeModule {
            readonly ParticleSystem s; const string M = "force";
            internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public ParticleSystemSimulationSpace space { get => s.Get(M, ParticleSystemSimulationSpace.Local); set => s.Set(M, value); }
            public bool randomized { get => s.Get(M, false); set => s.Set(M, value); }
        }

        public struct ColorOverLifetimeModule {
            readonly ParticleSystem s; const string M = "color";
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxGradient color { get => s.Get(M, new MinMaxGradient(Color.white)); set => s.Set(M, value); }
        }

        public struct ColorBySpeedModule {
            readonly ParticleSystem s; const string M = "colorBySpeed";
            internal ColorBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxGradient color { get => s.Get(M, new MinMaxGradient(Color.white)); set => s.Set(M, value); }
            public Vector2 range { get => s.Get(M, new Vector2(0f, 1f)); set => s.Set(M, value); }
        }

        public struct SizeOverLifetimeModule {
            readonly ParticleSystem s; const string M = "size";
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
        }

        public struct SizeBySpeedModule {
            readonly ParticleSystem s; const string M = "sizeBySpeed";
            internal SizeBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public Vector2 range { get => s.Get(M, new Vector2(0f, 1f)); set => s.Set(M, value); }
        }

        public struct RotationOverLifetimeModule {
            readonly ParticleSystem s; const string M = "rotation";
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
        }

        public struct RotationBySpeedModule {
            readonly ParticleSystem s; const string M = "rotationBySpeed";
            internal RotationBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve x { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve y { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve z { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public Vector2 range { get => s.Get(M, new Vector2(0f, 1f)); set => s.Set(M, value); }
        }

        public struct ExternalForcesModule {
            readonly ParticleSystem s; const string M = "externalForces";
            internal ExternalForcesModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public float multiplier { get => s.Get(M, 1f); set => s.Set(M, value); }
        }

        public struct NoiseModule {
            readonly ParticleSystem s; const string M = "noise";
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public bool separateAxes { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve strengthX { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve strengthY { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve strengthZ { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public float frequency { get => s.Get(M, 0.5f); set => s.Set(M, value); }
            public MinMaxCurve scrollSpeed { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public bool damping { get => s.Get(M, true); set => s.Set(M, value); }
            public int octaveCount { get => s.Get(M, 1); set => s.Set(M, value); }
            public float octaveMultiplier { get => s.Get(M, 0.5f); set => s.Set(M, value); }
            public float octaveScale { get => s.Get(M, 2f); set => s.Set(M, value); }
            public ParticleSystemNoiseQuality quality { get => s.Get(M, ParticleSystemNoiseQuality.High); set => s.Set(M, value); }
            public bool remapEnabled { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve remapX { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve remapY { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve remapZ { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve positionAmount { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve rotationAmount { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public MinMaxCurve sizeAmount { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
        }

        public struct TextureSheetAnimationModule {
            readonly ParticleSystem s; const string M = "textureSheet";
            internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public ParticleSystemAnimationMode mode { get => s.Get(M, ParticleSystemAnimationMode.Grid); set => s.Set(M, value); }
            public int numTilesX { get => s.Get(M, 1); set => s.Set(M, value); }
            public int numTilesY { get => s.Get(M, 1); set => s.Set(M, value); }
            public ParticleSystemAnimationType animation { get => s.Get(M, ParticleSystemAnimationType.WholeSheet); set => s.Set(M, value); }
            public MinMaxCurve frameOverTime { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxCurve startFrame { get => s.Get(M, new MinMaxCurve(0f)); set => s.Set(M, value); }
            public int cycleCount { get => s.Get(M, 1); set => s.Set(M, value); }
            public int rowIndex { get => s.Get(M, 0); set => s.Set(M, value); }
            public UVChannelFlags uvChannelMask { get => s.Get(M, (UVChannelFlags)15); set => s.Set(M, value); }
        }

        public struct TrailModule {
            readonly ParticleSystem s; const string M = "trails";
            internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public ParticleSystemTrailMode mode { get => s.Get(M, ParticleSystemTrailMode.PerParticle); set => s.Set(M, value); }
            public float ratio { get => s.Get(M, 1f); set => s.Set(M, value); }
            public MinMaxCurve lifetime { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public float minVertexDistance { get => s.Get(M, 0.2f); set => s.Set(M, value); }
            public ParticleSystemTrailTextureMode textureMode { get => s.Get(M, ParticleSystemTrailTextureMode.Stretch); set => s.Set(M, value); }
            public int ribbonCount { get => s.Get(M, 1); set => s.Set(M, value); }
            public bool worldSpace { get => s.Get(M, false); set => s.Set(M, value); }
            public bool dieWithParticles { get => s.Get(M, true); set => s.Set(M, value); }
            public bool sizeAffectsWidth { get => s.Get(M, true); set => s.Set(M, value); }
            public bool sizeAffectsLifetime { get => s.Get(M, false); set => s.Set(M, value); }
            public bool inheritParticleColor { get => s.Get(M, true); set => s.Set(M, value); }
            public bool generateLightingData { get => s.Get(M, false); set => s.Set(M, value); }
            public MinMaxCurve widthOverTrail { get => s.Get(M, new MinMaxCurve(1f)); set => s.Set(M, value); }
            public MinMaxGradient colorOverLifetime { get => s.Get(M, new MinMaxGradient(Color.white)); set => s.Set(M, value); }
            public MinMaxGradient colorOverTrail { get => s.Get(M, new MinMaxGradient(Color.white)); set => s.Set(M, value); }
        }

        public struct CustomDataModule {
            readonly ParticleSystem s; const string M = "customData";
            internal CustomDataModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.Get(M, false); set => s.Set(M, value); }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => s.Set(M, mode, "mode" + (int)stream);
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.Get(M, ParticleSystemCustomDataMode.Disabled, "mode" + (int)stream);
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => s.Set(M, count, "count" + (int)stream);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.Get(M, 4, "count" + (int)stream);
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => s.Set(M, curve, "vector" + (int)stream + "_" + component);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.Get(M, new MinMaxCurve(0f), "vector" + (int)stream + "_" + component);
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.Set(M, gradient, "color" + (int)stream);
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.Get(M, new MinMaxGradient(Color.white), "color" + (int)stream);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer {
        Mesh[] meshes = new Mesh[0];
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float cameraVelocityScale { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float sortingFudge { get; set; }
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = new[] { value }; }
        public int meshCount => meshes.Length;
        public void SetMeshes(Mesh[] meshes) => this.meshes = (Mesh[])meshes.Clone();
        public int GetMeshes(Mesh[] result) { int n = Math.Min(result.Length, meshes.Length); Array.Copy(meshes, result, n); return n; }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> list) => streams = new List<ParticleSystemVertexStream>(list);
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> list) { list.Clear(); list.AddRange(streams); }
    }
}
