/*
 * Pushes per-camera shader values into the property blocks of registered renderers just before
 * each camera draws, then puts their earlier blocks back afterwards. Register adds a renderer,
 * attaches a DeltaRenderBridgeLifetime that unregisters it on destroy, and hooks
 * Camera.onPreRender and onPostRender once for the whole set. BeforeCamera pushes a CameraFrame
 * onto a stack that all cameras share and records each block before overwriting it. AfterCamera
 * and RestoreFrom unwind that stack newest-first, so a camera that renders inside another camera's
 * render is undone before it. When the last renderer is unregistered, or Shutdown runs, everything
 * is restored and the events are unhooked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FendaVel
{
    /// <summary>Exposes only audited Delta matrix/size globals from active camera/renderer events.</summary>
    public static class DeltaRenderBridge
    {
        public const string CompatibilityLedger = "_MatrixNonJitteredVP: current camera GPU non-jittered projection * worldToCamera, with targetTexture-dependent GPU projection flip; _RtSize: actual scaled camera width/height and reciprocals (source PS reads xy); _EffectColor: neutral white only for audited Avatar/AvatarGS/Face shaders when absent from existing MPB/material. _AddLightColor: neutral white only for audited AvatarGS/DualFace source RGB multipliers when absent from existing MPB/material. This is a compatibility neutral multiplier, not a source default. _DITHERMATRIX/_GlobalOutlineScale/other light/weather globals are not synthesized: their absence has not been shown to make these source materials invisible.";
        /// <summary>
        /// Property IDs are resolved once, so the per-camera writes avoid string lookups.
        /// </summary>
        private static readonly int NonJitteredVP = Shader.PropertyToID("_MatrixNonJitteredVP");
        private static readonly int RtSize = Shader.PropertyToID("_RtSize");
        private static readonly int EffectColor = Shader.PropertyToID("_EffectColor");
        private static readonly int AddLightColor = Shader.PropertyToID("_AddLightColor");
        /// <summary>
        /// The HashSet makes Register idempotent, so a renderer gets one lifetime Track call and
        /// one set of writes per camera.
        /// </summary>
        private static readonly HashSet<Renderer> registered = new HashSet<Renderer>();
        /// <summary>
        /// Frames for cameras currently mid-render, oldest first; a frame is pushed in BeforeCamera
        /// and popped, together with every frame above it, in RestoreFrom.
        /// </summary>
        private static readonly List<CameraFrame> frames = new List<CameraFrame>();
        /// <summary>
        /// subscribed records whether both camera events are hooked; reportedFailure limits the
        /// warning to the first failure for as long as the static state lives.
        /// </summary>
        private static bool subscribed, reportedFailure;
        /// <summary>
        /// Before is the block as it was before this bridge wrote to it; MaterialIndex -1 means the
        /// renderer-wide block, any other value the per-material block at that slot.
        /// </summary>
        private sealed class SavedBlock { internal Renderer Renderer; internal int MaterialIndex; internal MaterialPropertyBlock Before; }
        private sealed class CameraFrame { internal Camera Camera; internal readonly List<SavedBlock> Blocks = new List<SavedBlock>(); }

        public static void Register(Renderer renderer)
        {
            // A null or destroyed renderer, or one already in the set, returns here, so the
            // lifetime component and the event hooks are set up only on the first add.
            if (!renderer || !registered.Add(renderer)) return;
            DeltaSceneDepth.Register(renderer);
            var lifetime = renderer.GetComponent<DeltaRenderBridgeLifetime>();
            if (!lifetime) lifetime = renderer.gameObject.AddComponent<DeltaRenderBridgeLifetime>();
            lifetime.Track(renderer);
            if (subscribed) return;
            Camera.onPreRender += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            subscribed = true;
        }

        public static void Unregister(Renderer renderer)
        {
            // ReferenceEquals rather than Unity's overloaded null test, so a renderer that is
            // already destroyed still reaches Remove and its stale entry leaves the set.
            if (ReferenceEquals(renderer, null)) return;
            registered.Remove(renderer);
            DeltaSceneDepth.Unregister(renderer);
            // Blocks are restored and events unhooked only once the set is empty; RestoreFrom(0)
            // writes back every block still saved by cameras that are mid-render.
            if (registered.Count != 0) return;
            RestoreFrom(0);
            if (!subscribed) return;
            Camera.onPreRender -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            subscribed = false;
        }

        /// <summary>
        /// Same teardown as the last Unregister, but unconditional; the lifetime components stay
        /// attached, so a later OnEnable registers their renderers again.
        /// </summary>
        public static void Shutdown()
        {
            RestoreFrom(0);
            registered.Clear();
            if (!subscribed) return;
            Camera.onPreRender -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            subscribed = false;
        }

        internal static void Invalidate(Renderer renderer)
        {
            // Drops this renderer's saved entries from every frame without writing them back, so
            // RestoreFrom will no longer restore those captured blocks; iterating backwards keeps
            // RemoveAt from skipping entries.
            for (int f = frames.Count - 1; f >= 0; f--) for (int b = frames[f].Blocks.Count - 1; b >= 0; b--) if (frames[f].Blocks[b].Renderer == renderer) frames[f].Blocks.RemoveAt(b);
        }

        internal static void RefreshInvalidated(Renderer renderer)
        {
            // Reapplies the values of every frame still open, oldest first, and captures fresh
            // before-blocks; frames whose camera is destroyed are skipped.
            if (!renderer || !registered.Contains(renderer)) return;
            foreach (var frame in frames) if (frame.Camera) ApplyForCamera(frame, renderer);
        }

        private static void BeforeCamera(Camera camera)
        {
            // The frame is pushed before the try block so that the catch can find it and unwind
            // it.
            if (!camera || registered.Count == 0) return;
            var current = new CameraFrame { Camera = camera };
            frames.Add(current);
            try
            {
                // The second argument tells GetGPUProjectionMatrix whether the camera draws into a
                // render texture, which changes the vertical flip on some graphics APIs.
                Matrix4x4 projection = GL.GetGPUProjectionMatrix(camera.nonJitteredProjectionMatrix, camera.targetTexture != null);
                Matrix4x4 vp = projection * camera.worldToCameraMatrix;
                // Clamping to 1 keeps the reciprocals finite; for example, a 1920 by 1080 camera
                // gives (1920, 1080, 1/1920, 1/1080).
                float w = Mathf.Max(1, camera.scaledPixelWidth), h = Mathf.Max(1, camera.scaledPixelHeight);
                var size = new Vector4(w, h, 1f / w, 1f / h);
                foreach (var renderer in registered)
                {
                    // Renderers that are disabled, inactive or on a culled layer get nothing; for
                    // example, layer 8 needs bit 256 set in cullingMask.
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                    // When DeltaMaterialGuard.BeforeCamera returns true, older open frames reapply
                    // their values to this renderer first, in stack order, so their saved blocks
                    // lie below this frame's; the loop stops at the current frame.
                    if (DeltaMaterialGuard.BeforeCamera(renderer)) foreach (var earlier in frames)
                        {
                            if (ReferenceEquals(earlier, current)) break;
                            if (earlier.Camera) ApplyForCamera(earlier, renderer);
                        }
                    ApplyForCamera(current, renderer, vp, size);
                }
            }
            catch (Exception error)
            {
                // Restores this frame and any frame pushed above it, so renderers go back to how
                // they were before this camera.
                RestoreFrom(frames.IndexOf(current));
                if (!reportedFailure) { reportedFailure = true; Debug.LogWarning("[FendaVel] Source camera property bridge failed and restored its saved blocks: " + error.Message); }
            }
        }

        /// <summary>
        /// Rebuilds the matrix and size from the frame's own camera, the same way BeforeCamera
        /// does, so an older frame can be reapplied.
        /// </summary>
        private static void ApplyForCamera(CameraFrame frame, Renderer renderer)
        {
            var camera = frame.Camera;
            Matrix4x4 projection = GL.GetGPUProjectionMatrix(camera.nonJitteredProjectionMatrix, camera.targetTexture != null);
            Matrix4x4 vp = projection * camera.worldToCameraMatrix;
            float w = Mathf.Max(1, camera.scaledPixelWidth), h = Mathf.Max(1, camera.scaledPixelHeight);
            ApplyForCamera(frame, renderer, vp, new Vector4(w, h, 1f / w, 1f / h));
        }

        private static void ApplyForCamera(CameraFrame frame, Renderer renderer, Matrix4x4 vp, Vector4 size)
        {
            var camera = frame.Camera;
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) return;
            Material[] materials = renderer.sharedMaterials;
            bool neutralEffect = false;
            bool neutralLight = false;
            // The renderer-wide block reaches every material, so its flags are true if any shared
            // material uses a listed shader.
            foreach (var material in materials)
            {
                neutralEffect |= AuditedEffectMultiplier(material);
                neutralLight |= AuditedLightMultiplier(material);
            }
            Apply(frame, renderer, -1, neutralEffect, neutralLight, materials, vp, size);
            for (int i = 0; i < materials.Length; i++)
            {
                // Only slots that already carry a per-material block are written, using that
                // slot's own material for the flags; slots without one take the renderer-wide
                // values written above.
                var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block, i);
                if (!block.isEmpty) Apply(frame, renderer, i, AuditedEffectMultiplier(materials[i]), AuditedLightMultiplier(materials[i]), materials, vp, size);
            }
        }

        private static void Apply(CameraFrame frame, Renderer renderer, int index, bool neutralEffect, bool neutralLight, Material[] materials, Matrix4x4 vp, Vector4 size)
        {
            // before keeps the untouched block for restoring; after starts as a copy of the same
            // block, so existing values survive next to the camera values.
            var before = new MaterialPropertyBlock(); var after = new MaterialPropertyBlock();
            if (index < 0) { renderer.GetPropertyBlock(before); renderer.GetPropertyBlock(after); }
            else { renderer.GetPropertyBlock(before, index); renderer.GetPropertyBlock(after, index); }
            // The entry is recorded before any write, so a failure further down still leaves a
            // block to restore.
            frame.Blocks.Add(new SavedBlock { Renderer = renderer, MaterialIndex = index, Before = before });
            after.SetMatrix(NonJitteredVP, vp);
            after.SetVector(RtSize, size);
            // White is added only when neither the existing block nor the relevant material
            // defines the colour, so an existing value is never replaced.
            if (neutralEffect && !after.HasProperty(EffectColor) && !MaterialProvidesMultiplier(materials, index, EffectColor)) after.SetVector(EffectColor, Vector4.one);
            if (neutralLight && !after.HasProperty(AddLightColor) && !MaterialProvidesMultiplier(materials, index, AddLightColor)) after.SetVector(AddLightColor, Vector4.one);
            if (index < 0) renderer.SetPropertyBlock(after); else renderer.SetPropertyBlock(after, index);
        }

        /// <summary>
        /// Matches the exact shader name; a null material or a missing shader counts as no match.
        /// </summary>
        private static bool AuditedEffectMultiplier(Material material)
        {
            if (!material || !material.shader) return false;
            string name = material.shader.name;
            return name == "miHoYo/miHoYo_Character/Character_Common/Avatar" || name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" || name == "miHoYo/miHoYo_Character/Character_Face/Face_Trans_BlackShadow";
        }

        private static bool AuditedLightMultiplier(Material material)
        {
            if (!material || !material.shader) return false;
            string name = material.shader.name;
            return name == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" || name == "miHoYo/miHoYo_Character/Character_Common/Avatar_Alpha_Transparent(DualFace)";
        }

        /// <summary>
        /// For a slot, only that slot's material is asked; for the renderer-wide block (index below
        /// 0), any shared material that declares the property is enough.
        /// </summary>
        private static bool MaterialProvidesMultiplier(Material[] materials, int index, int property)
        {
            if (index >= 0) return materials[index] && materials[index].HasProperty(property);
            foreach (var material in materials) if (material && material.HasProperty(property)) return true;
            return false;
        }

        private static void AfterCamera(Camera camera)
        {
            // Restores the newest frame for this camera along with every frame pushed after it. A
            // camera with no frame, such as one that rendered while nothing was registered, does
            // nothing.
            for (int i = frames.Count - 1; i >= 0; i--) if (frames[i].Camera == camera) { RestoreFrom(i); return; }
        }

        private static void RestoreFrom(int index)
        {
            // IndexOf gives -1 when the frame has already been removed.
            if (index < 0) return;
            // Frames and blocks are undone newest-first, so the oldest captured block is written
            // last and the renderer ends as it was before the earliest frame.
            for (int f = frames.Count - 1; f >= index; f--)
            {
                var frame = frames[f];
                for (int i = frame.Blocks.Count - 1; i >= 0; i--)
                {
                    var saved = frame.Blocks[i];
                    if (!saved.Renderer) continue;
                    // An empty captured block is restored as null, which clears the renderer's
                    // block instead of setting an empty one.
                    var block = saved.Before.isEmpty ? null : saved.Before;
                    if (saved.MaterialIndex < 0) saved.Renderer.SetPropertyBlock(block); else saved.Renderer.SetPropertyBlock(block, saved.MaterialIndex);
                }
                frames.RemoveAt(f);
            }
        }
    }

    /// <summary>Releases camera-global renderer registrations when its object or renderers are destroyed.</summary>
    public sealed class DeltaRenderBridgeLifetime : MonoBehaviour
    {
        /// <summary>
        /// Holds the renderers handed over by Register's Track call; OnDestroy unregisters exactly
        /// these.
        /// </summary>
        private readonly HashSet<Renderer> renderers = new HashSet<Renderer>();
        /// <summary>
        /// Registers every renderer on the object each time the component is enabled; Register
        /// ignores repeats.
        /// </summary>
        private void OnEnable() { foreach (var renderer in GetComponents<Renderer>()) DeltaRenderBridge.Register(renderer); }
        internal void Track(Renderer renderer) { renderers.Add(renderer); }
        private void OnDestroy() { foreach (var renderer in renderers) DeltaRenderBridge.Unregister(renderer); renderers.Clear(); }
    }
}
