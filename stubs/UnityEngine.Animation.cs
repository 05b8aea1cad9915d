// Stand-in for the host engine's animation side: animator, avatars built from a human description, the
// humanoid pose handler, the standard humanoid bone and muscle names, curves and gradients. Plain data holders
// that keep what the plug-in sets; curves evaluate as real Hermite splines.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Holds settings only: nothing here plays clips or moves bones over time, unlike Unity's
    /// Animator.
    /// </summary>
    public class Animator : Behaviour {
        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public float humanScale => isHuman ? avatar.humanScale : 1f;
    }

    public class Avatar : Object {
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        internal float humanScale = 1f;
        internal HumanDescription description;
        internal readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    }

    public struct HumanLimit {
        public Vector3 min, max, center;
        public float axisLength;
        public bool useDefaultValues;
    }

    public struct HumanBone {
        public string boneName, humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public struct HumanPose {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class AvatarBuilder {
        static readonly string[] required = {
            "Hips", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg", "LeftFoot", "RightFoot", "Spine",
            "Head", "LeftUpperArm", "RightUpperArm", "LeftLowerArm", "RightLowerArm", "LeftHand", "RightHand" };

        // Valid and human when every human bone names a known human bone once and a transform under the root,
        // and the required bones are all mapped. Human scale is the hips' height above the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription description) {
            // The skeleton rest poses, bone limits and twist, stretch and feet-spacing settings
            // are stored in the avatar but never read here, whereas Unity builds the avatar's rest
            // pose and muscle ranges from them.
            var avatar = new Avatar { name = go.name, description = description };
            var known = new HashSet<string>(HumanTrait.BoneName);
            string error = null;
            foreach (HumanBone bone in description.human ?? new HumanBone[0]) {
                Transform found = Find(go.transform, bone.boneName);
                if (!known.Contains(bone.humanName ?? "")) error = "unknown human bone " + bone.humanName;
                else if (!found) error = "transform '" + bone.boneName + "' not found under " + go.name;
                else if (avatar.bones.ContainsKey(bone.humanName)) error = "human bone " + bone.humanName + " mapped twice";
                else avatar.bones[bone.humanName] = found;
                if (error != null) break;
            }
            foreach (string name in required) if (error == null && !avatar.bones.ContainsKey(name)) error = "required human bone " + name + " not set";
            if (error != null) { Debug.LogError("AvatarBuilder 'BuildHumanAvatar': " + error); return avatar; }
            avatar.isValid = avatar.isHuman = true;
            float height = go.transform.InverseTransformPoint(avatar.bones["Hips"].position).y;
            avatar.humanScale = height > 0f ? height : 1f;
            return avatar;
        }

        static Transform Find(Transform t, string name) {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { Transform found = Find(t.GetChild(i), name); if (found) return found; }
            return null;
        }
    }

    // Keeps the last pose set; places the hips at the body position (scaled by human scale, in the root's
    // space) with the body rotation applied to the hips' bind orientation. Muscles are kept, not solved.
    public class HumanPoseHandler : IDisposable {
        readonly Avatar avatar;
        readonly Transform root, hips;
        readonly Quaternion hipsBind;
        public HumanPose pose;
        public HumanPoseHandler(Avatar avatar, Transform root) {
            if (!avatar || !avatar.isHuman) throw new ArgumentException("HumanPoseHandler needs a valid human avatar.");
            this.avatar = avatar; this.root = root;
            avatar.bones.TryGetValue("Hips", out hips);
            if (hips) hipsBind = Quaternion.Inverse(root.rotation) * hips.rotation;
        }
        public void SetHumanPose(ref HumanPose humanPose) {
            pose = new HumanPose { bodyPosition = humanPose.bodyPosition, bodyRotation = humanPose.bodyRotation, muscles = (float[])humanPose.muscles?.Clone() };
            if (!hips || !root) return;
            // Unity's body position is the body's center of mass rather than the hips, so a pose
            // taken from Unity lands offset from where Unity would put it.
            hips.position = root.TransformPoint(humanPose.bodyPosition * avatar.humanScale);
            hips.rotation = root.rotation * humanPose.bodyRotation.normalized * hipsBind;
        }
        /// <summary>
        /// Returns the last pose passed to SetHumanPose, not one read back from the current
        /// transforms as Unity does; before any set it gives a zero body rotation and null muscles.
        /// </summary>
        public void GetHumanPose(ref HumanPose humanPose) => humanPose = new HumanPose { bodyPosition = pose.bodyPosition, bodyRotation = pose.bodyRotation, muscles = (float[])pose.muscles?.Clone() };
        public void Dispose() { }
    }

    public static class HumanTrait {
        public const int BoneCount = 55;
        public static int MuscleCount => MuscleName.Length;
        public static string[] BoneName => (string[])bones.Clone();
        public static string[] MuscleName => (string[])muscles.Clone();

        static readonly string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
        static readonly string[] bones = Bones();
        static readonly string[] muscles = Muscles();

        static string[] Bones() {
            var names = new List<string> { "Hips", "LeftUpperLeg", "RightUpperLeg", "LeftLowerLeg", "RightLowerLeg", "LeftFoot", "RightFoot",
                "Spine", "Chest", "Neck", "Head", "LeftShoulder", "RightShoulder", "LeftUpperArm", "RightUpperArm", "LeftLowerArm",
                "RightLowerArm", "LeftHand", "RightHand", "LeftToes", "RightToes", "LeftEye", "RightEye", "Jaw" };
            foreach (string side in new[] { "Left", "Right" })
                foreach (string finger in fingers)
                    foreach (string part in new[] { "Proximal", "Intermediate", "Distal" }) names.Add(side + " " + finger + " " + part);
            names.Add("UpperChest");
            return names.ToArray();
        }

        static string[] Muscles() {
            var names = new List<string>();
            foreach (string part in new[] { "Spine", "Chest", "UpperChest" }) names.AddRange(new[] { part + " Front-Back", part + " Left-Right", part + " Twist Left-Right" });
            foreach (string part in new[] { "Neck", "Head" }) names.AddRange(new[] { part + " Nod Down-Up", part + " Tilt Left-Right", part + " Turn Left-Right" });
            foreach (string side in new[] { "Left", "Right" }) names.AddRange(new[] { side + " Eye Down-Up", side + " Eye In-Out" });
            names.AddRange(new[] { "Jaw Close", "Jaw Left-Right" });
            foreach (string side in new[] { "Left", "Right" })
                names.AddRange(new[] { side + " Upper Leg Front-Back", side + " Upper Leg In-Out", side + " Upper Leg Twist In-Out",
                    side + " Lower Leg Stretch", side + " Lower Leg Twist In-Out", side + " Foot Up-Down", side + " Foot Twist In-Out", side + " Toes Up-Down" });
            foreach (string side in new[] { "Left", "Right" })
                names.AddRange(new[] { side + " Shoulder Down-Up", side + " Shoulder Front-Back", side + " Arm Down-Up", side + " Arm Front-Back",
                    side + " Arm Twist In-Out", side + " Forearm Stretch", side + " Forearm Twist In-Out", side + " Hand Down-Up", side + " Hand In-Out" });
            foreach (string side in new[] { "Left", "Right" })
                foreach (string finger in fingers) {
                    string f = side + "Hand." + finger + ".";
                    names.AddRange(new[] { f + "1 Stretched", f + "Spread", f + "2 Stretched", f + "3 Stretched" });
                }
            return names.ToArray();
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve {
        Keyframe[] k;
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set { k = (Keyframe[])value.Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); } }
        public int length => k.Length;
        public Keyframe this[int index] => k[index];

        public float Evaluate(float time) {
            if (k.Length == 0) return 0f;
            if (k.Length == 1) return k[0].value;
            float start = k[0].time, end = k[k.Length - 1].time, span = end - start;
            WrapMode mode = time < start ? preWrapMode : time > end ? postWrapMode : WrapMode.Default;
            if (span > 0f && mode == WrapMode.Loop) time = start + Mathf.Repeat(time - start, span);
            else if (span > 0f && mode == WrapMode.PingPong) { float t = Mathf.Repeat(time - start, span * 2f); time = start + (t > span ? span * 2f - t : t); }
            if (time <= start) return k[0].value;
            if (time >= end) return k[k.Length - 1].value;
            int i = 1;
            while (k[i].time < time) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public struct GradientColorKey {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = (GradientColorKey[])colorKeys.Clone(); this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); }
    }
}
