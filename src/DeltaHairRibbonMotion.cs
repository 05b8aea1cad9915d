/*
 * Runs a per-frame Verlet simulation that swings a chain of hair bones while the owning body is
 * alive, visible and in frenzy. Configure checks the skinned mesh's bones against a JSON contract,
 * then builds per-bone coefficients and collision spheres from it. The contract is parsed once and
 * kept in a static field. LateUpdate then moves each bone's tail with inertia, stiffness and
 * force, keeps it at bone length, pushes it out of the spheres, and rotates the bone toward it.
 * Any failure resets the simulation and logs a single warning.
 */
using Newtonsoft.Json.Linq;
using RoR2;
using System;
using System.IO;
using UnityEngine;

namespace FendaVel
{
    /// <summary>
    /// The execution order makes this run after default-order scripts in each phase, so LateUpdate
    /// sees bone poses other scripts have already set.
    /// </summary>
    [DefaultExecutionOrder(3000)]
    public sealed class DeltaHairRibbonMotion : MonoBehaviour
    {
        /// <summary>
        /// Per-segment state: Tail and PreviousTail are the child's world positions on the last two
        /// substeps, and they form the Verlet velocity.
        /// </summary>
        private sealed class Bone
        {
            internal Transform Transform, Child;
            internal Vector3 Axis, Force, Tail, PreviousTail;
            internal Quaternion PoseRotation;
            internal float Stiffness, Drag, Radius, Threshold;
            internal int[] Colliders;
        }
        private sealed class Sphere { internal Transform Transform; internal float Radius; }
        /// <summary>
        /// The parsed tuning file, shared by every instance once Load has run.
        /// </summary>
        private static JObject contract;
        private CharacterBody body; private DeltaController delta; private CharacterModel model;
        private SkinnedMeshRenderer source; private Transform avatar;
        /// <summary>
        /// lastStep holds the length of the previous substep, so velocity can be rescaled when the
        /// step length changes.
        /// </summary>
        private Bone[] bones; private Sphere[] spheres; private float ratio, lastStep = 1f / 60f;
        private Vector3 previousRoot; private bool initialized, reportedFailure;

        internal void Configure(CharacterBody owner, SkinnedMeshRenderer hair)
        {
            // Calling again with the same owner and renderer after a full setup does nothing,
            // which keeps the simulated tails.
            if (body == owner && source == hair && bones != null) return;
            Suspend();
            // Eight source bones give seven parent/child segments, matching the seven-bone count
            // that Load requires.
            if (owner == null || hair == null || hair.bones.Length != 8) throw new InvalidDataException("Original flame hair requires its eight source bones.");
            Load(); body = owner; source = hair; delta = owner.GetComponent<DeltaController>(); model = GetComponent<CharacterModel>();
            avatar = Find((string)contract["avatarPath"]); ratio = Number(contract["dynamicRatio"]);
            var stiffness = Curve((JArray)contract["stiffnessCurve"]); var drag = Curve((JArray)contract["dragCurve"]);
            var nodes = (JArray)contract["bones"]; var colliders = (JArray)contract["colliders"];
            spheres = new Sphere[colliders.Count];
            for (int i = 0; i < spheres.Length; i++) {
                var item = (JObject)colliders[i]; spheres[i] = new Sphere { Transform = Find((string)item["path"]), Radius = Number(item["radius"]) };
            }
            bones = new Bone[nodes.Count];
            for (int i = 0; i < bones.Length; i++) {
                var item = (JObject)nodes[i]; Transform bone = Find((string)item["path"]), child = Find((string)item["childPath"]);
                // Contract bone i must be renderer bone i, its child must be bone i+1, and the
                // child must be parented directly under it.
                if (bone != hair.bones[i] || child != hair.bones[i + 1] || child.parent != bone) throw new InvalidDataException("Original flame hair Ribbon parent/child mapping changed.");
                // Spreads the segments from 0 at the root to 1 at the tip for the curve lookups:
                // with seven bones, i=3 gives 3/6=0.5.
                float proportion = (float)i / Mathf.Max(1, bones.Length - 1); bool own = (bool)item["useOwnCoefficients"];
                JArray colliderIndices = (JArray)item["colliders"]; int[] indices = new int[colliderIndices.Count];
                for (int j = 0; j < indices.Length; j++) { indices[j] = (int)colliderIndices[j]; if (indices[j] < 0 || indices[j] >= spheres.Length) throw new InvalidDataException("Invalid hair collider reference."); }
                // Unless a bone sets useOwnCoefficients, its stiffness and drag are the global
                // value scaled by the curve at its proportion.
                bones[i] = new Bone { Transform = bone, Child = child, Axis = Vector(item["axis"]), PoseRotation = Rotation(item["restRotation"]),
                    Force = Vector(item["force"]), Radius = Number(item["radius"]), Threshold = Number(item["threshold"]),
                    Stiffness = own ? Number(item["stiffness"]) : Number(contract["stiffness"]) * stiffness.Evaluate(proportion),
                    Drag = own ? Number(item["drag"]) : Number(contract["drag"]) * drag.Evaluate(proportion), Colliders = indices };
            }
            CorePlugin.LogInfo("Delta flame hair: seven source Ribbon segments, original coefficients and three original collision spheres; pose-local Verlet adapter.");
        }

        /// <summary>
        /// Clearing body makes LateUpdate's first check fail, so no simulation runs until Configure
        /// is called again.
        /// </summary>
        internal void Suspend() { initialized = false; body = null; source = null; delta = null; model = null; }

        private static void Load()
        {
            if (contract != null) return;
            string path = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "FrenzyPresentation", "hair-ribbon.json");
            // The file is accepted only with schema version 1, sourceAlgorithmRecovered false,
            // seven bones and three colliders, and it is cached only after these checks pass.
            var parsed = JObject.Parse(File.ReadAllText(path)); if ((int)parsed["schemaVersion"] != 1 || (bool)parsed["sourceAlgorithmRecovered"] || ((JArray)parsed["bones"]).Count != 7 || ((JArray)parsed["colliders"]).Count != 3) throw new InvalidDataException("Original seven-segment hair Ribbon contract is missing.");
            contract = parsed;
        }
        /// <summary>
        /// Lookups are limited to Avatar and its descendants under the SourceRig child.
        /// </summary>
        private Transform Find(string path) { if (string.IsNullOrEmpty(path) || (!path.StartsWith("Avatar/", StringComparison.Ordinal) && path != "Avatar")) throw new InvalidDataException("Invalid original hair transform path.");
            Transform result = transform.Find("SourceRig/" + path); if (result == null) throw new InvalidDataException("Original hair transform is unavailable: " + path); return result; }

        private void LateUpdate()
        {
            try {
                // Any failed condition clears initialized, so when motion resumes the tails are
                // re-seeded instead of jumping from stale positions.
                if (body == null || source == null || delta == null || body.healthComponent == null || !body.healthComponent.alive || !delta.IsFrenzy || !source.gameObject.activeInHierarchy || model != null && (model.invisibilityCount > 0 || model.visibility == VisibilityLevel.Invisible || model.visibility == VisibilityLevel.Cloaked)) { initialized = false; return; }
                Vector3 begin = bones[0].Transform.position; float elapsed = Time.deltaTime;
                // World length of the avatar's up vector, used to scale forces and radii to the
                // rig's size.
                float scale = avatar.TransformVector(Vector3.up).magnitude;
                // Re-seeds the tails after a pause, a frame longer than 0.12 s, or a root move
                // beyond six scaled units, which is a squared distance above 36·scale².
                if (!initialized || elapsed > .12f || (begin - previousRoot).sqrMagnitude > 36f * scale * scale) { foreach (var bone in bones) bone.Tail = bone.PreviousTail = bone.Child.position; initialized = true; lastStep = 1f / 60f; }
                // A zero-length frame only reapplies the stored tails and does not advance the
                // simulation.
                previousRoot = begin; if (elapsed <= 0f) { ApplyHeldPose(); return; }
                // The frame is split into 1/60 s substeps, with at most eight: elapsed 0.05 gives
                // ceil(3)=3 steps of about 0.0167 s each.
                int steps = Mathf.Clamp(Mathf.CeilToInt(elapsed * 60f), 1, 8); float step = Mathf.Min(.12f, elapsed) / steps;
                for (int substep = 0; substep < steps; substep++) {
                    // The substep length in 60 Hz frames, so coefficients tuned per frame scale
                    // with time.
                    float reference = step * 60f;
                    foreach (var bone in bones) {
                        // Each bone starts from its rest rotation, so anchor and child positions
                        // are measured without the previous aim. Bones run root to tip, so a child
                        // already moved with its aimed parent.
                        bone.Transform.localRotation = bone.PoseRotation;
                        // If the dynamic ratio is at or below the bone's threshold, the bone stays
                        // at rest and its tails follow the child.
                        if (ratio <= bone.Threshold) { bone.Tail = bone.PreviousTail = bone.Child.position; continue; }
                        Vector3 anchor = bone.Transform.position; float length = (bone.Child.position - anchor).magnitude;
                        Vector3 direction = bone.Transform.TransformVector(bone.Axis).normalized;
                        // The per-frame damping is raised to the power of the frame count: drag
                        // 0.1 gives 0.9 for a full frame and about 0.949 for half a frame.
                        float drag = Mathf.Pow(1f - Mathf.Clamp01(bone.Drag), reference);
                        // Verlet step: the last displacement is rescaled to the new step length
                        // and damped. A pull along the rest axis plus the constant force is added,
                        // scaled by rig size and squared frame time.
                        Vector3 point = bone.Tail + (bone.Tail - bone.PreviousTail) * (step / Mathf.Max(.0001f, lastStep)) * drag + (direction * bone.Stiffness + bone.Force) * (scale * reference * reference);
                        point = Constrain(point, anchor, direction, length);
                        foreach (int index in bone.Colliders) {
                            Sphere sphere = spheres[index]; Vector3 center = sphere.Transform.position;
                            float radius = (sphere.Radius + bone.Radius) * scale; Vector3 away = point - center;
                            // The point is pushed to the sphere surface, using the rest axis when
                            // it sits at the center. It is then constrained again so the segment
                            // length holds.
                            if (away.sqrMagnitude < radius * radius) { point = center + (away.sqrMagnitude > .00000001f ? away.normalized : direction) * radius; point = Constrain(point, anchor, direction, length); }
                        }
                        if (!Finite(point)) throw new InvalidDataException("Hair Ribbon solver produced a nonfinite point.");
                        // The tail is read back from the aimed child, so it matches the rotation
                        // actually applied after the ratio blend.
                        Vector3 old = bone.Tail; Aim(bone, point); bone.Tail = bone.Child.position; bone.PreviousTail = old;
                    }
                    // Recorded after all bones so the next substep rescales its velocity against
                    // this step.
                    lastStep = step;
                }
            } catch (Exception exception) { initialized = false; if (!reportedFailure) { reportedFailure = true; Debug.LogWarning("Delta flame hair Ribbon: " + exception); } }
        }

        /// <summary>
        /// Reapplies the stored tails for bones above their threshold.
        /// </summary>
        private void ApplyHeldPose() { foreach (var bone in bones) if (ratio > bone.Threshold) Aim(bone, bone.Tail); }
        /// <summary>
        /// Rotates the bone so its rest axis points at the tail, working in parent space so the
        /// rest rotation composes correctly.
        /// </summary>
        private void Aim(Bone bone, Vector3 tail)
        {
            // The bone's axis after its local scale and rest rotation, in parent space.
            Vector3 current = bone.PoseRotation * Vector3.Scale(bone.Transform.localScale, bone.Axis);
            Vector3 target = bone.Transform.parent.InverseTransformVector(tail - bone.Transform.position);
            if (target.sqrMagnitude < .000000001f) return;
            Quaternion full = Quaternion.FromToRotation(current, target) * bone.PoseRotation;
            // Blends from the rest pose by the clamped dynamic ratio, so a ratio of 0.5 turns each
            // bone halfway toward its target.
            bone.Transform.localRotation = Quaternion.Slerp(bone.PoseRotation, full, Mathf.Clamp01(ratio));
        }
        /// <summary>
        /// Moves the point onto the sphere of the given length around the anchor, using the
        /// fallback direction when the point sits on the anchor.
        /// </summary>
        private static Vector3 Constrain(Vector3 point, Vector3 anchor, Vector3 direction, float length)
        { Vector3 away = point - anchor; return anchor + (away.sqrMagnitude > .000000001f ? away.normalized : direction) * length; }
        private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z); }
        private static float Number(JToken value) { float result = (float)value; if (float.IsNaN(result) || float.IsInfinity(result)) throw new InvalidDataException("Nonfinite hair source parameter."); return result; }
        private static Vector3 Vector(JToken value) { JArray a = value as JArray; if (a == null || a.Count != 3) throw new InvalidDataException("Invalid hair source vector."); return new Vector3(Number(a[0]), Number(a[1]), Number(a[2])); }
        private static Quaternion Rotation(JToken value) { JArray a = value as JArray; if (a == null || a.Count != 4) throw new InvalidDataException("Invalid hair source rotation."); return new Quaternion(Number(a[0]), Number(a[1]), Number(a[2]), Number(a[3])); }
        /// <summary>
        /// Requires exactly three keys, and the curve holds its end values outside their time
        /// range.
        /// </summary>
        private static AnimationCurve Curve(JArray data)
        { if (data == null || data.Count != 3) throw new InvalidDataException("Original hair curve must have three source keys."); var keys = new Keyframe[data.Count]; for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(Number(data[i]["time"]), Number(data[i]["value"]), Number(data[i]["inTangent"]), Number(data[i]["outTangent"])); return new AnimationCurve(keys) { preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever }; }
        /// <summary>
        /// A re-enabled component re-seeds its tails on the next update.
        /// </summary>
        private void OnDisable() { initialized = false; }
    }
}
