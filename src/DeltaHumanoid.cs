/*
 * Turns humanoid animation data from humanoid.json beside the plugin into poses on a given rig,
 * using Unity's muscle space. The parsed document, and any native Avatar loaded from a bundle, sit
 * in static fields that every instance shares. Each instance owns its own pose handler, clip table
 * and muscle map. Configure must run first: it briefly forces the rig into the stored T-pose,
 * picks or builds an Avatar, measures its human scale and checks every enabled clip. Sample then
 * writes interpolated muscles into the rig, and the motion and limb-goal getters read the same
 * per-frame arrays through Segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

namespace FendaVel
{
	public sealed class DeltaHumanoid : IDisposable
	{
		/// <summary>
		/// Loaded once by LoadSource and never cleared, so a second instance or a reconfigure
		/// reuses the same parsed document.
		/// </summary>
		private static DeltaHumanoidDocument? source;
		/// <summary>
		/// Kept loaded after a valid Avatar is found in it, and unloaded only when the bundle holds
		/// no valid human Avatar.
		/// </summary>
		private static AssetBundle? sourceAvatarBundle;
		private static Avatar? sourceNativeAvatar;

		/// <summary>
		/// Holds only enabled, validated clips, keyed by exact clip name; a later clip with a
		/// duplicate name replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, DeltaHumanClip> clips = new Dictionary<string, DeltaHumanClip>(StringComparer.Ordinal);
		private HumanPoseHandler? handler;
		private Avatar? avatar;
		private Transform? root;
		private HumanPose pose;
		/// <summary>
		/// Entry i is the Unity muscle index for the source's i-th muscle name, so source muscle
		/// data can be stored in a different order from HumanTrait.MuscleName.
		/// </summary>
		private int[]? muscleMap;
		/// <summary>
		/// True only when the Avatar was built here with AvatarBuilder, so Dispose never destroys
		/// the cached native Avatar or one passed in by the caller.
		/// </summary>
		private bool ownsAvatar;
		private float measuredHumanScale;
		public bool IsConfigured => !(handler == null);
		public bool UsesOriginalNativeAvatar { get; private set; }
		public float HumanScale => measuredHumanScale;
		/// <summary>
		/// Reads 0 until the source document has been loaded.
		/// </summary>
		public float OriginalHumanScale => (source == null) ? 0f : source.sourceHumanScale;
		public Avatar? AvatarInstance => avatar;

		public void Configure(Transform[] nodes)
		{
			Configure(nodes, DeltaAssets.Document);
		}

		internal void Configure(Transform[] nodes, [CanBeNull] DeltaModelDocument document)
		{
			Configure(nodes, document, null);
		}

		internal void Configure(Transform[] nodes, [CanBeNull] DeltaModelDocument document, [CanBeNull] Avatar? originalAvatar)
		{
			// Dispose runs first, so a reconfigure releases the previous handler and any owned
			// Avatar before anything new is created.
			Dispose();
			LoadSource();
			if (nodes == null || nodes.Length == 0)
			{
				throw new InvalidDataException("Delta humanoid requires the actual extracted source rig.");
			}
			root = FindNode(nodes, source!.rootName);
			if (!root)
			{
				throw new InvalidDataException("Original avatar root missing: " + source.rootName);
			}
			// The rig's own local transforms are saved so that the T-pose written below stays
			// temporary; the finally block puts them back even when validation throws.
			Vector3[] originalPositions = new Vector3[nodes.Length];
			Vector3[] originalScales = new Vector3[nodes.Length];
			Quaternion[] originalRotations = new Quaternion[nodes.Length];
			for (int i = 0; i < nodes.Length; i++)
			{
				originalPositions[i] = nodes[i].localPosition;
				originalRotations[i] = nodes[i].localRotation;
				originalScales[i] = nodes[i].localScale;
			}
			try
			{
				// Every skeleton entry must exist among the nodes. While the Avatar is chosen or
				// built, measured and handed to the HumanPoseHandler, the rig stays in this
				// T-pose.
				foreach (DeltaHumanSkeleton skeletonNode in source.skeleton)
				{
					Transform node = FindNode(nodes, skeletonNode.name);
					if (!node)
					{
						throw new InvalidDataException("Original avatar T-pose node missing: " + skeletonNode.name);
					}
					node.localPosition = Vector(skeletonNode.position);
					node.localRotation = Rotation(skeletonNode.rotation);
					node.localScale = Vector(skeletonNode.scale);
				}
				// Order of preference: the Avatar passed in, then one from a native bundle, then
				// one rebuilt from the document. UsesOriginalNativeAvatar is true for either of
				// the first two.
				avatar = (originalAvatar ? originalAvatar : LoadNativeAvatar());
				UsesOriginalNativeAvatar = (bool)avatar;
				if (!avatar)
				{
					if (source.requireNativeAvatar)
					{
						throw new FileNotFoundException("The original Delta Avatar bundle is required; a reconstructed avatar cannot silently replace its original axes.");
					}
					avatar = AvatarBuilder.BuildHumanAvatar(root.gameObject, BuildDescription());
					ownsAvatar = true;
				}
				if (!avatar || !avatar!.isValid || !avatar!.isHuman)
				{
					throw new InvalidDataException("Original Delta human rig did not produce a valid humanoid Avatar.");
				}
				// A disabled Animator is added only to read humanScale for this Avatar. It is
				// destroyed immediately in the finally block, so no extra component stays on the
				// root.
				Animator measurement = root.gameObject.AddComponent<Animator>();
				measurement.enabled = false;
				try
				{
					measurement.avatar = avatar!;
					measuredHumanScale = measurement.humanScale;
				}
				finally
				{
					UnityEngine.Object.DestroyImmediate(measurement);
				}
				handler = new HumanPoseHandler(avatar!, root!);
				string[] names = HumanTrait.MuscleName;
				if (HumanTrait.MuscleCount != 95 || source.muscleCount != 95)
				{
					throw new InvalidDataException("This source character requires Unity's 95 human muscles.");
				}
				pose = new HumanPose
				{
					bodyPosition = Vector3.zero,
					bodyRotation = Quaternion.identity,
					muscles = new float[HumanTrait.MuscleCount]
				};
				// LoadSource has already required exactly 95 muscle names. FindName compares
				// normalized keys, so a name like "Left Arm Down-Up" matches "leftarmdownup".
				muscleMap = new int[source.muscleNames.Length];
				for (int i = 0; i < muscleMap.Length; i++)
				{
					muscleMap[i] = FindName(names, source.muscleNames[i]);
					if (muscleMap[i] < 0)
					{
						throw new InvalidDataException("Original human muscle not recognized by current Unity: " + source.muscleNames[i]);
					}
				}
				clips.Clear();
				foreach (DeltaHumanClip clip in source.clips)
				{
					if (clip.enabled)
					{
						// Arrays are frame-major: with 30 times there must be 2850 muscles, 90
						// body position floats and 120 body rotation floats.
						int length = clip.times?.Length ?? 0;
						if (length == 0 || clip.muscles.Length != length * 95 || clip.bodyPositions.Length != length * 3 || clip.bodyRotations.Length != length * 4)
						{
							throw new InvalidDataException("Incomplete original human clip: " + clip.name);
						}
						// Root motion arrays are optional, but they must come as a pair and have
						// the same frame count as times.
						if (clip.motionPositions != null || clip.motionRotations != null)
						{
							if (clip.motionPositions == null || clip.motionRotations == null || clip.motionPositions.Length != length * 3 || clip.motionRotations.Length != length * 4)
							{
								throw new InvalidDataException("Incomplete original root motion clip: " + clip.name);
							}
						}
						clips[clip.name] = clip;
					}
				}
				CorePlugin.LogInfo("Delta humanoid restored: " + clips.Count + " original clips; " + (UsesOriginalNativeAvatar ? "original native Avatar axes" : "Avatar rebuilt from original T-pose/limits (requires native pose comparison)") + "; humanScale=" + HumanScale + ", original=" + source.sourceHumanScale + "; " + source.human.Length + " mapped source human bones.");
			}
			finally
			{
				for (int i = 0; i < nodes.Length; i++)
				{
					nodes[i].localPosition = originalPositions[i];
					nodes[i].localRotation = originalRotations[i];
					nodes[i].localScale = originalScales[i];
				}
			}
		}

		/// <summary>
		/// Returns false before Configure or for an unknown clip. The time is clamped to the clip's
		/// duration, and Segment finds the two bracketing frames and the blend factor between them.
		/// </summary>
		public bool Sample(string originalClipName, float time)
		{
			if (handler == null || !clips.TryGetValue(originalClipName, out var clip))
			{
				return false;
			}
			Segment(clip.times, Mathf.Clamp(time, 0f, clip.duration), out var first, out var second, out var alpha);
			pose.bodyPosition = Vector3.LerpUnclamped(VectorAt(clip.bodyPositions, first), VectorAt(clip.bodyPositions, second), alpha);
			// For body-XZ clips the horizontal body position is pinned to frame 0, so travel is
			// left to GetEffectiveSourceMotion. Otherwise any stored root motion is subtracted,
			// keeping the body in place.
			if (clip.rootMotionFromBodyXZ)
			{
				Vector3 reference = VectorAt(clip.bodyPositions, 0);
				pose.bodyPosition.x = reference.x;
				pose.bodyPosition.z = reference.z;
			}
			else if (clip.motionPositions != null && clip.motionPositions.Length == clip.times.Length * 3)
			{
				pose.bodyPosition -= Vector3.LerpUnclamped(VectorAt(clip.motionPositions, first), VectorAt(clip.motionPositions, second), alpha);
			}
			pose.bodyRotation = Quaternion.SlerpUnclamped(RotationAt(clip.bodyRotations, first), RotationAt(clip.bodyRotations, second), alpha);
			// Muscle value i of frame f sits at f * 95 + i in source order and is written to the
			// Unity slot that muscleMap gives.
			for (int i = 0; i < muscleMap!.Length; i++)
			{
				pose.muscles[muscleMap[i]] = Mathf.LerpUnclamped(clip.muscles[first * 95 + i], clip.muscles[second * 95 + i], alpha);
			}
			handler!.SetHumanPose(ref pose);
			return true;
		}

		public bool GetSourceMotion(string originalClipName, float time, out Vector3 position, out Quaternion rotation)
		{
			position = Vector3.zero;
			rotation = Quaternion.identity;
			// Returns false when the clip has no complete pair of motion arrays, and also after
			// Dispose, because Dispose empties the clip table.
			if (!clips.TryGetValue(originalClipName, out var clip) || clip.motionPositions == null || clip.motionRotations == null || clip.motionPositions.Length != clip.times.Length * 3 || clip.motionRotations.Length != clip.times.Length * 4)
			{
				return false;
			}
			Segment(clip.times, Mathf.Clamp(time, 0f, clip.duration), out var first, out var second, out var alpha);
			position = Vector3.LerpUnclamped(VectorAt(clip.motionPositions, first), VectorAt(clip.motionPositions, second), alpha);
			rotation = Quaternion.SlerpUnclamped(RotationAt(clip.motionRotations, first), RotationAt(clip.motionRotations, second), alpha);
			return true;
		}

		public bool GetMotion(string key, float time, out Vector3 position, out Quaternion rotation)
		{
			// The key is resolved through the shared DeltaAssets.Aliases; a null or empty result
			// gives zero motion and false.
			string realClip = DeltaAssets.Aliases.Get(key);
			if (string.IsNullOrEmpty(realClip))
			{
				position = Vector3.zero;
				rotation = Quaternion.identity;
				return false;
			}
			return GetEffectiveSourceMotion(realClip, time, out position, out rotation);
		}

		public bool GetEffectiveSourceMotion(string originalClipName, float time, out Vector3 position, out Quaternion rotation)
		{
			position = Vector3.zero;
			rotation = Quaternion.identity;
			if (!clips.TryGetValue(originalClipName, out var clip))
			{
				return false;
			}
			// Clips with stored root motion use it directly. Body-XZ clips instead derive
			// horizontal travel from the body track relative to frame 0, with y set to 0 and
			// rotation left at identity.
			if (!clip.rootMotionFromBodyXZ)
			{
				return GetSourceMotion(originalClipName, time, out position, out rotation);
			}
			Segment(clip.times, Mathf.Clamp(time, 0f, clip.duration), out var first, out var second, out var alpha);
			Vector3 body = Vector3.LerpUnclamped(VectorAt(clip.bodyPositions, first), VectorAt(clip.bodyPositions, second), alpha);
			Vector3 reference = VectorAt(clip.bodyPositions, 0);
			// For example, a frame-0 body at (1, 0.9, 2) and an interpolated body at (1.5, 0.95,
			// 2.4) give (0.5, 0, 0.4).
			position = new Vector3(body.x - reference.x, 0f, body.z - reference.z);
			return true;
		}

		public Vector3 SourceMotionDeltaToWorld(Vector3 normalizedDelta)
		{
			if (!root || handler == null)
			{
				return Vector3.zero;
			}
			// The delta is scaled by the measured human scale and then taken through the root's
			// rotation and scale, but not its position. For example, (0, 0, 1) with humanScale 1.2
			// becomes (0, 0, 1.2) in root space before the root's transform is applied.
			return root.TransformVector(normalizedDelta * measuredHumanScale);
		}

		public bool GetSourceLimbGoal(string originalClipName, float time, int limb, out Vector3 position, out Quaternion rotation)
		{
			position = Vector3.zero;
			rotation = Quaternion.identity;
			// Each frame stores 28 floats: four limbs of seven values each, a position xyz and
			// then a quaternion xyzw. Limbs outside 0 to 3 are rejected.
			if (limb < 0 || limb > 3 || !clips.TryGetValue(originalClipName, out var clip) || clip.limbGoals == null || clip.limbGoals.Length != clip.times.Length * 28)
			{
				return false;
			}
			Segment(clip.times, Mathf.Clamp(time, 0f, clip.duration), out var first, out var second, out var alpha);
			// For example, frame 2 and limb 1 start at offset 2 * 28 + 1 * 7 = 63.
			int firstOffset = first * 28 + limb * 7;
			int secondOffset = second * 28 + limb * 7;
			position = Vector3.LerpUnclamped(new Vector3(clip.limbGoals[firstOffset], clip.limbGoals[firstOffset + 1], clip.limbGoals[firstOffset + 2]), new Vector3(clip.limbGoals[secondOffset], clip.limbGoals[secondOffset + 1], clip.limbGoals[secondOffset + 2]), alpha);
			rotation = Quaternion.SlerpUnclamped(Normalize(new Quaternion(clip.limbGoals[firstOffset + 3], clip.limbGoals[firstOffset + 4], clip.limbGoals[firstOffset + 5], clip.limbGoals[firstOffset + 6])), Normalize(new Quaternion(clip.limbGoals[secondOffset + 3], clip.limbGoals[secondOffset + 4], clip.limbGoals[secondOffset + 5], clip.limbGoals[secondOffset + 6])), alpha);
			return true;
		}

		private static void LoadSource()
		{
			if (source != null)
			{
				return;
			}
			// The data file is expected in an Assets folder next to this assembly's DLL.
			string path = Path.Combine(Path.GetDirectoryName(typeof(DeltaHumanoid).Assembly.Location)!, "Assets", "humanoid.json");
			if (!File.Exists(path))
			{
				throw new FileNotFoundException("The original Delta humanoid animation data is required.", path);
			}
			DeltaHumanoidDocument? parsed = JsonConvert.DeserializeObject<DeltaHumanoidDocument>(File.ReadAllText(path));
			// The document is stored only after all of these checks pass, so a rejected file
			// leaves source null and the next call tries to load it again.
			if (parsed == null || parsed.version != 1 || parsed.coordinates != "Unity" || parsed.muscleNames == null || parsed.muscleNames.Length != 95 || parsed.skeleton == null || parsed.human == null)
			{
				throw new InvalidDataException("Unsupported original Delta humanoid data.");
			}
			source = parsed;
		}

		private static Avatar? LoadNativeAvatar()
		{
			// A native Avatar cached by an earlier call is returned without reading the bundle
			// again.
			if ((bool)sourceNativeAvatar)
			{
				return sourceNativeAvatar;
			}
			string assets = Path.Combine(Path.GetDirectoryName(typeof(DeltaHumanoid).Assembly.Location)!, "Assets");
			// The first bundle file that exists settles the result: if it holds no valid human
			// Avatar, the method throws rather than trying the next file name. Null is returned
			// only when neither file exists.
			foreach (string file in new[] { "original-avatar.bundle", "AvatarNative.bundle" })
			{
				string path = Path.Combine(assets, file);
				if (File.Exists(path))
				{
					sourceAvatarBundle = AssetBundle.LoadFromFile(path);
					if (!sourceAvatarBundle)
					{
						throw new InvalidDataException("Original Avatar bundle could not be read: " + path);
					}
					foreach (Avatar item in sourceAvatarBundle!.LoadAllAssets<Avatar>())
					{
						if ((bool)item && item!.isHuman && item!.isValid)
						{
							sourceNativeAvatar = item;
							return item;
						}
					}
					sourceAvatarBundle!.Unload(true);
					sourceAvatarBundle = null;
					throw new InvalidDataException("Original Avatar bundle contains no valid human Avatar.");
				}
			}
			return null;
		}

		/// <summary>
		/// Used only when no native Avatar is available. It rebuilds the bone mapping with explicit
		/// limits and the skeleton from the stored T-pose, so AvatarBuilder does not fall back to
		/// default limits.
		/// </summary>
		private static HumanDescription BuildDescription()
		{
			HumanBone[] humans = new HumanBone[source!.human!.Length];
			string[] humanNames = HumanTrait.BoneName;
			for (int i = 0; i < humans.Length; i++)
			{
				DeltaHumanBone bone = source.human![i];
				// The Unity spelling from HumanTrait.BoneName is stored, not the document's own
				// spelling.
				int humanIndex = FindName(humanNames, bone.humanName!);
				if (humanIndex < 0)
				{
					throw new InvalidDataException("Original human bone not recognized: " + bone.humanName);
				}
				humans[i] = new HumanBone
				{
					humanName = humanNames[humanIndex], boneName = bone.boneName,
					limit = new HumanLimit
					{
						useDefaultValues = false,
						min = Vector(bone.min), max = Vector(bone.max), center = Vector(bone.center)
					}
				};
				humans[i].limit.axisLength = bone.axisLength;
			}

			SkeletonBone[] skeleton = new SkeletonBone[source.skeleton!.Length];
			for (int i = 0; i < skeleton.Length; i++)
			{
				DeltaHumanSkeleton node = source.skeleton![i];
				skeleton[i] = new SkeletonBone
				{
					name = node.name, position = Vector(node.position),
					rotation = Rotation(node.rotation), scale = Vector(node.scale)
				};
			}
			return new HumanDescription
			{
				human = humans,
				skeleton = skeleton,
				upperArmTwist = source.upperArmTwist,
				lowerArmTwist = source.lowerArmTwist,
				upperLegTwist = source.upperLegTwist,
				lowerLegTwist = source.lowerLegTwist,
				armStretch = source.armStretch,
				legStretch = source.legStretch,
				feetSpacing = source.feetSpacing,
				hasTranslationDoF = source.hasTranslationDoF
			};
		}

		/// <summary>
		/// Returns the first node whose name matches exactly, skipping null or destroyed entries,
		/// or null when no node matches.
		/// </summary>
		private static Transform? FindNode(Transform[] nodes, string name)
		{
			foreach (Transform node in nodes)
			{
				if ((bool)node && node.name == name)
				{
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first index whose normalized key matches, or -1 when none does.
		/// </summary>
		private static int FindName(string[] names, string requested)
		{
			string wanted = Key(requested);
			for (int index = 0; index < names.Length; index++)
			{
				if (Key(names[index]) == wanted)
					return index;
			}
			return -1;
		}

		private static string Key(string name)
		{
			// For example, "Left_Upper.Leg" and "left upper-leg" both become "leftupperleg".
			return name.Replace(" ", "").Replace("-", "").Replace("_", "")
				.Replace(".", "")
				.ToLowerInvariant();
		}

		/// <summary>
		/// Needs at least three elements; VectorAt and RotationAt likewise read 3 or 4 floats
		/// starting at frame * width.
		/// </summary>
		private static Vector3 Vector(float[] v)
		{
			return new Vector3(v[0], v[1], v[2]);
		}

		private static Quaternion Rotation(float[] q)
		{
			return Normalize(new Quaternion(q[0], q[1], q[2], q[3]));
		}

		private static Vector3 VectorAt(float[] v, int frame)
		{
			int offset = frame * 3;
			return new Vector3(v[offset], v[offset + 1], v[offset + 2]);
		}

		private static Quaternion RotationAt(float[] q, int frame)
		{
			int offset = frame * 4;
			return Normalize(new Quaternion(q[offset], q[offset + 1], q[offset + 2], q[offset + 3]));
		}

		private static Quaternion Normalize(Quaternion q)
		{
			float length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			// A near-zero quaternion, with length at most 1e-6, becomes identity instead of being
			// divided by its length.
			return (!(length > 1E-06f)) ? Quaternion.identity : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
		}

		/// <summary>
		/// Assumes times is sorted ascending and not empty. Times at or before the first key, or at
		/// or after the last, hold that end frame with alpha 0.
		/// </summary>
		private static void Segment(float[] times, float time, out int first, out int second, out float alpha)
		{
			int last = times.Length - 1;
			if (time <= times[0])
			{
				first = (second = 0);
				alpha = 0f;
				return;
			}
			if (time >= times[last])
			{
				first = (second = last);
				alpha = 0f;
				return;
			}
			int low = 0;
			int high = last;
			// Binary search keeps times[low] <= time < times[high]. With times {0, 0.1, 0.2, 0.3}
			// and time 0.25 it ends at low 2 and high 3, giving alpha 0.5.
			while (high - low > 1)
			{
				int middle = (low + high) / 2;
				if (times[middle] > time)
				{
					high = middle;
				}
				else
				{
					low = middle;
				}
			}
			first = low;
			second = high;
			float span = times[high] - times[low];
			// Two equal key times would give a zero span; alpha is set to 0 then instead of
			// dividing by zero.
			alpha = ((span > 0f) ? ((time - times[low]) / span) : 0f);
		}

		/// <summary>
		/// Releases per-instance state only; the static source document and the cached native
		/// Avatar and bundle are left for later instances.
		/// </summary>
		public void Dispose()
		{
			if (handler != null)
			{
				handler!.Dispose();
				handler = null;
			}
			if (ownsAvatar && (bool)avatar)
			{
				UnityEngine.Object.Destroy(avatar);
			}
			avatar = null;
			ownsAvatar = false;
			measuredHumanScale = 0f;
			clips.Clear();
			UsesOriginalNativeAvatar = false;
		}
	}
	/// <summary>
	/// Deserialized by Newtonsoft.Json from humanoid.json; the field names are the JSON keys, and
	/// the twist, stretch and spacing values go straight into HumanDescription.
	/// </summary>
	[Serializable]
	internal sealed class DeltaHumanoidDocument
	{
		[CanBeNull]
		public string? coordinates;

		[CanBeNull]
		public string? sourceAvatarName;

		[CanBeNull]
		public string? rootName;

		public int version;

		public int muscleCount;

		public float sourceHumanScale;

		public bool requireNativeAvatar;

		[CanBeNull]
		public string[]? muscleNames;

		[CanBeNull]
		public DeltaHumanSkeleton[]? skeleton;

		[CanBeNull]
		public DeltaHumanBone[]? human;

		[CanBeNull]
		public DeltaHumanClip[]? clips;

		public float upperArmTwist;

		public float lowerArmTwist;

		public float upperLegTwist;

		public float lowerLegTwist;

		public float armStretch;

		public float legStretch;

		public float feetSpacing;

		public bool hasTranslationDoF;
	}
	/// <summary>
	/// One T-pose transform, applied to the rig by Configure and copied into SkeletonBone by
	/// BuildDescription; position and scale hold three floats and rotation holds four.
	/// </summary>
	[Serializable]
	internal sealed class DeltaHumanSkeleton
	{
		[CanBeNull]
		public string? name;

		[CanBeNull]
		public string? path;

		[CanBeNull]
		public float[]? position;

		[CanBeNull]
		public float[]? rotation;

		[CanBeNull]
		public float[]? scale;
	}
	/// <summary>
	/// Maps a Unity human bone name to a rig bone name, with limit vectors of three floats each;
	/// only humanName, boneName, min, max, center and axisLength are read here.
	/// </summary>
	[Serializable]
	internal sealed class DeltaHumanBone
	{
		[CanBeNull]
		public string? humanName;

		[CanBeNull]
		public string? boneName;

		[CanBeNull]
		public string? path;

		[CanBeNull]
		public float[]? min;

		[CanBeNull]
		public float[]? max;

		[CanBeNull]
		public float[]? center;

		[CanBeNull]
		public float[]? sourcePreRotation;

		[CanBeNull]
		public float[]? sourcePostRotation;

		[CanBeNull]
		public float[]? sourceSign;

		public float axisLength;
	}
	/// <summary>
	/// Per-frame data stored as flat arrays in frame order, with a width of 3, 4, 95 or 28 floats
	/// per frame as checked in Configure and GetSourceLimbGoal.
	/// </summary>
	[Serializable]
	internal sealed class DeltaHumanClip
	{
		[CanBeNull]
		public string? name;

		[CanBeNull]
		public float[]? times;

		[CanBeNull]
		public float[]? bodyPositions;

		[CanBeNull]
		public float[]? bodyRotations;

		[CanBeNull]
		public float[]? muscles;

		[CanBeNull]
		public float[]? limbGoals;

		[CanBeNull]
		public float[]? motionPositions;

		[CanBeNull]
		public float[]? motionRotations;

		public bool enabled;

		public bool rootMotionFromBodyXZ;

		public float sampleRate;

		public float duration;
	}
}
