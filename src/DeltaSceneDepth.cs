/*
 * Adds a depth-only pre-pass for registered character renderers on deferred cameras. A hook on
 * CharacterModel.OnSceneCameraPreRender runs the original method first. Build then narrows the
 * registered renderers to visible, single-material ones with accepted shaders, and records one
 * command buffer per camera at BeforeGBuffer that draws them with the built-in depth-normals
 * shader. The static sets and scratch lists are shared by all cameras and reused on every call.
 * Buffers are dropped when a camera stops being deferred, has no candidates, throws or is
 * destroyed, and all are released when the last renderer unregisters or Shutdown runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace FendaVel
{
    internal static class DeltaSceneDepth
    {
        const string DepthShaderName = "Hidden/Internal-DepthNormalsTexture";
        /// <summary>
        /// Filled through Register; destroyed entries are pruned during Build.
        /// </summary>
        static readonly HashSet<Renderer> registered = new HashSet<Renderer>();
        /// <summary>
        /// One buffer per camera, attached at BeforeGBuffer; an entry can outlive its camera until
        /// Build or a release pass removes it.
        /// </summary>
        static readonly Dictionary<Camera, CommandBuffer> buffers = new Dictionary<Camera, CommandBuffer>();
        /// <summary>
        /// Scratch lists reused by every Build call and cleared after each use.
        /// </summary>
        static readonly List<Renderer> candidates = new List<Renderer>();
        static readonly List<Renderer> deadRenderers = new List<Renderer>();
        static readonly List<Camera> deadCameras = new List<Camera>();
        static readonly List<Material> materials = new List<Material>(4);
        static readonly MaterialPropertyBlock opacityBlock = new MaterialPropertyBlock();
        static readonly int Opaqueness = Shader.PropertyToID("_Opaqueness");
        static Material depthMaterial;
        static bool initialized;
        /// <summary>
        /// Shared by the exception handler and EnsureMaterial, so only the first failure of either
        /// kind is logged until Shutdown resets it.
        /// </summary>
        static bool reportedFailure;
        /// <summary>
        /// Makes the shader lookup run once; a failed lookup is not retried until Shutdown clears
        /// this flag.
        /// </summary>
        static bool materialAttempted;

        internal static void Init()
        {
            // Prevents subscribing the hook twice.
            if (initialized) return;
            initialized = true;
            On.RoR2.CharacterModel.OnSceneCameraPreRender += AfterNativeModels;
        }

        internal static void Register(Renderer renderer)
        {
            // Null or destroyed renderers are not added.
            if (renderer) registered.Add(renderer);
        }

        internal static void Unregister(Renderer renderer)
        {
            // ReferenceEquals instead of Unity's overloaded null check, so a renderer that is
            // already destroyed can still be removed from the set.
            if (ReferenceEquals(renderer, null)) return;
            registered.Remove(renderer);
            // With nothing registered, every camera's buffer is detached and released.
            if (registered.Count == 0) ReleaseBuffers();
        }

        static void AfterNativeModels(On.RoR2.CharacterModel.orig_OnSceneCameraPreRender orig, SceneCamera sceneCamera)
        {
            // The native method always runs, even when the checks below end the hook early.
            orig(sceneCamera);
            // The initialized check also stops work once Shutdown has run.
            if (!initialized || !sceneCamera || !sceneCamera.camera) return;
            Camera camera = sceneCamera.camera;
            try
            {
                Build(camera);
            }
            catch (Exception ex)
            {
                // The camera loses its buffer and the scratch lists are emptied, so half-filled
                // lists are not carried over; the next pre-render calls Build again.
                RemoveBuffer(camera);
                candidates.Clear();
                materials.Clear();
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    Debug.LogWarning("[FendaVel] Original-model scene depth bridge disabled for this camera: " + ex.Message);
                }
            }
        }

        static void Build(Camera camera)
        {
            // Only deferred cameras get the pre-pass; on any other path, a buffer left from an
            // earlier frame is taken off.
            if (camera.actualRenderingPath != RenderingPath.DeferredShading)
            {
                RemoveBuffer(camera);
                return;
            }
            // Destroyed cameras are gathered first, because removing from buffers while
            // enumerating it would throw.
            deadCameras.Clear();
            foreach (KeyValuePair<Camera, CommandBuffer> pair in buffers)
                if (!pair.Key) deadCameras.Add(pair.Key);
            foreach (Camera dead in deadCameras) RemoveBuffer(dead);
            deadCameras.Clear();
            candidates.Clear();
            deadRenderers.Clear();
            foreach (Renderer renderer in registered)
            {
                // Destroyed renderers are queued and removed after the loop for the same reason.
                if (!renderer) { deadRenderers.Add(renderer); continue; }
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.forceRenderingOff) continue;
                // Skips layers the camera does not draw; for example, layer 8 tests bit 256 of the
                // mask.
                if ((camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                // Only renderers under a DeltaRig whose CharacterModel is Visible or Revealed
                // qualify.
                DeltaRig rig = renderer.GetComponentInParent<DeltaRig>();
                CharacterModel model = rig ? rig.GetComponent<CharacterModel>() : null;
                if (!model || (model.visibility != VisibilityLevel.Visible && model.visibility != VisibilityLevel.Revealed)) continue;
                renderer.GetSharedMaterials(materials);
                // Renderers with no shared material or with more than one are never drawn here.
                bool solid = materials.Count == 1 && IsSolidSource(renderer, materials[0]);
                materials.Clear();
                if (solid) candidates.Add(renderer);
            }
            foreach (Renderer renderer in deadRenderers) registered.Remove(renderer);
            deadRenderers.Clear();
            if (candidates.Count == 0) { RemoveBuffer(camera); return; }
            // If the depth material cannot be made, this camera's buffer is dropped and its color
            // passes stay as they are.
            if (!EnsureMaterial()) { RemoveBuffer(camera); candidates.Clear(); return; }

            CommandBuffer buffer;
            if (!buffers.TryGetValue(camera, out buffer))
            {
                buffer = new CommandBuffer();
                buffer.name = "Delta source solid scene depth";
                camera.AddCommandBuffer(CameraEvent.BeforeGBuffer, buffer);
                buffers.Add(camera, buffer);
            }
            // The buffer is re-recorded every pre-render, so its draws always match this frame's
            // candidates.
            buffer.Clear();
            // Binds no color target and the camera target for depth, so the draws below fill only
            // depth before the G-buffer pass.
            buffer.SetRenderTarget(
                new RenderTargetIdentifier(BuiltinRenderTextureType.None),
                new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
            foreach (Renderer renderer in candidates)
            {
                // Skinned renderers supply their own mesh; other renderers read a MeshFilter on
                // the same object. A renderer without a mesh is skipped.
                Mesh mesh = null;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned) mesh = skinned.sharedMesh;
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter) mesh = filter.sharedMesh;
                }
                if (!mesh) continue;
                // Every submesh is drawn with pass 0 of the depth material, whatever material it
                // uses in color.
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    buffer.DrawRenderer(renderer, depthMaterial, submesh, 0);
            }
            candidates.Clear();
        }

        /// <summary>
        /// Accepts a renderer only for an exact match on one of the listed shader names.
        /// </summary>
        static bool IsSolidSource(Renderer renderer, Material material)
        {
            if (!material || !material.shader) return false;
            string name = material.shader.name;
            if (name == "miHoYo/miHoYo_Character/Character_Face/Face_Trans_BlackShadow")
            {
                // The face shader qualifies only if _Opaqueness is at least 0.9999 on the
                // material, in the renderer's block and in the block for material index 0. For
                // example, material 1.0 with a block value of 0.5 is rejected.
                if (!material.HasProperty(Opaqueness) || material.GetFloat(Opaqueness) < 0.9999f) return false;
                opacityBlock.Clear();
                // A block that lacks the property leaves the material's value in force.
                renderer.GetPropertyBlock(opacityBlock);
                if (opacityBlock.HasProperty(Opaqueness) && opacityBlock.GetFloat(Opaqueness) < 0.9999f) return false;
                opacityBlock.Clear();
                renderer.GetPropertyBlock(opacityBlock, 0);
                bool ok = !opacityBlock.HasProperty(Opaqueness) || opacityBlock.GetFloat(Opaqueness) >= 0.9999f;
                opacityBlock.Clear();
                return ok;
            }
            return name == "miHoYo/miHoYo_Character/Character_Common/Avatar"
                || name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS"
                || name == "miHoYo/miHoYo_Character/Character_Prop/Prop_Outline"
                || name == "miHoYo/miHoYo_Character/Character_Prop/Prop_Outline (Complex)";
        }

        /// <summary>
        /// Creates the depth material at most once per Init/Shutdown cycle; later calls return the
        /// cached result or the stored failure.
        /// </summary>
        static bool EnsureMaterial()
        {
            if (depthMaterial) return true;
            if (materialAttempted) return false;
            materialAttempted = true;
            Shader shader = null;
            string source = "GraphicsSettings.DepthNormals";
            string lookupFailure = null;
            try
            {
                // First source is the custom DepthNormals shader from graphics settings.
                shader = GraphicsSettings.GetCustomShader(BuiltinShaderType.DepthNormals);
            }
            catch (Exception ex)
            {
                lookupFailure = ex.Message;
            }
            if (!IsDepthShader(shader))
            {
                // Fallback finds a public static FindBuiltin(string) by reflection; if no such
                // method exists, shader stays null.
                source = "Shader.FindBuiltin";
                try
                {
                    MethodInfo find = typeof(Shader).GetMethod("FindBuiltin", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                    shader = find == null ? null : find.Invoke(null, new object[] { DepthShaderName }) as Shader;
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps the exception that Invoke wraps around the target's
                    // own failure.
                    lookupFailure = ex.GetBaseException().Message;
                }
            }
            if (!IsDepthShader(shader))
            {
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    Debug.LogWarning("[FendaVel] Native opaque depth shader unavailable after one built-in lookup; original color materials retained." + (string.IsNullOrEmpty(lookupFailure) ? string.Empty : " " + lookupFailure));
                }
                return false;
            }
            depthMaterial = new Material(shader);
            depthMaterial.name = "Delta native solid depth only";
            // HideAndDontSave keeps the material out of the hierarchy and scene saves; Shutdown
            // destroys it explicitly.
            depthMaterial.hideFlags = HideFlags.HideAndDontSave;
            CorePlugin.LogInfo("Delta native solid-depth material loaded via " + source + ": " + shader.name + "; source color passes retained.");
            return true;
        }

        static bool IsDepthShader(Shader shader)
        {
            // A shader counts only if its name matches exactly, it is supported here and it has at
            // least one pass, since draws use pass 0.
            return shader && shader.name == DepthShaderName && shader.isSupported && shader.passCount > 0;
        }

        static void RemoveBuffer(Camera camera)
        {
            CommandBuffer buffer;
            // A destroyed camera is still a valid dictionary key, so it is detached only while
            // alive but is always removed and its buffer released.
            if (ReferenceEquals(camera, null) || !buffers.TryGetValue(camera, out buffer)) return;
            if (camera) camera.RemoveCommandBuffer(CameraEvent.BeforeGBuffer, buffer);
            buffers.Remove(camera);
            buffer.Release();
        }

        static void ReleaseBuffers()
        {
            foreach (KeyValuePair<Camera, CommandBuffer> pair in buffers)
            {
                if (pair.Key) pair.Key.RemoveCommandBuffer(CameraEvent.BeforeGBuffer, pair.Value);
                pair.Value.Release();
            }
            buffers.Clear();
        }

        internal static void Shutdown()
        {
            // Unhooks only if Init ran; resetting the flags below lets a later Init retry the
            // material lookup and log failures again.
            if (initialized) On.RoR2.CharacterModel.OnSceneCameraPreRender -= AfterNativeModels;
            initialized = false;
            ReleaseBuffers();
            registered.Clear();
            candidates.Clear();
            deadRenderers.Clear();
            deadCameras.Clear();
            materials.Clear();
            opacityBlock.Clear();
            if (depthMaterial) UnityEngine.Object.Destroy(depthMaterial);
            depthMaterial = null;
            reportedFailure = false;
            materialAttempted = false;
        }
    }
}
