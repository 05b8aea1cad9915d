/*
 * Holds the serializable records that describe an imported model, its animation aliases and its
 * timed actions, together with three runtime helpers for the character. DeltaAudioGain turns the
 * distance from the body to each local player's scene camera into a Wwise RTPC value in decibels
 * on a given emitter. DeltaBodyRendering hooks CharacterModel's material updates for bodies
 * carrying a DeltaRig. It swaps certain shaders' materials for cached, adjusted copies, and its
 * Shutdown undoes the hooks and destroys those copies. DeltaCameraGeometry attaches a
 * DeltaCameraGeometryProbe per model, which writes rate-limited camera, renderer and vertex
 * diagnostics to the log while the camera is very close to the body.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BepInEx;
using RoR2;
using On;
using UnityEngine;
using KinematicCharacterController;

namespace FendaVel
{
    /// <summary>
    /// Root record of an imported model; the class is Serializable, so a serializer can fill its
    /// public fields by name, and each array holds one record type.
    /// </summary>
    [Serializable]
    internal sealed class DeltaModelDocument
    {
        public int version;
        public string coordinates;
        public string name;
        public DeltaNodeData[] nodes;
        public DeltaMeshData[] meshes;
        public DeltaMaterialData[] materials;
        public DeltaTextureData[] textures;
        public DeltaAnimationData[] animations;
        public DeltaMorphData[] morphs;
    }

    [Serializable]
    internal sealed class DeltaNodeData
    {
        public string name;
        public string path;
        public int parent;
        public float[] position;
        public float[] rotation;
        public float[] scale;
    }

    [Serializable]
    internal sealed class DeltaMeshData
    {
        public string name;
        public string path;
        public int node;
        public float[] positions;
        public float[] normals;
        public float[] uvs;
        public float[] tangents;
        public float[] weights;
        public int[] boneIndices;
        public int[] bones;
        public string[] bonePaths;
        public float[][] bindposes;
        public DeltaSubmeshData[] submeshes;
    }

    [Serializable]
    internal sealed class DeltaSubmeshData
    {
        /// <summary>
        /// Declared as object, so no type is fixed here; readers must check the runtime
        /// type before using it.
        /// </summary>
        public object material;
        public int[] indices;
    }

    [Serializable]
    internal sealed class DeltaMaterialData
    {
        public string name;
        public float[] diffuse;
        public DeltaMaterialTexture[] textures;
    }

    [Serializable]
    internal sealed class DeltaMaterialTexture
    {
        public string name;
        public int dest;
        public float[] offset;
        public float[] scale;
    }

    [Serializable]
    internal sealed class DeltaTextureData { public string name; public string file; }

    [Serializable]
    internal sealed class DeltaAnimationData
    {
        public string name;
        public float sampleRate;
        public float duration;
        public DeltaAnimationTrack[] tracks;
    }

    [Serializable]
    internal sealed class DeltaAnimationTrack
    {
        public int node;
        public string path;
        public DeltaCurve position;
        public DeltaCurve rotation;
        public DeltaCurve euler;
        public DeltaCurve scale;
        /// <summary>
        /// Declared as object like the submesh material, so its runtime type must be checked before
        /// use.
        /// </summary>
        public object blendShape;
    }

    [Serializable]
    internal sealed class DeltaCurve { public float[] times; public float[] values; }

    [Serializable]
    internal sealed class DeltaBlendShapeCurve
    {
        public string name;
        public float[] times;
        public float[] values;
    }

    [Serializable]
    internal sealed class DeltaMorphData
    {
        public int node;
        public string path;
        public DeltaMorphChannel[] channels;
    }

    [Serializable]
    internal sealed class DeltaMorphChannel
    {
        public string name;
        public DeltaMorphFrame[] frames;
    }

    [Serializable]
    internal sealed class DeltaMorphFrame { public float weight; public DeltaMorphVertex[] vertices; }

    [Serializable]
    internal sealed class DeltaMorphVertex { public int index; public float[] position; public float[] normal; public float[] tangent; }

    [Serializable]
    internal sealed class DeltaMaterialOverride
    {
        public string material;
        public float[] scale;
        public float[] offset;
        public bool cutout;
    }

    [Serializable]
    internal sealed class DeltaAnimationAliases
    {
        /// <summary>
        /// Named clip fields that Get can look up by key; the numeric, array and override fields
        /// below are not reachable through Get.
        /// </summary>
        public string idle, run, attack1, attack2, attack3, attack4, attack5, attack6;
        public string frenzy1, frenzy2, frenzy3, charge, chargeRelease, dodge, dodgeBackward;
        public string parryStart, parry, counter, counterAuto, appear, frenzyIdle, frenzyRun;
        public float height, scale, yaw;
        public string[] frenzyOnlyMeshes, normalOnlyMeshes, heightMeshes, hiddenMeshes, initiallyInactiveMeshes;
        public DeltaMaterialOverride[] materialOverrides;

        /// <summary>
        /// Finds a public field whose name matches key exactly (case-sensitive) by reflection. It
        /// returns that field's value only when it is a string, so "height", an array field or an
        /// unknown key all give null, and a null key makes GetField throw.
        /// </summary>
        public string Get(string key)
        {
            var field = GetType().GetField(key);
            return field != null && field.FieldType == typeof(string) ? (string)field.GetValue(this) : null;
        }
    }

    [Serializable]
    internal sealed class DeltaActionDocument
    {
        public int version;
        public string source;
        public DeltaActionData[] actions;
    }

    [Serializable]
    internal sealed class DeltaActionData
    {
        public string key;
        public string sourceState;
        public string clip;
        public float speed;
        public float rawDuration;
        public float chainNormalized, moveNormalized, recoveryNormalized, releaseNormalized;
        public float releaseBlendNormalized;
        public DeltaTransitionData[] transitions;
        /// <summary>
        /// Scales the clip length by playback speed and attack speed, with attack speed floored at
        /// 0.1. For example, rawDuration 1.2, speed 1.5 and attackSpeed 2 give 1.2 / 3 = 0.4
        /// seconds, and attackSpeed 0 is treated as 0.1.
        /// </summary>
        public float FullSeconds(float attackSpeed)
        {
            return rawDuration / (speed * Mathf.Max(0.1f, attackSpeed));
        }
        /// <summary>
        /// Portion of the full duration given by chainNormalized; with the numbers above and
        /// chainNormalized 0.5, the result is 0.2 seconds.
        /// </summary>
        public float ChainSeconds(float attackSpeed)
        {
            return FullSeconds(attackSpeed) * chainNormalized;
        }
    }

    [Serializable]
    internal sealed class DeltaTransitionData
    {
        public string destination, user;
        public float duration, offset, exitTime;
        public bool hasExitTime, hasFixedDuration;
    }

    /// <summary>
    /// Sends a per-emitter gain to Wwise as an RTPC in decibels, from a caller's volume times a
    /// distance falloff to the nearest local camera.
    /// </summary>
    internal static class DeltaAudioGain
    {
        internal const string RtpcName = "DeltaPrivateDistanceGain_v147";
        internal const uint RtpcId = 501545601u;
        /// <summary>
        /// Lowest decibel value ever sent; zero or negative linear gain maps straight to it.
        /// </summary>
        internal const float FloorDb = -96f;
        /// <summary>
        /// Static and never reset here, so only the first failure per process is logged.
        /// </summary>
        private static bool reported;
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        /// <summary>
        /// Returns 0 when the owner is missing or its position is not finite, and 1 at once when
        /// any local user's body is the owner. Otherwise it takes the loudest result over every
        /// local user whose rig and scene camera are active, and returns 0 when there are no such
        /// users.
        /// </summary>
        internal static float ListenerGain(CharacterBody owner)
        {
            if (!owner || !Finite(owner.transform.position)) return 0f;
            float gain = 0f;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user == null) continue;
                if (user.cachedBodyObject == owner.gameObject) return 1f;
                var controller = user.cameraRigController;
                if (!controller || !controller.isActiveAndEnabled || !controller.sceneCam ||
                    !controller.sceneCam.isActiveAndEnabled || !Finite(controller.sceneCam.transform.position)) continue;
                var distance = Vector3.Distance(owner.transform.position, controller.sceneCam.transform.position);
                if (!Finite(distance)) continue;
                // Maps distance 5..40 onto u in 0..1, and the next line applies 1 minus
                // smoothstep. At 22.5 units u = 0.5, so the gain is 0.5; at 5 units or nearer it
                // is 1, and at 40 or farther it is 0.
                var u = Mathf.Clamp01((distance - 5f) / 35f);
                // Max keeps the nearest listener's gain when several local cameras exist.
                gain = Mathf.Max(gain, 1f - (u * u * (3f - 2f * u)));
            }
            return gain;
        }

        /// <summary>
        /// Returns false when the emitter or owner is missing or the sound engine is not
        /// initialized. Non-finite volume counts as 0, and other volume is clamped to 0..1.
        /// </summary>
        internal static bool TryApply(GameObject emitter, CharacterBody owner, float volume)
        {
            if (!emitter || !owner) return false;
            try
            {
                if (!AkSoundEngine.IsInitialized()) return false;
                float linearGain = (Finite(volume) ? Mathf.Clamp01(volume) : 0f) * ListenerGain(owner);
                // Gain 0 goes straight to the floor, which avoids log10(0). Example: volume 1 with
                // listener gain 0.5 gives 20·log10(0.5) ≈ -6.02 dB.
                float db = linearGain <= 0f ? FloorDb : Mathf.Max(FloorDb, (float)(20.0 * Math.Log10(linearGain)));
                // Puts the emitter at the owner's transform before the RTPC is set on that
                // emitter.
                AkSoundEngine.SetObjectPosition(emitter, owner.transform);
                var result = AkSoundEngine.SetRTPCValue(RtpcId, db, emitter);
                // A non-success result is thrown, so it takes the same log-once, return-false path
                // as any engine exception.
                if (result != AKRESULT.AK_Success) throw new InvalidOperationException("Scoped gain RTPC failed: " + result);
                return true;
            }
            catch (Exception e)
            {
                if (!reported) { reported = true; CorePlugin.LogInfo("Delta emitter gain unavailable: " + e.Message); }
                return false;
            }
        }
    }

    /// <summary>
    /// Installs CharacterModel hooks that give DeltaRig models adjusted surface materials; Init
    /// works only once until Shutdown resets the flag.
    /// </summary>
    internal static class DeltaBodyRendering
    {
        private static bool initialized;
        private const float SelectionExposure = 0.65f;
        internal static void Init()
        {
            if (initialized) return;
            initialized = true;
            // Both hooks and DeltaCameraVisibility start together, and Shutdown reverses all
            // three.
            On.RoR2.CharacterModel.UpdateRendererMaterials +=
                Surface;
            On.RoR2.CharacterModel.UpdateMaterials +=
                AfterNativeMaterials;
            DeltaCameraVisibility.Init();
        }

        /// <summary>
        /// Handles only renderers of a model with a DeltaRig whose default material uses a shader
        /// under that name prefix; all others fall through to the native method. When handled, orig
        /// is not called, so the native material and overlay logic never runs for that renderer. A
        /// model with no body is treated as the display case.
        /// </summary>
        private static void Surface(
            On.RoR2.CharacterModel.orig_UpdateRendererMaterials orig,
            CharacterModel self, Renderer renderer,
            Material defaultMaterial, bool ignoreOverlays)
        {
            if (!self || !renderer || !defaultMaterial || !defaultMaterial.shader ||
                !defaultMaterial.shader.name.StartsWith("miHoYo/", StringComparison.Ordinal) ||
                !self.GetComponent<DeltaRig>()) { orig(self, renderer, defaultMaterial, ignoreOverlays); return; }
            var surface = AdaptSurface(defaultMaterial, !self.body);
            SetSurface(renderer, DeltaMaterialGuard.Protect(self, renderer, surface));
        }
        /// <summary>
        /// Lets the native UpdateMaterials finish before DeltaMaterialGuard acts on the same model.
        /// </summary>
        private static void AfterNativeMaterials(
            On.RoR2.CharacterModel.orig_UpdateMaterials orig,
            CharacterModel self)
        {
            orig(self);
            if (self) DeltaMaterialGuard.AfterNativeMaterials(self);
        }

        /// <summary>
        /// Reused buffer for reading a renderer's materials without allocating; it is cleared right
        /// after the comparison.
        /// </summary>
        private static readonly List<Material> scratch =
            new List<Material>(8);
        /// <summary>
        /// One-element material arrays cached per surface, so repeated assignments reuse the same
        /// array instead of allocating.
        /// </summary>
        private static readonly
            Dictionary<Material, Material[]> singleMaterials =
            new Dictionary<Material, Material[]>();
        /// <summary>
        /// Drops the cached array for a material; null is ignored.
        /// </summary>
        internal static void ForgetSurface(Material material)
        {
            if (material != null) singleMaterials.Remove(material);
        }
        /// <summary>
        /// Makes surface the renderer's only material, so any extra slots are dropped. Nothing is
        /// assigned when the renderer already holds exactly that one material.
        /// </summary>
        private static void SetSurface(Renderer renderer, Material surface)
        {
            renderer.GetSharedMaterials(scratch);
            bool same = scratch.Count == 1 && scratch[0] == surface;
            scratch.Clear();
            if (same) return;
            Material[] one;
            // The cached array is rebuilt when it is missing or no longer holds exactly this
            // surface.
            if (!singleMaterials.TryGetValue(surface, out one) || one == null ||
                one.Length != 1 || one[0] != surface)
                one = singleMaterials[surface] = new[] { surface };
            renderer.sharedMaterials = one;
        }
        /// <summary>
        /// Exact shader names whose _Color is dimmed when the model is shown without a body.
        /// </summary>
        private static bool DisplaySurface(Material source)
        {
            string name = source.shader.name;
            return name == "miHoYo/miHoYo_Character/Character_Common/Avatar" ||
                name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" ||
                name == "miHoYo/miHoYo_Character/Character_Face/Face_Trans_BlackShadow" ||
                name == "miHoYo/miHoYo_Character/Character_Common/Face Part" ||
                name == "miHoYo/miHoYo_Character/Character_Common/Avatar_Alpha_Transparent(DualFace)";
        }
        /// <summary>
        /// Copies made for models with a body, keyed by source material.
        /// </summary>
        private static readonly Dictionary<Material, Material>
            afterFogMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Copies for bodyless models, kept apart so the same source can have both a dimmed and an
        /// undimmed copy.
        /// </summary>
        private static readonly Dictionary<Material, Material>
            displayMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Returns the source itself when none of the three adjustments applies; otherwise it
        /// returns one cached copy per source and mode. The first condition needs a render queue of
        /// 2500 or less, Unity's opaque range.
        /// </summary>
        private static Material AdaptSurface(Material source, bool display)
        {
            string name = source.shader.name;
            bool avatarFamily = source.renderQueue <= 2500 &&
                (name == "miHoYo/miHoYo_Character/Character_Common/Avatar" ||
                 name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS");
            bool displayColor = display && DisplaySurface(source) &&
                source.HasProperty("_Color");
            bool hairBackfaces = name == "miHoYo/miHoYo_Character/Character_Common/Avatar" &&
                source.name == "Avatar_Twins_C2_05_01_Material_Hair" && source.HasProperty("_Cull");
            if (!avatarFamily && !displayColor && !hairBackfaces) return source;
            Dictionary<Material, Material> cache = display ? displayMaterials : afterFogMaterials;
            // The cached copy is reused unless Unity has destroyed it; in that case a new copy
            // replaces it.
            Material surface; if (cache.TryGetValue(source, out surface) && surface) return surface;
            // The adjustments go on a copy so the shared source material stays unchanged.
            surface = new Material(source);
            surface.name = source.name + (display ? " (RoR2 selection)" : " (RoR2 after fog)");
            if (avatarFamily)
                surface.renderQueue = name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" ? 2997 : 2998;
            // In Unity's CullMode 0 is Off, so this one hair material draws both faces.
            if (hairBackfaces) surface.SetFloat("_Cull", 0f);
            // Scales RGB by SelectionExposure and keeps alpha: (1, 0.8, 0.6, 1) becomes (0.65,
            // 0.52, 0.39, 1).
            if (displayColor)
            {
                var color = source.GetColor("_Color");
                surface.SetColor("_Color", new Color(color.r * SelectionExposure,
                    color.g * SelectionExposure, color.b * SelectionExposure, color.a));
            }
            // The log line below is written once per newly created copy, because later calls
            // return from the cache.
            cache[source] = surface;
            CorePlugin.LogInfo("Delta surface adapted: " + source.name +
                " queue " + source.renderQueue + " -> " + surface.renderQueue +
                "; selection exposure=" + (displayColor ? SelectionExposure : 1f) +
                "; hair backfaces=" + hairBackfaces + ".");
            return surface;
        }
        /// <summary>
        /// Stops DeltaCameraVisibility every time, but removes the hooks only when Init had run. It
        /// then clears the array caches and destroys every copy AdaptSurface made, so they must not
        /// be used afterward.
        /// </summary>
        internal static void Shutdown()
        {
            DeltaCameraVisibility.Shutdown();
            if (initialized)
                On.RoR2.CharacterModel.UpdateRendererMaterials -=
                    Surface;
            if (initialized)
                On.RoR2.CharacterModel.UpdateMaterials -=
                    AfterNativeMaterials;
            initialized = false;
            scratch.Clear(); singleMaterials.Clear();
            foreach (var surface in afterFogMaterials.Values) if (surface) UnityEngine.Object.Destroy(surface);
            foreach (var surface in displayMaterials.Values) if (surface) UnityEngine.Object.Destroy(surface);
            afterFogMaterials.Clear();
            displayMaterials.Clear();
        }
    }

    /// <summary>
    /// Entry point for close-camera diagnostics; the first exception turns them off for the rest of
    /// the process.
    /// </summary>
    internal static class DeltaCameraGeometry
    {
        private static bool stopped;
        internal static void Observe(CharacterModel model, CameraRigController rig)
        {
            if (stopped || !model || !rig || !rig.sceneCam || !model.body) return;
            try {
                var probe = model.GetComponent<DeltaCameraGeometryProbe>();
                // The probe is added lazily, so each model gets its own sample count and timer.
                if (!probe) probe = model.gameObject.AddComponent<DeltaCameraGeometryProbe>();
                probe.Report(model, rig);
            } catch (Exception exception) {
                stopped = true;
                // The warning call is wrapped too, so logging can never throw out of Observe.
                try { Debug.LogWarning("[FendaVel] Camera geometry diagnostics stopped: " + exception.GetType().Name + ": " + exception.Message); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Per-model diagnostic component; its lists, planes and builder are reused between samples to
    /// avoid per-call allocation.
    /// </summary>
    public sealed class DeltaCameraGeometryProbe : MonoBehaviour
    {
        private int samples;
        private float nextSample;
        private readonly List<Vector3> vertices = new List<Vector3>(4096);
        private readonly List<Material> materials = new List<Material>(4);
        private readonly Plane[] planes = new Plane[6];
        private readonly float[] planeMin = new float[6], planeMax = new float[6];
        private readonly System.Text.StringBuilder text = new System.Text.StringBuilder(16384);
        /// <summary>
        /// Writes one log entry per sample, covering the camera state, its matrices and a row per
        /// base renderer.
        /// </summary>
        internal void Report(CharacterModel model, CameraRigController rig)
        {
            var camera = rig.sceneCam;
            float distance = Vector3.Distance(camera.transform.position, model.body.corePosition);
            float now = Time.realtimeSinceStartup;
            // Samples only while the camera is under 4.5 units from the body core, at most once
            // per real second and at most 120 times per probe. A first sample at time 10 blocks
            // further samples until 11.
            if (samples >= 120 || now < nextSample || !Finite(distance) || distance >= 4.5f) return;
            nextSample = now + 1f;
            samples++;
            var view = camera.worldToCameraMatrix;
            var clip = camera.cullingMatrix;
            // Unity fills the planes in left, right, bottom, top, near, far order with normals
            // facing inward; RendererRow and VertexRow read this array, so it must be filled
            // first.
            GeometryUtility.CalculateFrustumPlanes(clip, planes);
            var pivotParams = model.body.GetComponent<CameraTargetParams>();
            var pivot = pivotParams ? pivotParams.cameraPivotTransform : null;
            // Clears the shared builder so each entry holds only this sample.
            text.Length = 0;
            text.Append("Delta camera geometry v146 sample=").Append(samples).Append("/120")
                .Append(" frame=").Append(Time.frameCount)
                .Append(" model=").Append(model.GetInstanceID())
                .Append(" camera=").Append(camera.GetInstanceID())
                .Append(" currentCamera=").Append(Camera.current ? Camera.current.GetInstanceID() : 0)
                .Append(" phase=post-native-UpdateForCamera; passive CPU snapshot, no per-renderer submit/GPU proof;")
                .Append(" distance=").Append(N(distance))
                .Append(" near/far=").Append(N(camera.nearClipPlane)).Append('/').Append(N(camera.farClipPlane))
                .Append(" fov/aspect=").Append(N(camera.fieldOfView)).Append('/').Append(N(camera.aspect))
                .Append(" position="); V(camera.transform.position);
            text.Append(" forward="); V(camera.transform.forward);
            text.Append(" core="); V(model.body.corePosition);
            text.Append(" pivot=").Append(pivot ? pivot.name : "none"); if (pivot) { text.Append('@'); V(pivot.position); }
            text.Append(" mask=").Append(camera.cullingMask).Append(" occlusion=").Append(camera.useOcclusionCulling);
            text.Append(" matrices(column-major) view="); M(view);
            text.Append(" culling="); M(clip);
            text.Append(" projection="); M(camera.projectionMatrix);
            // Renderers that were destroyed are skipped, and a null info array adds no rows.
            var infos = model.baseRendererInfos;
            if (infos != null)
                foreach (var info in infos)
                    if (info.renderer) RendererRow(info.renderer, camera, view);
            CorePlugin.LogInfo(text.ToString());
        }
        /// <summary>
        /// Appends one renderer's visibility flags, world bounds and matrices, its parent's
        /// SkinnedMeshRenderer data when present, a vertex summary when the mesh is readable, and
        /// its current materials.
        /// </summary>
        private void RendererRow(Renderer renderer, Camera camera, Matrix4x4 view)
        {
            var bounds = renderer.bounds;
            var localToWorld = renderer.localToWorldMatrix;
            text.Append("\n renderer=").Append(renderer.name).Append('#').Append(renderer.GetInstanceID())
                .Append(" enabled/active/forceOff=").Append(renderer.enabled).Append('/')
                .Append(renderer.gameObject.activeInHierarchy).Append('/').Append(renderer.forceRenderingOff)
                .Append(" layer=").Append(renderer.gameObject.layer)
                .Append(" layerInMask=").Append((camera.cullingMask & (1 << renderer.gameObject.layer)) != 0)
                .Append(" conservativeFrustum=").Append(GeometryUtility.TestPlanesAABB(planes, bounds))
                .Append(" conservativeBounds=");
            B(bounds);
            text.Append(" rendererL2W="); M(localToWorld);
            var parent = renderer.transform.parent;
            // The skinned source is looked up on the parent transform, not on the renderer itself.
            var skinned = parent ? parent.GetComponent<SkinnedMeshRenderer>() : null;
            if (skinned)
            {
                text.Append(" source=").Append(skinned.name)
                    .Append(" sourceLocalBounds="); B(skinned.localBounds);
                text.Append(" sourceL2W="); M(skinned.localToWorldMatrix);
                var root = skinned.rootBone;
                text.Append(" rootBone=").Append(root ? root.name : "none");
                if (root) { text.Append(" rootBoneL2W="); M(root.localToWorldMatrix); }
            }
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            if (!mesh)
                text.Append(" meshFilter=none (not baked by diagnostic)");
            else
            {
                text.Append(" mesh=").Append(mesh.name).Append('#').Append(mesh.GetInstanceID())
                    .Append(" vertices=").Append(mesh.vertexCount)
                    .Append(" readable=").Append(mesh.isReadable)
                    .Append(" meshBounds="); B(mesh.bounds);
                // Vertices are read back only from readable meshes, because GetVertices needs
                // CPU-side data.
                if (mesh.isReadable) VertexRow(mesh, localToWorld, view, camera);
            }
            materials.Clear();
            renderer.GetSharedMaterials(materials);
            text.Append(" actualMaterials=[");
            for (int i=0;i<materials.Count;i++)
            {
                if (i>0) text.Append(';');
                var material=materials[i];
                if (!material) { text.Append("null"); continue; }
                text.Append(material.name)
                    .Append(" shader=").Append(material.shader ? material.shader.name : "none")
                    .Append(" queue=").Append(material.renderQueue)
                    .Append(" _Cull=").Append(material.HasProperty("_Cull") ? N(material.GetFloat("_Cull")) : "not-property")
                    .Append(" _CullMode=").Append(material.HasProperty("_CullMode") ? N(material.GetFloat("_CullMode")) : "not-property");
            }
            text.Append("] (absent Cull property does not establish fixed shader-pass culling)");
        }
        /// <summary>
        /// Moves each vertex from local to world to view space. The camera looks down -z in view
        /// space, so depth is -z, and each vertex is counted as behind, before near, inside the
        /// clip range or beyond far.
        /// </summary>
        private void VertexRow(Mesh mesh, Matrix4x4 localToWorld, Matrix4x4 view, Camera camera)
        {
            vertices.Clear();
            mesh.GetVertices(vertices);
            int finite=0, invalid=0, behind=0, preNear=0, inDepth=0, beyondFar=0;
            float minDepth=float.PositiveInfinity, maxDepth=float.NegativeInfinity;
            for (int i=0;i<6;i++){planeMin[i]=float.PositiveInfinity;planeMax[i]=float.NegativeInfinity;}
            Bounds worldBounds = default(Bounds), viewBounds = default(Bounds);
            for (int i=0;i<vertices.Count;i++)
            {
                var world=localToWorld.MultiplyPoint3x4(vertices[i]);
                var local=view.MultiplyPoint3x4(world);
                if(!Finite(world)||!Finite(local)){invalid++;continue;}
                // The first finite vertex seeds both bounds with zero size, so default(Bounds) at
                // the origin is never encapsulated.
                if(finite==0){worldBounds=new Bounds(world,Vector3.zero);viewBounds=new Bounds(local,Vector3.zero);} else {worldBounds.Encapsulate(world);viewBounds.Encapsulate(local);}
                finite++;
                // With inward plane normals a negative distance lies outside that plane. Each
                // plane's min and max are tracked, and a max below 0 means every vertex is outside
                // it.
                for(int p=0;p<6;p++){float d=planes[p].GetDistanceToPoint(world);planeMin[p]=Mathf.Min(planeMin[p],d);planeMax[p]=Mathf.Max(planeMax[p],d);}
                float depth=-local.z;
                minDepth=Mathf.Min(minDepth,depth);maxDepth=Mathf.Max(maxDepth,depth);
                if(depth<=0f)behind++;else if(depth<camera.nearClipPlane)preNear++;else if(depth>camera.farClipPlane)beyondFar++;else inDepth++;
            }
            text.Append(" finite/invalid=").Append(finite).Append('/').Append(invalid)
                .Append(" depth(-view.z)MinMax=").Append(N(minDepth)).Append('/').Append(N(maxDepth))
                .Append(" behind/preNear/inDepth/beyondFar=").Append(behind).Append('/').Append(preNear).Append('/')
                .Append(inDepth).Append('/').Append(beyondFar);
            // With no finite vertex the plane mins and maxes stay infinite, so the rest is
            // skipped.
            if (finite==0) return;
            int commonOutside=0; text.Append(" vertexPlaneSignedMinMax(L/R/B/T/N/F)=[");
            for(int p=0;p<6;p++){if(p>0)text.Append(',');text.Append(N(planeMin[p])).Append('/').Append(N(planeMax[p]));
                // Sets bit p for each plane all finite vertices lie outside; if all lie beyond the
                // far plane (index 5), the mask is 32.
                if(Finite(planeMin[p])&&Finite(planeMax[p])&&planeMax[p]<0f)commonOutside|=1<<p;}
            text.Append("] commonOutsidePlaneMask=").Append(commonOutside)
                .Append(" (nonzero proves all finite sampled vertices outside a common plane; no triangle coverage test)");
            text.Append(" tightWorld="); B(worldBounds);
            text.Append(" tightView="); B(viewBounds);
            text.Append(" tightAabbFrustum=").Append(GeometryUtility.TestPlanesAABB(planes, worldBounds))
                .Append(" tightAabbContainsCamera=").Append(worldBounds.Contains(camera.transform.position))
                .Append(" (AABB intersection/containment does not prove mesh coverage/inside-shell)");
        }
        /// <summary>
        /// Formatting helpers append to the shared builder.
        /// </summary>
        private void B(Bounds value){text.Append("center(");V(value.center);text.Append(")size(");V(value.size);text.Append(')');}
        private void V(Vector3 value){text.Append(N(value.x)).Append(',').Append(N(value.y)).Append(',').Append(N(value.z));}
        /// <summary>
        /// Matrix4x4's flat indexer goes in column-major order, so index 1 is row 1 of column 0.
        /// </summary>
        private void M(Matrix4x4 value){text.Append('[');for(int i=0;i<16;i++){if(i>0)text.Append(',');text.Append(N(value[i]));}text.Append(']');}
        private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        private static bool Finite(Vector3 value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z);}
        /// <summary>
        /// Invariant culture with up to six decimals keeps log numbers the same whatever the system
        /// locale.
        /// </summary>
        private static string N(float value){return value.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture);}
    }
}
