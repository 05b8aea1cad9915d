/*
 * Drives a character's enraged-state visuals from checks made each frame against its controller. A
 * behaviour on the body swaps between two hair renderers found on the current rig. While the
 * owning local player's camera is active, it also spawns camera-parented paint effects, timed by a
 * JSON cue table matched against the rig's motion key and clip time. Each spawned effect gets a
 * component that hides its renderers from every camera but that one. A static installer swaps one
 * offhand renderer's mesh and material for data rebuilt once from a packaged file, a binding
 * reapplies it after skin changes, and a separate behaviour spawns and clears hair particles as
 * enraged state and visibility change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using RoR2;

namespace FendaVel
{
    // Presentation-only frenzy hair swap and owner-camera paint cues, loaded from the original AF01 assets.
    // Hair depends only on owner frenzy state, and camera paint cues follow the current motion clip time.
    [DefaultExecutionOrder(2000)]
    public sealed class DeltaFrenzyPresentation : MonoBehaviour
    {
        /// <summary>
        /// Shape of the cue file; Load accepts it only with schemaVersion 1, a non-empty hairObject
        /// name and exactly three action entries.
        /// </summary>
        [Serializable] private sealed class Contract
        {
            public int schemaVersion;
            public string hairObject;
            public ActionCues[] actions;
        }
        [Serializable] private sealed class ActionCues
        {
            /// <summary>
            /// Compared for equality with rig.CurrentMotionKey to pick the cue list for the playing
            /// motion.
            /// </summary>
            public string key;
            public Cue[] cues;
        }
        [Serializable] private sealed class Cue
        {
            /// <summary>
            /// A cue fires once the clip time reaches this value; Load requires non-decreasing
            /// order within an action so the forward-only cursor nextCue can walk the list.
            /// </summary>
            public float clipSeconds;
            /// <summary>
            /// Load restricts this to two prefab names; SpawnPaint throws if
            /// DeltaEffects.GetSourcePrefab returns nothing for it.
            /// </summary>
            public string prefab;
        }
        /// <summary>
        /// Shared by every instance and set only after a file passes every check, so a failed load
        /// leaves it null and is retried on each later LateUpdate.
        /// </summary>
        private static Contract contract;
        /// <summary>
        /// Paint instances spawned by this behaviour; they are destroyed early on camera change,
        /// death, rebind, disable or destroy, or else by their own timed Destroy.
        /// </summary>
        private readonly List<GameObject> paints = new List<GameObject>();
        private CharacterBody body;
        private DeltaController delta;
        private DeltaRig rig;
        private CharacterModel model;
        private GameObject hair;
        private GameObject normalHair;
        private DeltaHairRibbonMotion hairMotion;
        /// <summary>
        /// Active states captured at bind time so RestoreHair can put both hair objects back
        /// exactly as found.
        /// </summary>
        private bool hairOriginallyActive;
        private bool normalHairOriginallyActive;
        /// <summary>
        /// Limits the warning log to the first exception per instance; later failures in LateUpdate
        /// are silent.
        /// </summary>
        private bool reportedFailure;
        /// <summary>
        /// Timeline cursor: motionKey and previousClipTime detect restarts, nextCue indexes the
        /// next unfired cue in currentAction.
        /// </summary>
        private string motionKey;
        private float previousClipTime;
        private int nextCue;
        private ActionCues currentAction;
        /// <summary>
        /// Camera the paints are parented to; any change, including to null, clears existing paints
        /// first.
        /// </summary>
        private Camera sceneCamera;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            delta = GetComponent<DeltaController>();
        }

        private static void Load()
        {
            // The cached contract short-circuits every later call, so the file is read only once
            // per process after a successful load.
            if (contract != null) return;
            string bindings = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "FrenzyPresentation", "frenzy-presentation.json");
            Contract loaded = JsonConvert.DeserializeObject<Contract>(File.ReadAllText(bindings));
            if (loaded == null || loaded.schemaVersion != 1 || string.IsNullOrEmpty(loaded.hairObject)
                || loaded.actions == null || loaded.actions.Length != 3) throw new InvalidDataException("Original frenzy presentation bindings are unavailable.");
            foreach (ActionCues action in loaded.actions)
            {
                if (action.cues == null || action.cues.Length == 0) throw new InvalidDataException("Empty frenzy paint action.");
                // Starting at -1 lets the first cue sit at zero; for example times 0.2, 0.2, 0.5
                // pass, while 0.5 followed by 0.3 throws.
                float previous = -1;
                foreach (Cue cue in action.cues)
                {
                    if (cue.clipSeconds < previous || (cue.prefab != "Avatar_Twins_BS_AF01_UI"
                        && cue.prefab != "Avatar_Twins_BS_AF01_UI_Strong")) throw new InvalidDataException("Invalid original frenzy paint cue.");
                    previous = cue.clipSeconds;
                }
            }
            contract = loaded;
        }

        private void LateUpdate()
        {
            try
            {
                // On a missing or dead body the hair is restored and its references dropped, so
                // the next living frame sees a null hair and rebinds.
                if (!body || !delta || !body.healthComponent || !body.healthComponent.alive) { RestoreHair(); ClearPaints(); return; }
                Load();
                DeltaRig currentRig = DeltaEffects.GetBodyRig(body);
                // Rebinds when the rig object changes or when either hair reference was cleared by
                // RestoreHair or destroyed with the rig.
                if (currentRig != rig || !hair || !normalHair) BindRig(currentRig);
                if (!rig) return;
                bool isFrenzy = delta.IsFrenzy;
                // Normal hair shows only outside enraged state and only if it was active at bind;
                // if it started inactive it stays hidden either way.
                bool showNormalHair = !isFrenzy && normalHairOriginallyActive;
                if (normalHair.activeSelf != showNormalHair) normalHair.SetActive(showNormalHair);
                if (hair.activeSelf != isFrenzy) hair.SetActive(isFrenzy);
                // A missing CharacterModel counts as visible; invisible, cloaked or any positive
                // invisibilityCount hides the paints.
                bool hidden = model && (model.visibility == VisibilityLevel.Invisible
                    || model.visibility == VisibilityLevel.Cloaked || model.invisibilityCount > 0);
                // Outside enraged state, or while hidden, owner becomes null, which the next step
                // turns into a paint clear.
                Camera owner = isFrenzy && !hidden ? FindOwnerCamera() : null;
                if (sceneCamera != owner) { ClearPaints(); sceneCamera = owner; }
                // Resetting here means re-entering enraged state starts again from the first cue
                // of whatever motion is playing.
                if (!isFrenzy || !sceneCamera) { ResetTimeline(); return; }

                string key = rig.CurrentMotionKey;
                float clipTime = rig.CurrentClipTime;
                // A new key or a clip time more than 0.001 s below the last one counts as a
                // restart; 1.2 to 0.1 resets the cursor, while jitter from 1.2 to 1.1995 does not.
                if (key != motionKey || clipTime + 0.001f < previousClipTime)
                {
                    motionKey = key; nextCue = 0; currentAction = null;
                    // With no matching key currentAction stays null and the loop below fires
                    // nothing for this motion.
                    foreach (ActionCues action in contract.actions) if (action.key == key) { currentAction = action; break; }
                }
                previousClipTime = clipTime;
                // Fires every cue whose time has passed, so a frame that jumps from 0.1 to 0.6
                // over cues at 0.2 and 0.5 spawns both in one frame.
                while (currentAction != null && nextCue < currentAction.cues.Length
                    && clipTime >= currentAction.cues[nextCue].clipSeconds)
                    SpawnPaint(currentAction.cues[nextCue++], rig.CurrentPlayRate);
            }
            catch (Exception exception)
            {
                // The exception abandons only this frame's work; the next LateUpdate tries again
                // from the top.
                if (!reportedFailure) { reportedFailure = true;
                    Debug.LogWarning("Delta original frenzy presentation: " + exception); }
            }
        }

        private void BindRig(DeltaRig next)
        {
            // Previous hair, paints and cursor are torn down before the rig reference moves, so
            // nothing from the old rig survives.
            RestoreHair(); ClearPaints(); ResetTimeline(); rig = next;
            model = rig ? rig.GetComponent<CharacterModel>() : null;
            if (!rig) return;
            SkinnedMeshRenderer frenzyHair = null;
            GameObject frenzyHairObject = null, normalHairObject = null;
            // Includes inactive renderers; if several share a name, the last one found wins.
            foreach (SkinnedMeshRenderer renderer in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.name == contract.hairObject) { frenzyHairObject = renderer.gameObject; frenzyHair = renderer; }
                else if (renderer.name == "Hair1_Part0") normalHairObject = renderer.gameObject;
            }
            // Throwing here leaves hair and normalHair null, so LateUpdate retries the bind every
            // frame until the pair exists.
            if (!frenzyHairObject || !normalHairObject) throw new InvalidDataException("The original ponytail Hair1/HairEffect source pair is missing.");
            DeltaHairRibbonMotion motion = rig.GetComponent<DeltaHairRibbonMotion>();
            if (!motion) motion = rig.gameObject.AddComponent<DeltaHairRibbonMotion>();
            // If Configure throws, the ribbon motion is suspended and the exception continues up,
            // again leaving the hair fields unset for a retry.
            try { motion.Configure(body, frenzyHair); } catch { motion.Suspend(); throw; }
            // Originals are captured only after a successful configure, so RestoreHair never
            // applies states from a half-finished bind.
            hair = frenzyHairObject; hairOriginallyActive = hair.activeSelf; normalHair = normalHairObject; normalHairOriginallyActive = normalHair.activeSelf; hairMotion = motion;
        }

        /// <summary>
        /// Returns the scene camera of the first HUD whose target body and whose local viewer's
        /// cached body are both this object; a HUD watching this body for another viewer is
        /// skipped.
        /// </summary>
        private Camera FindOwnerCamera()
        {
            foreach (RoR2.UI.HUD instance in RoR2.UI.HUD.readOnlyInstanceList)
                if (instance && instance.targetBodyObject == gameObject && instance.localUserViewer != null
                    && instance.localUserViewer.cachedBodyObject == gameObject && instance.cameraRigController
                    && instance.cameraRigController.sceneCam && instance.cameraRigController.sceneCam.enabled)
                    return instance.cameraRigController.sceneCam;
            return null;
        }

        private void SpawnPaint(Cue cue, float rate)
        {
            GameObject source = DeltaEffects.GetSourcePrefab(cue.prefab);
            if (!source) throw new InvalidDataException("Original camera paint prefab missing: " + cue.prefab);
            // Parented with worldPositionStays false, so the copied local values below are
            // relative to the camera.
            GameObject paint = UnityEngine.Object.Instantiate(source, sceneCamera.transform, false);
            paint.name = cue.prefab + " (Delta owner camera)";
            // The original effect root carries the projection's camera-relative placement and non-unit local scale.
            // Preserve those exact local values; only bind the parent and the cast execution rate.
            paint.transform.localPosition = source.transform.localPosition;
            paint.transform.localRotation = source.transform.localRotation;
            paint.transform.localScale = source.transform.localScale;
            paint.SetActive(true);
            float duration = 0.1f;
            // Clamped so a zero or negative play rate cannot freeze the particles or divide by
            // zero below.
            rate = Mathf.Max(0.01f, rate);
            foreach (ParticleSystem particle in paint.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Simulation speed scales with the cast's play rate, so a faster swing plays the
                // paint faster.
                var main = particle.main; main.simulationSpeed *= rate;
                // World-space systems are moved to the camera's custom space so emitted particles
                // follow the camera instead of staying where they were emitted.
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                {
                    main.customSimulationSpace = sceneCamera.transform;
                    main.simulationSpace = ParticleSystemSimulationSpace.Custom;
                }
                // Lifetime estimate per system: duration 1, delay max 0.2, lifetime max 0.8 at
                // speed 2 gives 1.0 s; the largest system wins, with 0.1 s as the floor.
                duration = Mathf.Max(duration, (main.duration + main.startDelay.constantMax + main.startLifetime.constantMax)
                    / Mathf.Max(0.01f, main.simulationSpeed));
                particle.Play(false);
            }
            paint.AddComponent<DeltaOwnerCameraPaint>().Bind(sceneCamera);
            // Entries already destroyed by their timer are pruned before adding, so the list holds
            // only live or pending paints.
            for (int i = paints.Count - 1; i >= 0; i--) if (!paints[i]) paints.RemoveAt(i);
            paints.Add(paint);
            UnityEngine.Object.Destroy(paint, duration + 0.05f);
        }

        private void ResetTimeline()
        { motionKey = null; currentAction = null; nextCue = 0; previousClipTime = 0; }

        private void RestoreHair()
        {
            // Hair references are dropped at the end, which is what forces LateUpdate to rebind on
            // the next frame.
            if (hairMotion) hairMotion.Suspend();
            hairMotion = null;
            if (hair && hair.activeSelf != hairOriginallyActive) hair.SetActive(hairOriginallyActive);
            if (normalHair && normalHair.activeSelf != normalHairOriginallyActive) normalHair.SetActive(normalHairOriginallyActive);
            hair = null; normalHair = null;
        }
        private void ClearPaints()
        { foreach (GameObject paint in paints) if (paint) UnityEngine.Object.Destroy(paint); paints.Clear(); }
        /// <summary>
        /// Clearing rig as well makes re-enabling run a full BindRig even on the same rig.
        /// </summary>
        private void OnDisable() { RestoreHair(); ClearPaints(); ResetTimeline(); rig = null; model = null; sceneCamera = null; }
        private void OnDestroy() { RestoreHair(); ClearPaints(); }
    }

    /// <summary>
    /// Renderer visibility is saved and restored through a stack of camera entries, so a camera
    /// rendered inside another camera's render still gets its state back.
    /// </summary>
    public sealed class DeltaOwnerCameraPaint : MonoBehaviour
    {
        // Bind the original renderers and prefab layers to the owner camera, then toggle their renderer state
        // only while that camera is actually rendering.
        private readonly List<Camera> cameras = new List<Camera>(4);
        /// <summary>
        /// Parallel to cameras: each pre-cull pushes the camera with the forced-off state it found,
        /// and post-render pops back to that entry.
        /// </summary>
        private readonly List<bool> previousForceOff = new List<bool>(4);
        private Camera ownerCamera;
        private Renderer[] renderers;
        private bool bound;
        /// <summary>
        /// The owner layer is the lowest layer the camera renders; a mask with only layer 8 set
        /// gives 8, and an empty mask ends at 31.
        /// </summary>
        internal void Bind(Camera camera)
        {
            ownerCamera = camera;
            renderers = GetComponentsInChildren<Renderer>(true);
            int ownerLayer = 0;
            while (ownerLayer < 31 && (camera.cullingMask & (1 << ownerLayer)) == 0) ownerLayer++;
            foreach (Renderer renderer in renderers)
            {
                // Only renderers on layers the camera would cull are moved, so renderers already
                // visible to it keep their layer.
                if ((camera.cullingMask & (1 << renderer.gameObject.layer)) == 0)
                    renderer.gameObject.layer = ownerLayer;
                // Renderers start forced off, so they show only while BeforeCamera turns them on
                // for the owner camera.
                renderer.forceRenderingOff = true;
                DeltaRenderBridge.Register(renderer);
            }
            // These are static events, so OnDestroy must unsubscribe them or the destroyed object
            // would keep receiving callbacks.
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            bound = true;
        }
        private void BeforeCamera(Camera camera)
        {
            // All renderers are set together, so the first live one stands for the group; with
            // none alive the saved state is true.
            bool previous = true;
            foreach (Renderer renderer in renderers) if (renderer) { previous = renderer.forceRenderingOff; break; }
            cameras.Add(camera); previousForceOff.Add(previous);
            SetForceOff(camera != ownerCamera);
        }
        private void AfterCamera(Camera camera)
        {
            // Searches from the newest entry and removes it along with any newer unmatched
            // entries; a camera with no entry changes nothing.
            for (int index = cameras.Count - 1; index >= 0; index--)
                if (cameras[index] == camera) { SetForceOff(previousForceOff[index]);
                    cameras.RemoveRange(index, cameras.Count - index);
                    previousForceOff.RemoveRange(index, previousForceOff.Count - index); return; }
        }
        private void SetForceOff(bool value)
        { foreach (Renderer renderer in renderers) if (renderer) renderer.forceRenderingOff = value; }
        private void OnDestroy()
        {
            if (bound) { Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera; }
            // The object cast compares the raw reference, so renderers Unity already destroyed are
            // still unregistered.
            if (renderers != null) foreach (Renderer renderer in renderers) if ((object)renderer != null) DeltaRenderBridge.Unregister(renderer);
            cameras.Clear(); previousForceOff.Clear();
        }
    }

    internal static class DeltaFrenzyWeapon
    {
        /// <summary>
        /// Built once by EnsureSource and shared by every install and every
        /// DeltaFrenzyWeaponBinding.
        /// </summary>
        internal static Mesh sourceMesh; internal static Material sourceMaterial;
        /// <summary>
        /// Requires exactly one renderer with this name, and it must sit under Claymore under
        /// Bip001 Prop3; any other shape throws.
        /// </summary>
        internal static void Install(GameObject bodyOrDisplay)
        {
            if (!bodyOrDisplay) throw new ArgumentNullException("bodyOrDisplay");
            // Runs before any renderer is touched, so a bad package throws with the hierarchy
            // unchanged.
            EnsureSource();
            int replaced = 0;
            foreach (MeshRenderer renderer in bodyOrDisplay.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.name != "DreamSword_Offhand_Part0") continue;
                Transform parent = renderer.transform.parent;
                if (!parent || parent.name != "Claymore" || !parent.parent || parent.parent.name != "Bip001 Prop3")
                    throw new InvalidDataException("The original AF01 Prop3 weapon attachment changed.");
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter) throw new InvalidDataException("AF01 offhand must remain a rigid source weapon.");
                // Replace only this explicit source renderer. Sibling colliders, metadata, and attachment transforms stay original.
                filter.sharedMesh = sourceMesh; renderer.sharedMaterial = sourceMaterial;
                replaced++;
                // Default materials are replaced in the base renderer infos and in every skin's
                // renderer infos, so later skin or material refreshes keep the source material.
                CharacterModel model = renderer.GetComponentInParent<CharacterModel>(true);
                if (!model) throw new InvalidDataException("Original AF01 offhand has no character model in its prefab hierarchy.");
                ReplaceDefault(model.baseRendererInfos, renderer);
                ModelSkinController skins = renderer.GetComponentInParent<ModelSkinController>(true);
                if (skins && skins.skins != null)
                    foreach (SkinDef skin in skins.skins) if (skin && skin.skinDefParams)
                        ReplaceDefault(skin.skinDefParams.rendererInfos, renderer);
                // An existing binding anywhere above the renderer is reused; otherwise one is
                // added to the model object.
                DeltaFrenzyWeaponBinding binding = renderer.GetComponentInParent<DeltaFrenzyWeaponBinding>(true);
                if (!binding) binding = model.gameObject.AddComponent<DeltaFrenzyWeaponBinding>();
                binding.Configure(renderer);
                if (!model.GetComponent<DeltaLocomotion>())
                {
                    model.gameObject.AddComponent<DeltaLocomotion>();
                }
            }
            if (replaced != 1) throw new InvalidDataException("Expected exactly one original AF01 Prop3 offhand renderer, found " + replaced + ".");
            CorePlugin.LogInfo("Original AF01 blue H28 offhand restored: 3417 source vertices, original Prop3 attachment.");
        }
        internal static void ReplaceDefault(CharacterModel.RendererInfo[] infos, Renderer renderer)
        {
            if (infos == null) return;
            // Each matching entry is copied, edited and written back into the array, so the change
            // lands in the array itself along with a cleared address.
            for (int index = 0; index < infos.Length; index++) if (infos[index].renderer == renderer)
            {
                CharacterModel.RendererInfo info = infos[index];
                info.defaultMaterial = sourceMaterial; info.defaultMaterialAddress = null; infos[index] = info;
            }
        }
        private static void EnsureSource()
        {
            // Both cached values must exist; if either is missing the whole package is rebuilt.
            if (sourceMesh && sourceMaterial) return;
            string folder = Path.Combine(Path.GetDirectoryName(typeof(DeltaFrenzyWeapon).Assembly.Location), "Assets", "Weapons");
            Newtonsoft.Json.Linq.JObject package = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(folder, "DeltaOffhandH28.json")));
            if ((int)package["version"] != 1 || (string)package["coordinates"] != "Unity"
                || (string)package["sourceAnchor"] != "AF01_Prop3"
                || (string)package["sourceNodePath"] != "Avatar/Bip001/Bip001 Prop3/Claymore"
                || (string)package["materialName"] != "Weapon_Claymore_H28_255_6_Material")
                throw new InvalidDataException("Invalid original H28 offhand source contract.");
            DeltaMeshData mesh = JsonConvert.DeserializeObject<DeltaMeshData>(package["mesh"].ToString());
            // 10251 floats is three per vertex for the 3417 vertices the UV and color checks
            // assume; one submesh and no bones keep the mesh rigid.
            if (mesh.positions == null || mesh.positions.Length != 10251 || mesh.submeshes == null || mesh.submeshes.Length != 1
                || (mesh.bones != null && mesh.bones.Length != 0)) throw new InvalidDataException("Invalid original H28 rigid mesh.");
            Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            foreach (Newtonsoft.Json.Linq.JObject texture in package["textures"])
            {
                string file = (string)texture["file"];
                // Only bare file names are allowed, so texture reads cannot leave the Weapons
                // folder.
                if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file) throw new InvalidDataException("Invalid H28 texture filename.");
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, file));
                // The file's SHA-256 is formatted as lowercase hex without dashes and must equal
                // the recorded value exactly.
                using (SHA256 hash = SHA256.Create()) if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != (string)texture["sha256"])
                    throw new InvalidDataException("Original H28 texture hash changed: " + file);
                // The 2x2 size is replaced by LoadImage; mipmaps are kept when the source had more
                // than one level, and colorSpace 0 makes the texture linear.
                Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, (int)texture["sourceMipCount"] > 1, (int)texture["colorSpace"] == 0);
                image.name = (string)texture["name"];
                if (!image.LoadImage(bytes, false)) throw new InvalidDataException("Invalid original H28 texture: " + file);
                Newtonsoft.Json.Linq.JObject settings = (Newtonsoft.Json.Linq.JObject)texture["settings"];
                // Sampler settings are stored as integers and cast directly to the Unity enums.
                image.wrapModeU = (TextureWrapMode)(int)settings["m_WrapU"]; image.wrapModeV = (TextureWrapMode)(int)settings["m_WrapV"];
                image.wrapModeW = (TextureWrapMode)(int)settings["m_WrapW"]; image.filterMode = (FilterMode)(int)settings["m_FilterMode"];
                image.anisoLevel = (int)settings["m_Aniso"]; image.mipMapBias = (float)settings["m_MipBias"];
                // Each texture is keyed by both its id and its file name so material building can
                // find it either way.
                textures[(string)texture["id"]] = image; textures[file] = image;
            }
            Material material = DeltaSourceMaterials.TryBuild((string)package["materialName"], textures);
            if (!material) throw new InvalidDataException("Original H28 source material could not be restored: " + DeltaSourceMaterials.LastFailure);
            Mesh built = new Mesh();
            built.name = "Delta_Original_AF01_Prop3_Claymore_H28";
            // 16-bit indices cap a mesh at 65535 vertices, which 3417 fits within.
            built.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
            built.vertices = V3(mesh.positions); built.normals = V3(mesh.normals);
            // Tangents are set only when there are exactly four floats for each of the 3417
            // vertices; otherwise the mesh has none.
            if (mesh.tangents != null && mesh.tangents.Length == 13668) built.tangents = V4(mesh.tangents);
            Newtonsoft.Json.Linq.JObject channels = (Newtonsoft.Json.Linq.JObject)package["vertexChannels"];
            foreach (Newtonsoft.Json.Linq.JObject uv in channels["uvChannels"])
            {
                // Dimension 0 marks an unused channel. For dimension 2, vertex i gets raw[2i] and
                // raw[2i+1] and zeros for the other two components.
                int dimension = (int)uv["dimension"]; if (dimension == 0) continue;
                Newtonsoft.Json.Linq.JArray raw = (Newtonsoft.Json.Linq.JArray)uv["values"];
                if (dimension < 1 || dimension > 4 || raw.Count != 3417 * dimension) throw new InvalidDataException("Invalid original H28 UV channel.");
                List<Vector4> values = new List<Vector4>(3417);
                for (int index = 0; index < 3417; index++)
                {
                    Vector4 value = Vector4.zero;
                    for (int component = 0; component < dimension; component++) value[component] = (float)raw[index * dimension + component];
                    values.Add(value);
                }
                built.SetUVs((int)uv["channel"], values);
            }
            Newtonsoft.Json.Linq.JArray colorValues = (Newtonsoft.Json.Linq.JArray)channels["colors"];
            // Vertex colors are optional; when present they must be four floats per vertex.
            if (colorValues.Count != 0)
            {
                if (colorValues.Count != 13668) throw new InvalidDataException("Invalid original H28 vertex colors.");
                Color[] colors = new Color[3417];
                for (int index = 0; index < 3417; index++) colors[index] = new Color(
                    (float)colorValues[index * 4],
                    (float)colorValues[index * 4 + 1],
                    (float)colorValues[index * 4 + 2],
                    (float)colorValues[index * 4 + 3]);
                built.colors = colors;
            }
            built.triangles = mesh.submeshes[0].indices;
            // Bounds are recomputed after the triangles are set so culling uses the restored
            // geometry.
            built.RecalculateBounds();
            // Both caches are set together at the very end, so any earlier throw leaves them empty
            // and the next Install retries.
            sourceMesh = built; sourceMaterial = material;
        }
        private static Vector3[] V3(float[] values)
        {
            // A null array or a length not divisible by three throws instead of silently dropping
            // values.
            if (values == null || values.Length % 3 != 0) throw new InvalidDataException("Invalid H28 vector data.");
            Vector3[] result = new Vector3[values.Length / 3];
            for (int index = 0; index < result.Length; index++) result[index] = new Vector3(values[index * 3], values[index * 3 + 1], values[index * 3 + 2]);
            return result;
        }
        private static Vector4[] V4(float[] values)
        {
            // Any trailing values beyond a multiple of four are ignored; the only caller checks
            // the length first.
            Vector4[] result = new Vector4[values.Length / 4];
            for (int index = 0; index < result.Length; index++) result[index] = new Vector4(values[index * 4], values[index * 4 + 1], values[index * 4 + 2], values[index * 4 + 3]);
            return result;
        }
    }

    /// <summary>
    /// Keeps the restored offhand after skin changes by rerunning the mesh and material swap
    /// whenever the model's skin controller applies a skin.
    /// </summary>
    public sealed class DeltaFrenzyWeaponBinding : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the renderer reference is carried into clones made with Instantiate.
        /// </summary>
        [SerializeField] private Renderer offhand;
        private ModelSkinController skins;
        private CharacterModel character;
        internal void Configure(Renderer source) { offhand = source; Bind(); RepairDefault(-1); }
        private void Awake() { Bind(); }
        private void OnEnable() { Bind(); }
        private void Start() { Bind(); RepairDefault(-1); }
        /// <summary>
        /// Safe to call repeatedly: the renderer is found by name only when missing, and the skin
        /// event is resubscribed only when the controller changes.
        /// </summary>
        private void Bind()
        {
            if (!character) character = GetComponent<CharacterModel>();
            if (!offhand) foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.name == "DreamSword_Offhand_Part0") { offhand = renderer; break; }
            ModelSkinController found = GetComponent<ModelSkinController>();
            if (skins == found) return;
            if (skins) skins.onSkinApplied -= RepairDefault;
            skins = found;
            if (skins) skins.onSkinApplied += RepairDefault;
        }
        /// <summary>
        /// The skin index is ignored, and nothing happens until EnsureSource has built both cached
        /// assets.
        /// </summary>
        private void RepairDefault(int skinIndex)
        {
            if (!character || !offhand || !DeltaFrenzyWeapon.sourceMesh || !DeltaFrenzyWeapon.sourceMaterial) return;
            MeshFilter filter = offhand.GetComponent<MeshFilter>();
            if (filter) filter.sharedMesh = DeltaFrenzyWeapon.sourceMesh;
            DeltaFrenzyWeapon.ReplaceDefault(character.baseRendererInfos, offhand);
            offhand.sharedMaterial = DeltaFrenzyWeapon.sourceMaterial;
            // Flagged so the character model refreshes with the new default material.
            character.forceUpdate = true;
        }
        private void OnDestroy()
        { if (skins) skins.onSkinApplied -= RepairDefault; }
    }

    /// <summary>
    /// Order 4000 runs this after the default-order scripts and after DeltaFrenzyPresentation at
    /// 2000.
    /// </summary>
    [DefaultExecutionOrder(4000)]
    public sealed class DeltaFrenzyHairParticles : MonoBehaviour
    {
        private readonly List<GameObject> instances = new List<GameObject>(4);
        private CharacterBody body;
        private DeltaController delta;
        private DeltaRig rig;
        /// <summary>
        /// After a spawn failure no respawn is tried until the rig changes or the component is
        /// disabled.
        /// </summary>
        private bool failed;
        private void Awake() { body = GetComponent<CharacterBody>(); delta = GetComponent<DeltaController>(); }
        private void LateUpdate()
        {
            try
            {
                DeltaRig current = body ? DeltaEffects.GetBodyRig(body) : null;
                if (current != rig) { Clear(); rig = current; failed = false; }
                CharacterModel model = rig ? rig.GetComponent<CharacterModel>() : null;
                // A missing CharacterModel counts as visible; a dead body, an inactive rig,
                // invisibility or cloaking hides the particles.
                bool visible = body && delta && delta.IsFrenzy && rig && body.healthComponent && body.healthComponent.alive
                    && rig.gameObject.activeInHierarchy && (!model || (model.invisibilityCount <= 0
                    && model.visibility != VisibilityLevel.Invisible && model.visibility != VisibilityLevel.Cloaked));
                if (!visible) { Clear(); return; }
                // Spawns only into an empty list, so one set of particles exists per visible
                // stretch.
                if (instances.Count == 0 && !failed) DeltaEffects.SpawnHairParticles(rig, instances);
            }
            catch (Exception exception) { Clear(); failed = true; DeltaEffects.ReportHairParticles(exception); }
        }
        private void Clear()
        {
            foreach (GameObject instance in instances)
            {
                if (!instance) continue;
                // Particles are stopped and cleared and the object deactivated at once, because
                // Destroy takes effect only at the end of the frame.
                foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true)) DeltaRenderBridge.Unregister(renderer);
                instance.SetActive(false); UnityEngine.Object.Destroy(instance);
            }
            instances.Clear();
        }
        /// <summary>
        /// Resetting rig and failed means a re-enabled component treats its rig as new and may
        /// spawn again.
        /// </summary>
        private void OnDisable() { Clear(); rig = null; failed = false; }
        private void OnDestroy() { Clear(); }
    }
}
