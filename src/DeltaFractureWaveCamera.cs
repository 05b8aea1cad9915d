/*
 * Gives the particle renderers under one object private copies of materials that use a specific
 * VFX shader, and before each render of one camera writes that camera's values into them. Bind
 * clones the materials, swaps them into the renderers and subscribes to Camera.onPreRender.
 * BeforeCamera writes the inverse view-projection matrix and the depth texel sizes into every
 * copy, and OnDestroy unsubscribes and destroys the copies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FendaVel {
public sealed class DeltaFractureWaveCamera : MonoBehaviour {
    private readonly List<Material> ownedMaterials = new List<Material>();
    private Camera ownerCamera;
    private bool bound;

    /// <summary>
    /// Renderers that share a material get one shared copy through the dictionary, and only
    /// materials with the matching shader are replaced.
    /// </summary>
    internal void Bind(Camera camera) {
        ownerCamera = camera;
        // Clone the observed game material before its first render. This cannot affect other
        // transition renderers even though they originate from the same action prefab.
        Dictionary<Material, Material> clones = new Dictionary<Material, Material>();
        foreach (ParticleSystemRenderer renderer in GetComponentsInChildren<ParticleSystemRenderer>(true)) {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) {
                Material shared = materials[i];
                if (!shared || !shared.shader || shared.shader.name != "miHoYo/miHoYo_VFX/VFX_Common") continue;
                Material owned;
                if (!clones.TryGetValue(shared, out owned)) {
                    owned = new Material(shared);
                    // HideAndDontSave keeps the copies out of scenes and saves, so OnDestroy must
                    // destroy them.
                    owned.name = shared.name + " (Delta wave camera)"; owned.hideFlags = HideFlags.HideAndDontSave;
                    clones.Add(shared, owned); ownedMaterials.Add(owned);
                }
                materials[i] = owned;
            }
            renderer.sharedMaterials = materials;
        }
        Camera.onPreRender += BeforeCamera; bound = true;
    }

    private void BeforeCamera(Camera camera) {
        // Other cameras are ignored, so values for the bound camera are never overwritten.
        if (!camera || camera != ownerCamera) return;
        Matrix4x4 gpu = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
        Matrix4x4 inverse = (gpu * camera.worldToCameraMatrix).inverse;
        // Sizes are at least 1 to avoid dividing by zero. Example: 1920×1080 gives (1/1920,
        // 1/1080, 1920, 1080).
        float width = Mathf.Max(1, camera.scaledPixelWidth), height = Mathf.Max(1, camera.scaledPixelHeight);
        Vector4 texel = new Vector4(1f / width, 1f / height, width, height);
        foreach (Material material in ownedMaterials) {
            if (!material) continue;
            material.SetMatrix("_InvVP", inverse);
            material.SetVector("_CameraDepthTexture_TexelSize", texel);
            material.SetVector("_CustomDepthTexture_TexelSize", texel);
        }
    }

    private void OnDestroy() {
        // Unsubscribes only if Bind subscribed.
        if (bound) Camera.onPreRender -= BeforeCamera;
        foreach (Material material in ownedMaterials) if (material) Destroy(material);
        ownedMaterials.Clear(); ownerCamera = null;
    }
}
}
