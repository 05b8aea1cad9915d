/*
 * Pushes per-camera shader values onto registered renderers just before each camera renders, then
 * undoes them right after. Register subscribes BeforeCamera and AfterCamera to the camera render
 * events when the first renderer arrives. BeforeCamera writes into each renderer's property
 * blocks: a non-jittered view-projection matrix, the render size and, for the listed shaders that
 * lack them, white multiplier colours. It saves every prior block in a CameraFrame kept on a
 * stack. AfterCamera restores the newest frame for that camera and any frames pushed after it, so
 * nested camera renders unwind in order. Unregister and Shutdown restore everything and
 * unsubscribe.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace FendaVel {
    public static class DeltaRenderBridge {
        /// <summary>
        /// Prose record of which properties BeforeCamera and Apply write and which they leave
        /// alone.
        /// </summary>
        public const string CompatibilityLedger = "_MatrixNonJitteredVP: current camera GPU non-jittered projection * worldToCamera, with targetTexture-dependent GPU projection flip; _RtSize: actual scaled camera width/height and reciprocals (source PS reads xy); _EffectColor: neutral white only for audited Avatar/AvatarGS/Face shaders when absent from existing MPB/material. _AddLightColor: neutral white only for audited AvatarGS/DualFace source RGB multipliers when absent from existing MPB/material. This is a compatibility neutral multiplier, not a source default. _DITHERMATRIX/_GlobalOutlineScale/other light/weather globals are not synthesized: their absence has not been shown to make these source materials invisible.";
        /// <summary>
        /// The property block one renderer slot held before Apply overwrote it. MaterialIndex -1
        /// means the renderer-wide block; otherwise it is the per-material block at that index.
        /// </summary>
        private sealed class SavedBlock {
            internal Renderer Renderer;
            internal int MaterialIndex;
            internal MaterialPropertyBlock Before;
        }
        /// <summary>
        /// Every block changed during one camera render, in write order. RestoreFrom walks frames
        /// and blocks backwards, so when nested frames saved the same slot, the oldest saved state
        /// is written last.
        /// </summary>
        private sealed class CameraFrame {
            internal Camera Camera;
            internal readonly List<SavedBlock> Blocks = new List<SavedBlock>();
        }
        /// <summary>
        /// Property IDs are looked up once so the per-camera writes avoid string lookups.
        /// </summary>
        private static readonly int NonJitteredVP = Shader.PropertyToID("_MatrixNonJitteredVP");
        private static readonly int RtSize = Shader.PropertyToID("_RtSize");
        private static readonly int EffectColor = Shader.PropertyToID("_EffectColor");
        private static readonly int AddLightColor = Shader.PropertyToID("_AddLightColor");
        /// <summary>
        /// A set, so repeated Register calls for one renderer add nothing; its count decides when
        /// the camera handlers are removed.
        /// </summary>
        private static readonly HashSet<Renderer> registered = new HashSet<Renderer>();
        private static readonly List<CameraFrame> frames = new List<CameraFrame>();
        /// <summary>
        /// subscribed keeps the camera handlers from being added twice; reportedFailure limits the
        /// failure warning to the first occurrence.
        /// </summary>
        private static bool subscribed, reportedFailure;

        /// <summary>
        /// Ignores destroyed or already registered renderers. It reuses or adds a
        /// DeltaRenderBridgeLifetime on the renderer's object and passes the renderer to Track,
        /// then subscribes the camera handlers only on first use.
        /// </summary>
        public static void Register(Renderer renderer) {
            if (!renderer || !registered.Add(renderer)) return;
            DeltaRenderBridgeLifetime lifetime = renderer.GetComponent<DeltaRenderBridgeLifetime>();
            if (!lifetime) lifetime = renderer.gameObject.AddComponent<DeltaRenderBridgeLifetime>();
            lifetime.Track(renderer);
            if (subscribed) return;
            Camera.onPreRender += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            subscribed = true;
        }
        /// <summary>
        /// When the last renderer leaves, every pending frame is restored before unsubscribing, so
        /// no camera values stay on any renderer.
        /// </summary>
        public static void Unregister(Renderer renderer) {
            if (renderer == null) return;
            registered.Remove(renderer);
            if (registered.Count != 0) return;
            RestoreFrom(0);
            if (!subscribed) return;
            Camera.onPreRender -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            subscribed = false;
        }
        /// <summary>
        /// Restores and clears unconditionally, whatever the registered count.
        /// </summary>
        public static void Shutdown() {
            RestoreFrom(0);
            registered.Clear();
            if (!subscribed) return;
            Camera.onPreRender -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            subscribed = false;
        }
        /// <summary>
        /// Drops a renderer's saved blocks from every frame so a later restore never writes to it.
        /// Both loops run backwards so RemoveAt does not skip entries.
        /// </summary>
        internal static void Invalidate(Renderer renderer) {
            for (int frame = frames.Count - 1; frame >= 0; frame--)
                for (int block = frames[frame].Blocks.Count - 1; block >= 0; block--) if (frames[frame].Blocks[block].Renderer == renderer) frames[frame].Blocks.RemoveAt(block);
        }
        /// <summary>
        /// Adds the frame before the try, so a failure partway through can restore exactly the
        /// blocks this pass already changed.
        /// </summary>
        private static void BeforeCamera(Camera camera) {
            if (!camera || registered.Count == 0) return;
            var frame = new CameraFrame { Camera = camera };
            frames.Add(frame);
            try {
                // The second argument is true only when rendering into a texture, which lets Unity
                // apply that case's platform projection flip.
                Matrix4x4 projection = GL.GetGPUProjectionMatrix(camera.nonJitteredProjectionMatrix, camera.targetTexture != null);
                Matrix4x4 vp = projection * camera.worldToCameraMatrix;
                // Max(1, …) keeps the reciprocals finite. A 1920x1080 camera gives (1920, 1080,
                // ≈0.000521, ≈0.000926).
                float width = Mathf.Max(1, camera.scaledPixelWidth), height = Mathf.Max(1, camera.scaledPixelHeight);
                Vector4 size = new Vector4(width, height, 1f / width, 1f / height);
                foreach (Renderer renderer in registered) {
                    // Skips destroyed, disabled and inactive renderers, and those on layers the
                    // camera culls. For example, layer 8 is tested against bit 1<<8 = 256 of
                    // cullingMask.
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                    var materials = renderer.sharedMaterials;
                    bool neutralEffect = false, neutralLight = false;
                    // The renderer-wide flags are OR'd over all materials, so one listed shader
                    // anywhere enables the white fill for the whole-renderer block.
                    foreach (var material in materials) { neutralEffect |= AuditedEffectMultiplier(material); neutralLight |= AuditedLightMultiplier(material); }
                    // The renderer-wide block is always written. Per-material slots get their own
                    // copy only when they already hold a non-empty block; empty slots stay empty.
                    Apply(frame, renderer, -1, neutralEffect, neutralLight, materials, vp, size);
                    for (int i = 0; i < materials.Length; i++) {
                        var block = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(block, i);
                        if (!block.isEmpty) Apply(frame, renderer, i, AuditedEffectMultiplier(materials[i]), AuditedLightMultiplier(materials[i]), materials, vp, size);
                    }
                }
            } catch (Exception error) {
                // Restores what this pass wrote so far, then warns only once per static lifetime.
                RestoreFrom(frames.IndexOf(frame));
                if (!reportedFailure) { reportedFailure = true; Debug.LogWarning("[FendaVel] Source camera property bridge failed and restored its saved blocks: " + error.Message); }
            }
        }
        /// <summary>
        /// Reads the current block twice: one copy is kept untouched for restoring, the other is
        /// edited and written back. The saved copy is recorded before the write so a restore always
        /// covers it.
        /// </summary>
        private static void Apply(CameraFrame frame, Renderer renderer, int index, bool neutralEffect, bool neutralLight, Material[] materials, Matrix4x4 vp, Vector4 size) {
            var before = new MaterialPropertyBlock();
            var next = new MaterialPropertyBlock();
            if (index < 0) { renderer.GetPropertyBlock(before); renderer.GetPropertyBlock(next); }
            else { renderer.GetPropertyBlock(before, index); renderer.GetPropertyBlock(next, index); }
            frame.Blocks.Add(new SavedBlock { Renderer = renderer, MaterialIndex = index, Before = before });
            next.SetMatrix(NonJitteredVP, vp);
            next.SetVector(RtSize, size);
            // White is added only when neither the block nor a relevant material already defines
            // the colour, so existing values win. For the renderer-wide block (index -1), any
            // material declaring it counts.
            if (neutralEffect && !next.HasProperty(EffectColor) && !MaterialProvidesMultiplier(materials, index, EffectColor)) next.SetVector(EffectColor, Vector4.one);
            if (neutralLight && !next.HasProperty(AddLightColor) && !MaterialProvidesMultiplier(materials, index, AddLightColor)) next.SetVector(AddLightColor, Vector4.one);
            if (index < 0) renderer.SetPropertyBlock(next); else renderer.SetPropertyBlock(next, index);
        }
        /// <summary>
        /// True only for the three shader names below; a missing material or shader gives false.
        /// </summary>
        private static bool AuditedEffectMultiplier(Material material) {
            if (!material || !material.shader) return false;
            string shader = material.shader.name;
            return shader == "miHoYo/miHoYo_Character/Character_Common/Avatar" || shader == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" || shader == "miHoYo/miHoYo_Character/Character_Face/Face_Trans_BlackShadow";
        }
        /// <summary>
        /// Same test as AuditedEffectMultiplier over a different pair of shader names; AvatarGS is
        /// in both lists.
        /// </summary>
        private static bool AuditedLightMultiplier(Material material) {
            if (!material || !material.shader) return false;
            string shader = material.shader.name;
            return shader == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" || shader == "miHoYo/miHoYo_Character/Character_Common/Avatar_Alpha_Transparent(DualFace)";
        }
        /// <summary>
        /// A non-negative index checks only that material; -1 checks every material on the
        /// renderer.
        /// </summary>
        private static bool MaterialProvidesMultiplier(Material[] materials, int index, int property) {
            if (index >= 0) return materials[index] && materials[index].HasProperty(property);
            foreach (var material in materials) if (material && material.HasProperty(property)) return true;
            return false;
        }
        /// <summary>
        /// Finds the newest frame for this camera and restores it together with anything pushed
        /// after it. A camera that pushed no frame, for example because nothing was registered,
        /// changes nothing.
        /// </summary>
        private static void AfterCamera(Camera camera) {
            for (int index = frames.Count - 1; index >= 0; index--) if (frames[index].Camera == camera) { RestoreFrom(index); return; }
        }
        /// <summary>
        /// A negative index, such as a failed IndexOf, does nothing. Frames are removed even when
        /// their renderer is gone.
        /// </summary>
        private static void RestoreFrom(int index) {
            if (index < 0) return;
            for (int frame = frames.Count - 1; frame >= index; frame--) {
                for (int block = frames[frame].Blocks.Count - 1; block >= 0; block--) {
                    var saved = frames[frame].Blocks[block];
                    if (saved.Renderer) {
                        // An empty saved block is written back as null, which clears the slot
                        // instead of storing an empty block.
                        var restore = saved.Before.isEmpty ? null : saved.Before;
                        if (saved.MaterialIndex < 0) saved.Renderer.SetPropertyBlock(restore); else saved.Renderer.SetPropertyBlock(restore, saved.MaterialIndex);
                    }
                }
                frames.RemoveAt(frame);
            }
        }
    }
}
