/*
 * Plays the character's clips on a fixed skeleton each frame. Every bone is reset to its rest
 * pose, the humanoid sampler and the current clip's per-node tracks are applied, and the result is
 * blended from the pose captured when the clip started. Play resolves a motion key through the
 * DeltaAssets aliases and swaps in the frenzy idle or run clip when the parent DeltaController
 * reports frenzy. It takes the blend length and start offset from the previous action's
 * transitions. LateUpdate advances time, loops only idle and run, restarts a looping clip when
 * frenzy changes, and shows or hides weapon renderers by name tokens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaRig : MonoBehaviour
    {
        /// <summary>
        /// Clips are keyed by exact, case-sensitive name; a later document clip with the same name
        /// replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, DeltaAnimationData> clips = new Dictionary<string, DeltaAnimationData>(StringComparer.Ordinal);
        /// <summary>
        /// Nodes are in document order: index i matches document.nodes[i], and nodes[0] is returned
        /// as the root attachment.
        /// </summary>
        [SerializeField] private Transform[] nodes;
        [SerializeField] private Renderer[] sourceRenderers;
        private DeltaModelDocument document;
        private DeltaAnimationAliases aliases;
        private DeltaController controller;
        /// <summary>
        /// Rest values come from the document; the from values hold the live pose at the moment
        /// Play ran and are where each blend starts.
        /// </summary>
        private Vector3[] restPositions, restScales, fromPositions, fromScales;
        private Quaternion[] restRotations, fromRotations;
        private DeltaAnimationData current;
        private string currentKey;
        /// <summary>
        /// clipTime advances by playRate per second, while blendTime advances by real frame time;
        /// startClipOffset is the transition offset the current clip began at.
        /// </summary>
        private float clipTime, playRate = 1f, blendTime = 1f, blendDuration = .08f, startClipOffset;
        private bool looping, initialised, lastFrenzy;
        /// <summary>
        /// Awake returns early while nodes is unset, so Configure initialises itself after
        /// assigning the arrays.
        /// </summary>
        internal void Configure(Transform[] transforms, Renderer[] renderers) { nodes = transforms; sourceRenderers = renderers; Initialise(); }
        private void Awake() { Initialise(); }
        public float CurrentClipTime { get { return clipTime; } }
        public string CurrentMotionKey { get { return currentKey; } }
        public float CurrentPlayRate { get { return playRate; } }
        public float StartClipOffset { get { return startClipOffset; } }
        public Transform GetSourceAttachment(string key)
        {
            Initialise(); if (!initialised) return null;
            if (string.IsNullOrEmpty(key) || key == "RootNode") return nodes[0];
            // The right-hand weapon is found by node names, a Claymore node whose parent is Bip001
            // Prop1; any other key returns null.
            if (key == "WeaponRightHand") foreach (var item in nodes) if (item.name == "Claymore" && item.parent && item.parent.name == "Bip001 Prop1") return item;
            return null;
        }

        /// <summary>
        /// The first enable starts idle at normal speed; later enables keep the current clip.
        /// </summary>
        void OnEnable() { Initialise(); if (current == null) Play("idle", 1f, 0f); }
        void Initialise()
        {
            // Returns without setting initialised when no nodes are set, so every caller checks
            // initialised and initialisation can be retried later.
            if (initialised || nodes == null || nodes.Length == 0) return;
            document = DeltaAssets.Document; aliases = DeltaAssets.Aliases;
            // Throws rather than mismatching indices, because tracks and rest values address nodes
            // by document index.
            if (nodes.Length != document.nodes.Length) throw new InvalidOperationException("Delta source skeleton node count changed.");
            restPositions = new Vector3[nodes.Length]; restScales = new Vector3[nodes.Length]; restRotations = new Quaternion[nodes.Length];
            fromPositions = new Vector3[nodes.Length]; fromScales = new Vector3[nodes.Length]; fromRotations = new Quaternion[nodes.Length];
            for (int i = 0; i < nodes.Length; i++) { var d = document.nodes[i]; restPositions[i] = DeltaAssets.V3(d.position, Vector3.zero); restScales[i] = DeltaAssets.V3(d.scale, Vector3.one); restRotations[i] = DeltaAssets.Q4(d.rotation); }
            foreach (var c in document.animations) clips[c.name] = c;
            // controller is looked up on this object or a parent and may be absent; in that case
            // frenzy is always false.
            humanoid = new DeltaHumanoid(); humanoid.Configure(nodes, document); controller = GetComponentInParent<DeltaController>(); initialised = true;
        }

        internal void Play(string key, float speed, float desiredDuration)
        {
            Initialise(); if (!initialised) return;
            bool frenzy = controller && controller.IsFrenzy;
            string clip = aliases.Get(key);
            // Frenzy replaces only the idle and run clips, and only when the aliases define a
            // replacement.
            if (frenzy && key == "idle" && !string.IsNullOrEmpty(aliases.frenzyIdle)) clip = aliases.frenzyIdle;
            if (frenzy && key == "run" && !string.IsNullOrEmpty(aliases.frenzyRun)) clip = aliases.frenzyRun;
            DeltaAnimationData next;
            // An unknown key or clip throws, instead of leaving the previous clip playing.
            if (string.IsNullOrEmpty(clip) || !clips.TryGetValue(clip, out next)) throw new InvalidOperationException("No original Delta animation for " + key);
            float offset = 0f; blendDuration = .08f;
            // Transition data is read only when the clip being left is an action other than idle
            // or run.
            if (current != null && currentKey != "idle" && currentKey != "run")
            {
                var action = DeltaAssets.Action(currentKey);
                string destination = key == "idle" || key == "run" ? null : DeltaAssets.Action(key).sourceState;
                // Going to another action, the first transition whose destination equals that
                // action's source state wins; going to idle or run, the first transition whose
                // user is To-StandBy or To-Run wins.
                foreach (var transition in action.transitions ?? new DeltaTransitionData[0]) if (destination == null || transition.destination == destination)
                {
                    if (destination == null && transition.user != (key == "run" ? "To-Run" : "To-StandBy")) continue;
                    // A fixed duration is in seconds; otherwise it is a fraction of the old clip
                    // at the old rate, for example 0.25 of a 1.2 s clip at rate 2 gives 0.15 s.
                    // The offset is a fraction of the next clip's length.
                    blendDuration = transition.hasFixedDuration ? transition.duration : transition.duration * current.duration / playRate; offset = transition.offset * next.duration; break;
                }
            }
            // Captures the live pose, which may itself be mid-blend, as the start of the new
            // blend.
            for (int i = 0; i < nodes.Length; i++) { fromPositions[i] = nodes[i].localPosition; fromRotations[i] = nodes[i].localRotation; fromScales[i] = nodes[i].localScale; }
            // The play rate is kept at 0.05 or more, and only idle and run loop.
            current = next; currentKey = key; lastFrenzy = frenzy; clipTime = offset; startClipOffset = offset; blendTime = 0f; looping = key == "idle" || key == "run"; playRate = Mathf.Max(.05f, speed);
            // A zero blend duration shows the target pose at once; otherwise this first sample
            // still shows the captured pose, at blend 0.
            Sample(clipTime, blendDuration > 0f ? 0f : 1f);
        }

        void LateUpdate()
        {
            if (!initialised || current == null) return;
            bool frenzy = controller && controller.IsFrenzy;
            // A frenzy change during idle or run restarts the same key so the matching variant is
            // picked; clipTime resets and the new clip blends from the current pose.
            if (looping && frenzy != lastFrenzy) Play(currentKey, playRate, 0f);
            clipTime += Time.deltaTime * playRate; blendTime += Time.deltaTime;
            // Looping clips wrap by their duration (at least 0.01 s), while others hold their last
            // frame; for example, clipTime 1.3 on a 1.0 s clip samples 0.3 when looping and 1.0
            // otherwise.
            float sample = looping ? Mathf.Repeat(clipTime, Mathf.Max(.01f, current.duration)) : Mathf.Min(clipTime, current.duration);
            // The blend fraction is blendTime over blendDuration, for example 0.04 over 0.08 gives
            // 0.5, and it stays at 1 once the blend is done.
            Sample(sample, blendDuration > 0f ? Mathf.Clamp01(blendTime / blendDuration) : 1f);
            SetWeaponVisibility();
        }

        private void Sample(float time, float blend)
        {
            // Every node restarts from rest each frame, so nodes without tracks do not keep the
            // previous frame's values.
            for (int i = 0; i < nodes.Length; i++) { nodes[i].localPosition = restPositions[i]; nodes[i].localRotation = restRotations[i]; nodes[i].localScale = restScales[i]; }
            // Any node the humanoid sampler sets is overwritten below when the clip also has a
            // track for that node.
            if (!humanoid.Sample(current.name, time)) throw new InvalidOperationException("Original humanoid motion is missing: " + current.name);
            foreach (var track in current.tracks)
            {
                int n = track.node;
                if (n < 0 || n >= nodes.Length) continue;
                // Root nodes (parent below 0) keep their rest position, and Bip001 keeps its rest
                // x and z, so only the y of its position is animated.
                if (HasCurve(track.position, 3)) { Vector3 position = SampleVector(track.position, time, restPositions[n]); if (document.nodes[n].parent < 0) position = restPositions[n]; else if (nodes[n].name == "Bip001") { position.x = restPositions[n].x; position.z = restPositions[n].z; } nodes[n].localPosition = position; }
                // Rotation tracks are ignored on root nodes; a quaternion curve is used when
                // valid, and an Euler curve only when it is not.
                if (document.nodes[n].parent >= 0 && HasCurve(track.rotation, 4)) nodes[n].localRotation = SampleQuaternion(track.rotation, time, restRotations[n]);
                else if (document.nodes[n].parent >= 0 && HasCurve(track.euler, 3)) nodes[n].localRotation = Quaternion.Euler(SampleEuler(track.euler, time));
                if (HasCurve(track.scale, 3)) nodes[n].localScale = SampleVector(track.scale, time, restScales[n]);
            }
            // At blend 1 this step is skipped; below 1, each node moves from the captured pose
            // toward the sampled one.
            if (blend < 1f) for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].localPosition = Vector3.LerpUnclamped(fromPositions[i], nodes[i].localPosition, blend);
                nodes[i].localRotation = Quaternion.SlerpUnclamped(fromRotations[i], nodes[i].localRotation, blend);
                nodes[i].localScale = Vector3.LerpUnclamped(fromScales[i], nodes[i].localScale, blend);
            }
        }

        void OnDestroy() { if (humanoid != null) humanoid.Dispose(); }

        void SetWeaponVisibility()
        {
            if (sourceRenderers == null) return;
            bool frenzy = controller && controller.IsFrenzy;
            foreach (var renderer in sourceRenderers)
            {
                if (!renderer) continue;
                bool visible = true, matched = false;
                // Token matching ignores case; a frenzy-only token shows the renderer only in
                // frenzy, and a normal-only token only outside it. If both match, normal-only wins
                // because it is checked last.
                foreach (string token in aliases.frenzyOnlyMeshes ?? new string[0]) if (renderer.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) { visible = frenzy; matched = true; }
                foreach (string token in aliases.normalOnlyMeshes ?? new string[0]) if (renderer.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) { visible = !frenzy; matched = true; }
                // Renderers that match no token are never touched, and SetActive is called only
                // when visibility actually changes.
                if (matched && renderer.gameObject.activeSelf != visible) renderer.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// A curve is usable only when it holds exactly width floats per key; for example, 10
        /// rotation keys need 40 values.
        /// </summary>
        private static bool HasCurve(DeltaCurve curve, int width) { return curve != null && curve.times != null && curve.times.Length > 0 && curve.values != null && curve.values.Length == curve.times.Length * width; }

        /// <summary>
        /// Times must ascend, and times outside the key range clamp to the first or last key with
        /// alpha 0.
        /// </summary>
        private static void Segment(DeltaCurve curve, float time, out int first, out int second, out float alpha)
        {
            int last = curve.times.Length - 1;
            if (time <= curve.times[0]) { first = second = 0; alpha = 0f; return; }
            if (time >= curve.times[last]) { first = second = last; alpha = 0f; return; }
            int low = 0, high = last;
            // The binary search keeps times[low] at or below time and times[high] above it; for
            // example, times {0, .5, 1} at .75 give keys 1 and 2 with alpha .5.
            while (high - low > 1) { int middle = (low + high) / 2; if (curve.times[middle] > time) high = middle; else low = middle; }
            first = low; second = high; float span = curve.times[high] - curve.times[low]; alpha = span > 0f ? (time - curve.times[low]) / span : 0f;
        }

        private static Vector3 SampleVector(DeltaCurve curve, float time, Vector3 fallback)
        {
            if (!HasCurve(curve, 3)) return fallback;
            int a, b; float alpha; Segment(curve, time, out a, out b, out alpha);
            var first = new Vector3(curve.values[a * 3], curve.values[a * 3 + 1], curve.values[a * 3 + 2]);
            var second = new Vector3(curve.values[b * 3], curve.values[b * 3 + 1], curve.values[b * 3 + 2]);
            return Vector3.LerpUnclamped(first, second, alpha);
        }

        private static Quaternion SampleQuaternion(DeltaCurve curve, float time, Quaternion fallback)
        {
            if (!HasCurve(curve, 4)) return fallback;
            int a, b; float alpha; Segment(curve, time, out a, out b, out alpha);
            var first = new Quaternion(curve.values[a * 4], curve.values[a * 4 + 1], curve.values[a * 4 + 2], curve.values[a * 4 + 3]);
            var second = new Quaternion(curve.values[b * 4], curve.values[b * 4 + 1], curve.values[b * 4 + 2], curve.values[b * 4 + 3]);
            // Both keys are normalised before the slerp, and the alpha from Segment always lies
            // within 0 to 1.
            return Quaternion.SlerpUnclamped(Normalise(first), Normalise(second), alpha);
        }

        private static Quaternion Normalise(Quaternion value)
        {
            float length = Mathf.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            // A near-zero quaternion becomes identity instead of being divided by its tiny length.
            return length > .0001f ? new Quaternion(value.x / length, value.y / length, value.z / length, value.w / length) : Quaternion.identity;
        }

        /// <summary>
        /// There is no fallback here, so callers check HasCurve first.
        /// </summary>
        private static Vector3 SampleEuler(DeltaCurve curve, float time)
        {
            int a, b; float alpha; Segment(curve, time, out a, out b, out alpha);
            // LerpAngle takes the shorter way round; for example, 350 and 10 degrees at alpha .5
            // give 360, the same angle as 0.
            return new Vector3(Mathf.LerpAngle(curve.values[a * 3], curve.values[b * 3], alpha), Mathf.LerpAngle(curve.values[a * 3 + 1], curve.values[b * 3 + 1], alpha), Mathf.LerpAngle(curve.values[a * 3 + 2], curve.values[b * 3 + 2], alpha));
        }

        public bool GetMotion(string key, float time, out Vector3 position, out Quaternion rotation)
        {
            // Picks the clip the same way Play does, alias first and then the frenzy replacement,
            // but only reads motion from the humanoid sampler and leaves the pose alone.
            position = Vector3.zero; rotation = Quaternion.identity; if (!initialised || humanoid == null) return false;
            string clip = aliases.Get(key); bool frenzy = controller && controller.IsFrenzy;
            if (frenzy && key == "idle" && !string.IsNullOrEmpty(aliases.frenzyIdle)) clip = aliases.frenzyIdle;
            if (frenzy && key == "run" && !string.IsNullOrEmpty(aliases.frenzyRun)) clip = aliases.frenzyRun;
            // Returns false when the key has no clip, or when the humanoid sampler reports no
            // motion.
            return !string.IsNullOrEmpty(clip) && humanoid.GetEffectiveSourceMotion(clip, time, out position, out rotation);
        }
        private DeltaHumanoid humanoid;
        /// <summary>
        /// Returns zero while the humanoid sampler has not been created by Initialise.
        /// </summary>
        public Vector3 SourceMotionDeltaToWorld(Vector3 normalizedDelta) { return humanoid == null ? Vector3.zero : humanoid.SourceMotionDeltaToWorld(normalizedDelta); }
    }
}
