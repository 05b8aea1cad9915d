/*
 * Drives a skeleton of transforms from clip data each frame. Initialise pairs the nodes with the
 * document's rest poses, indexes clips by name, builds a DeltaHumanoid and finds the parent
 * DeltaController; it completes once and only when nodes exist. Play resolves a key through the
 * aliases, with frenzy variants for idle and run. It takes blend length and start offset from the
 * previous action's transitions and snapshots the current pose as the blend source. LateUpdate
 * advances time, calls Sample to rebuild and blend the pose, then toggles renderers by frenzy
 * state. GetMotion and SourceMotionDeltaToWorld expose humanoid root motion to skill states.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaRig : MonoBehaviour
    {
        /// <summary>
        /// Index-aligned with document.nodes, and Initialise throws on a length mismatch; nodes[0]
        /// is treated as the root.
        /// </summary>
        [SerializeField] Transform[] nodes;
        [SerializeField] Renderer[] sourceRenderers;
        /// <summary>
        /// Clips keyed by exact name; a later clip with the same name replaces an earlier one.
        /// </summary>
        readonly Dictionary<string, DeltaAnimationData> clips = new Dictionary<string, DeltaAnimationData>(StringComparer.Ordinal);
        DeltaModelDocument document;
        DeltaAnimationAliases aliases;
        DeltaController controller;
        DeltaHumanoid humanoid;
        /// <summary>
        /// The rest arrays hold document poses that every Sample starts from; the from arrays hold
        /// the pose captured when Play was last called.
        /// </summary>
        Vector3[] restPositions;
        Vector3[] restScales;
        Vector3[] fromPositions;
        Vector3[] fromScales;
        Quaternion[] restRotations;
        Quaternion[] fromRotations;
        DeltaAnimationData current;
        string currentKey;
        float clipTime;
        /// <summary>
        /// The clip time Play started at, set from a transition's offset.
        /// </summary>
        float startClipOffset;
        float playRate = 1f;
        /// <summary>
        /// Seconds since Play. The blend weight is blendTime / blendDuration, clamped to 0..1.
        /// </summary>
        float blendTime = 1f;
        float blendDuration = 0.08f;
        bool looping;
        bool initialised;
        /// <summary>
        /// Frenzy state when the current clip started; a change makes LateUpdate restart a looping
        /// clip so idle and run switch variants.
        /// </summary>
        bool lastFrenzy;

        public float CurrentClipTime { get { return clipTime; } }
        public string CurrentMotionKey { get { return currentKey; } }
        public float CurrentPlayRate { get { return playRate; } }
        public float StartClipOffset { get { return startClipOffset; } }

        /// <summary>
        /// Returns null until initialised. A null, empty or "RootNode" key gives the first node;
        /// "WeaponRightHand" searches by node and parent name; any other key or no match gives
        /// null.
        /// </summary>
        public Transform GetSourceAttachment(string key)
        {
            Initialise();
            if (!initialised) return null;
            if (string.IsNullOrEmpty(key) || key == "RootNode") return nodes[0];
            if (key == "WeaponRightHand")
            {
                foreach (Transform node in nodes)
                    if (node.name == "Claymore" && node.parent && node.parent.name == "Bip001 Prop1") return node;
            }
            return null;
        }

        /// <summary>
        /// Initialise only completes once, so components created without serialized nodes start
        /// animating after this call.
        /// </summary>
        internal void Configure(Transform[] transforms, Renderer[] renderers)
        {
            nodes = transforms;
            sourceRenderers = renderers;
            Initialise();
        }

        void Awake()
        {
            Initialise();
        }

        /// <summary>
        /// Applies the same alias and frenzy resolution as Play, but uses the frenzy state at call
        /// time. The humanoid does the sampling. The outputs stay zero and identity when this
        /// returns false.
        /// </summary>
        public bool GetMotion(string key, float time, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!initialised || humanoid == null) return false;
            string clipName = aliases.Get(key);
            bool frenzy = controller && controller.IsFrenzy;
            if (frenzy && key == "idle" && !string.IsNullOrEmpty(aliases.frenzyIdle)) clipName = aliases.frenzyIdle;
            if (frenzy && key == "run" && !string.IsNullOrEmpty(aliases.frenzyRun)) clipName = aliases.frenzyRun;
            return !string.IsNullOrEmpty(clipName) && humanoid.GetEffectiveSourceMotion(clipName, time, out position, out rotation);
        }

        public Vector3 SourceMotionDeltaToWorld(Vector3 normalizedDelta)
        {
            return humanoid == null ? Vector3.zero : humanoid.SourceMotionDeltaToWorld(normalizedDelta);
        }

        /// <summary>
        /// Starts idle at rate 1 if nothing is playing; Play throws if idle resolves to no clip.
        /// </summary>
        void OnEnable()
        {
            Initialise();
            if (current == null) Play("idle", 1f, 0f);
        }

        /// <summary>
        /// Returns without setting initialised while nodes are missing, so every public entry
        /// re-checks initialised. Missing positions fall back to zero and missing scales to one.
        /// </summary>
        void Initialise()
        {
            if (initialised || nodes == null || nodes.Length == 0) return;
            document = DeltaAssets.Document;
            aliases = DeltaAssets.Aliases;
            if (nodes.Length != document.nodes.Length) throw new InvalidOperationException("Delta source skeleton node count changed.");
            restPositions = new Vector3[nodes.Length];
            restScales = new Vector3[nodes.Length];
            restRotations = new Quaternion[nodes.Length];
            fromPositions = new Vector3[nodes.Length];
            fromScales = new Vector3[nodes.Length];
            fromRotations = new Quaternion[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                DeltaNodeData node = document.nodes[i];
                restPositions[i] = DeltaAssets.V3(node.position, Vector3.zero);
                restScales[i] = DeltaAssets.V3(node.scale, Vector3.one);
                restRotations[i] = DeltaAssets.Q4(node.rotation);
            }
            foreach (DeltaAnimationData clip in document.animations) clips[clip.name] = clip;
            humanoid = new DeltaHumanoid();
            humanoid.Configure(nodes, document);
            controller = GetComponentInParent<DeltaController>();
            initialised = true;
        }

        /// <summary>
        /// Throws when the key resolves to no clip. The blend length defaults to 0.08 s unless a
        /// matching transition overrides it.
        /// </summary>
        internal void Play(string key, float speed, float desiredDuration)
        {
            Initialise();
            if (!initialised) return;
            bool frenzy = controller && controller.IsFrenzy;
            string clipName = aliases.Get(key);
            if (frenzy && key == "idle" && !string.IsNullOrEmpty(aliases.frenzyIdle)) clipName = aliases.frenzyIdle;
            if (frenzy && key == "run" && !string.IsNullOrEmpty(aliases.frenzyRun)) clipName = aliases.frenzyRun;
            DeltaAnimationData next;
            if (string.IsNullOrEmpty(clipName) || !clips.TryGetValue(clipName, out next)) throw new InvalidOperationException("No original Delta animation for " + key);
            float startOffset = 0f;
            blendDuration = 0.08f;
            // Transitions are only consulted when leaving a non-looping action. Action
            // destinations match on sourceState; idle and run match the transition's user label,
            // and the first match wins. A non-fixed duration is a fraction of the old clip, scaled
            // by the old playRate (playRate is only updated further down). For example, 0.25 × 1.2
            // s / 1.5 = 0.2 s. The offset 0.1 on a 2 s clip starts it at 0.2 s.
            if (current != null && currentKey != "idle" && currentKey != "run")
            {
                DeltaActionData sourceAction = DeltaAssets.Action(currentKey);
                string destination = key == "idle" || key == "run" ? null : DeltaAssets.Action(key).sourceState;
                foreach (DeltaTransitionData transition in sourceAction.transitions ?? new DeltaTransitionData[0])
                {
                    if (destination != null && transition.destination != destination) continue;
                    if (destination == null && transition.user != (key == "run" ? "To-Run" : "To-StandBy")) continue;
                    blendDuration = transition.hasFixedDuration ? transition.duration : transition.duration * current.duration / playRate;
                    startOffset = transition.offset * next.duration;
                    break;
                }
            }
            // Snapshots the pose before switching clips so Sample can blend from it.
            for (int i = 0; i < nodes.Length; i++)
            {
                fromPositions[i] = nodes[i].localPosition;
                fromRotations[i] = nodes[i].localRotation;
                fromScales[i] = nodes[i].localScale;
            }
            current = next;
            currentKey = key;
            lastFrenzy = frenzy;
            clipTime = startOffset;
            startClipOffset = startOffset;
            blendTime = 0f;
            looping = key == "idle" || key == "run";
            playRate = Mathf.Max(.05f, speed);
            // Samples immediately so the pose is valid this frame. Weight 0 shows the snapshot
            // unchanged while blending; a zero-length blend jumps straight to the clip.
            Sample(clipTime, blendDuration > 0f ? 0f : 1f);
        }

        void LateUpdate()
        {
            if (!initialised || current == null) return;
            bool frenzy = controller && controller.IsFrenzy;
            // Play resets clipTime to 0 here, because looping keys skip the transition lookup, and
            // blends over 0.08 s.
            if (looping && frenzy != lastFrenzy) Play(currentKey, playRate, 0f);
            clipTime += Time.deltaTime * playRate;
            blendTime += Time.deltaTime;
            // Looping clips wrap, with a 0.01 s floor to avoid a zero period: 2.3 s on a 1.0 s
            // clip samples 0.3 s. One-shot clips hold their last frame.
            float sampleTime = looping ? Mathf.Repeat(clipTime, Mathf.Max(.01f, current.duration)) : Mathf.Min(clipTime, current.duration);
            Sample(sampleTime, blendDuration > 0f ? Mathf.Clamp01(blendTime / blendDuration) : 1f);
            SetWeaponVisibility();
        }

        /// <summary>
        /// Resetting to rest first means channels a clip lacks never keep previous values. The
        /// humanoid writes first, then the tracks overwrite it. Throws if the humanoid has no
        /// motion for the clip.
        /// </summary>
        void Sample(float time, float blend)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].localPosition = restPositions[i];
                nodes[i].localRotation = restRotations[i];
                nodes[i].localScale = restScales[i];
            }
            if (!humanoid.Sample(current.name, time)) throw new InvalidOperationException("Original humanoid motion is missing: " + current.name);
            foreach (DeltaAnimationTrack track in current.tracks)
            {
                int node = track.node;
                if (node < 0 || node >= nodes.Length) continue;
                if (HasCurve(track.position, 3))
                {
                    Vector3 value = SampleVector(track.position, time, restPositions[node]);
                    // The root's position stays at rest. For Bip001 only the curve's vertical
                    // component is kept; x and z stay at rest.
                    if (document.nodes[node].parent < 0) value = restPositions[node];
                    else if (nodes[node].name == "Bip001")
                    {
                        value.x = restPositions[node].x;
                        value.z = restPositions[node].z;
                    }
                    nodes[node].localPosition = value;
                }
                // Root rotation is never animated by tracks; a quaternion curve takes precedence
                // over an Euler one.
                if (document.nodes[node].parent >= 0)
                {
                    if (HasCurve(track.rotation, 4)) nodes[node].localRotation = SampleQuaternion(track.rotation, time, restRotations[node]);
                    else if (HasCurve(track.euler, 3)) nodes[node].localRotation = Quaternion.Euler(SampleEuler(track.euler, time));
                }
                if (HasCurve(track.scale, 3)) nodes[node].localScale = SampleVector(track.scale, time, restScales[node]);
            }
            // The unclamped lerps are fed a weight the callers already keep within 0..1.
            if (blend < 1f)
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    nodes[i].localPosition = Vector3.LerpUnclamped(fromPositions[i], nodes[i].localPosition, blend);
                    nodes[i].localRotation = Quaternion.SlerpUnclamped(fromRotations[i], nodes[i].localRotation, blend);
                    nodes[i].localScale = Vector3.LerpUnclamped(fromScales[i], nodes[i].localScale, blend);
                }
            }
        }

        void OnDestroy()
        {
            if (humanoid != null) humanoid.Dispose();
        }

        /// <summary>
        /// Matching is by case-insensitive substring on the renderer name. The normal-only list is
        /// checked last, so a name matching both lists follows it. Unmatched renderers are left
        /// alone, and SetActive is only called on a change.
        /// </summary>
        void SetWeaponVisibility()
        {
            if (sourceRenderers == null) return;
            bool frenzy = controller && controller.IsFrenzy;
            foreach (Renderer renderer in sourceRenderers)
            {
                if (!renderer) continue;
                bool visible = true;
                bool classified = false;
                foreach (string token in aliases.frenzyOnlyMeshes ?? new string[0])
                {
                    if (renderer.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) { visible = frenzy; classified = true; }
                }
                foreach (string token in aliases.normalOnlyMeshes ?? new string[0])
                {
                    if (renderer.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) { visible = !frenzy; classified = true; }
                }
                if (classified && renderer.gameObject.activeSelf != visible) renderer.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// The value count must equal keys × width; 4 rotation keys need exactly 16 floats.
        /// </summary>
        static bool HasCurve(DeltaCurve curve, int width)
        {
            return curve != null && curve.times != null && curve.times.Length > 0 && curve.values != null && curve.values.Length == curve.times.Length * width;
        }

        /// <summary>
        /// Binary search for the bracketing keys, clamping outside the key range with alpha 0. For
        /// times [0, 0.5, 1.0] and time 0.75, middle 1 moves low to 1, giving keys 1 and 2 with
        /// alpha 0.5. Equal key times give alpha 0.
        /// </summary>
        static void Segment(DeltaCurve curve, float time, out int first, out int second, out float alpha)
        {
            int last = curve.times.Length - 1;
            if (time <= curve.times[0]) { first = second = 0; alpha = 0f; return; }
            if (time >= curve.times[last]) { first = second = last; alpha = 0f; return; }
            int low = 0, high = last;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (curve.times[middle] > time) high = middle; else low = middle;
            }
            first = low; second = high;
            float span = curve.times[high] - curve.times[low];
            alpha = span > 0f ? (time - curve.times[low]) / span : 0f;
        }

        static Vector3 SampleVector(DeltaCurve curve, float time, Vector3 fallback)
        {
            if (!HasCurve(curve, 3)) return fallback;
            int first, second; float alpha;
            Segment(curve, time, out first, out second, out alpha);
            Vector3 a = new Vector3(curve.values[first * 3], curve.values[first * 3 + 1], curve.values[first * 3 + 2]);
            Vector3 b = new Vector3(curve.values[second * 3], curve.values[second * 3 + 1], curve.values[second * 3 + 2]);
            return Vector3.LerpUnclamped(a, b, alpha);
        }

        static Quaternion SampleQuaternion(DeltaCurve curve, float time, Quaternion fallback)
        {
            if (!HasCurve(curve, 4)) return fallback;
            int first, second; float alpha;
            Segment(curve, time, out first, out second, out alpha);
            Quaternion a = new Quaternion(curve.values[first * 4], curve.values[first * 4 + 1], curve.values[first * 4 + 2], curve.values[first * 4 + 3]);
            Quaternion b = new Quaternion(curve.values[second * 4], curve.values[second * 4 + 1], curve.values[second * 4 + 2], curve.values[second * 4 + 3]);
            return Quaternion.SlerpUnclamped(Normalise(a), Normalise(b), alpha);
        }

        /// <summary>
        /// A near-zero length returns identity instead of dividing by almost nothing.
        /// </summary>
        static Quaternion Normalise(Quaternion value)
        {
            float length = Mathf.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            return length > .0001f ? new Quaternion(value.x / length, value.y / length, value.z / length, value.w / length) : Quaternion.identity;
        }

        /// <summary>
        /// Does no HasCurve check, so callers must. LerpAngle takes the short way round: 350 to 10
        /// at alpha 0.5 moves 20 degrees and yields 360.
        /// </summary>
        static Vector3 SampleEuler(DeltaCurve curve, float time)
        {
            int first, second; float alpha;
            Segment(curve, time, out first, out second, out alpha);
            return new Vector3(
                Mathf.LerpAngle(curve.values[first * 3], curve.values[second * 3], alpha),
                Mathf.LerpAngle(curve.values[first * 3 + 1], curve.values[second * 3 + 1], alpha),
                Mathf.LerpAngle(curve.values[first * 3 + 2], curve.values[second * 3 + 2], alpha));
        }
    }
}
