/*
 * Takes over the renderer material update for models that carry a DeltaRig and use miHoYo shaders.
 * While such a model is visible, each renderer gets exactly one material: the source itself, a
 * cached copy moved to a later render queue (opaque Avatar shaders), or a copy with a darkened
 * _Color (models without a body). When a DeltaController body leaves a zipline seat, its renderers
 * have their property blocks cleared and their surfaces reapplied. Init installs both handlers
 * once, and Shutdown removes them and destroys the copies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using R2 = global::RoR2;

namespace FendaVel;

internal static class DeltaBodyRendering
{
    /// <summary>
    /// Stops Init from subscribing twice; Shutdown resets it so a later Init can subscribe again.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Limits the zipline-exit failure warning to one per Init/Shutdown cycle.
    /// </summary>
    private static bool reportedTransitFailure;
    /// <summary>
    /// Shared buffer for GetSharedMaterials; each use clears it right away, the catch path
    /// included, so no Material references stay in it.
    /// </summary>
    private static readonly List<Material> scratch = new(8);
    /// <summary>
    /// Reused one-element arrays, one per surface, so assigning sharedMaterials does not allocate a
    /// new array on every update.
    /// </summary>
    private static readonly Dictionary<Material, Material[]> singleMaterials = new();
    private static readonly Dictionary<Material, Material> afterFogMaterials = new();
    private static readonly Dictionary<Material, Material> displayMaterials = new();
    /// <summary>
    /// Multiplies the RGB of _Color on display copies; alpha is left unchanged.
    /// </summary>
    private const float SelectionExposure = 0.65f;

    internal static void Init()
    {
        if (initialized)
            return;
        initialized = true;
        On.RoR2.CharacterModel.UpdateRendererMaterials += UpdateRendererMaterials;
        R2.VehicleSeat.onPassengerExitGlobal += OnPassengerExit;
    }

    private static void UpdateRendererMaterials(On.RoR2.CharacterModel.orig_UpdateRendererMaterials orig,
        R2.CharacterModel self, Renderer renderer, Material defaultMaterial, bool ignoreOverlays)
    {
        // Unmatched cases fall back to the original method; for matching renderers the original is
        // not called at all.
        if (!self || !renderer || !defaultMaterial || !defaultMaterial.shader ||
            !defaultMaterial.shader.name.StartsWith("miHoYo/", StringComparison.Ordinal) ||
            !self.GetComponent<DeltaRig>() || (self.visibility != R2.VisibilityLevel.Visible &&
                                               self.visibility != R2.VisibilityLevel.AllParts))
        {
            orig(self, renderer, defaultMaterial, ignoreOverlays);
            return;
        }
        // display is true when the model has no CharacterBody.
        var surface = Surface(defaultMaterial, !self.body);
        SetSurface(renderer, surface);
    }

    private static void SetSurface(Renderer renderer, Material surface)
    {
        renderer.GetSharedMaterials(scratch);
        bool current = scratch.Count == 1 && ReferenceEquals(scratch[0], surface);
        scratch.Clear();
        if (current)
            return;
        // The cached array is rebuilt if it is missing or its single entry is no longer this
        // surface.
        if (!singleMaterials.TryGetValue(surface, out var materials) || materials == null ||
            materials.Length != 1 || !ReferenceEquals(materials[0], surface))
        {
            materials = new Material[] { surface };
            singleMaterials[surface] = materials;
        }
        renderer.sharedMaterials = materials;
    }

    private static bool DisplaySurface(Material source)
    {
        var shader = source.shader.name;
        return shader == "miHoYo/miHoYo_Character/Character_Common/Avatar" ||
               shader == "miHoYo/miHoYo_Character/Character_Common/AvatarGS" ||
               shader == "miHoYo/miHoYo_Character/Character_Face/Face_Trans_BlackShadow" ||
               shader == "miHoYo/miHoYo_Character/Character_Common/Face Part" ||
               shader == "miHoYo/miHoYo_Character/Character_Common/Avatar_Alpha_Transparent(DualFace)";
    }

    private static Material Surface(Material source, bool display)
    {
        string shader = source.shader.name;
        // Example: an Avatar material at queue 2000 qualifies; the same shader at queue 3000, or
        // any other shader, does not.
        bool fog = source.renderQueue <= 2500 &&
                   (shader == "miHoYo/miHoYo_Character/Character_Common/Avatar" ||
                    shader == "miHoYo/miHoYo_Character/Character_Common/AvatarGS");
        bool selected = display && DisplaySurface(source) && source.HasProperty("_Color");
        if (!fog && !selected)
            return source;
        // One source can have a copy in each cache; a display copy also gets the queue change when
        // the fog test holds.
        var cache = display ? displayMaterials : afterFogMaterials;
        // The Unity truth test treats a destroyed cached copy as a miss, so a fresh copy replaces
        // it.
        if (cache.TryGetValue(source, out var material) && material)
            return material;
        material = new Material(source);
        material.name = source.name + (display ? " (RoR2 selection)" : " (RoR2 after fog)");
        if (fog)
            material.renderQueue = shader == "miHoYo/miHoYo_Character/Character_Common/AvatarGS"
                ? 2997 : 2998;
        if (selected)
        {
            Color input = source.GetColor("_Color");
            material.SetColor("_Color", new Color(input.r * SelectionExposure,
                input.g * SelectionExposure, input.b * SelectionExposure, input.a));
        }
        cache[source] = material;
        CorePlugin.LogInfo("Delta surface adapted: " + source.name + " queue " +
                           source.renderQueue + " -> " + material.renderQueue +
                           "; selection exposure=" + (selected ? SelectionExposure : 1f) + ".");
        return material;
    }

    private static void OnPassengerExit(R2.VehicleSeat seat, GameObject passenger)
    {
        // Only exits from seats that have a ZiplineVehicle component are handled.
        if (!seat || !seat.GetComponent<R2.ZiplineVehicle>() || !passenger)
            return;
        var body = passenger.GetComponent<R2.CharacterBody>();
        if (!body || !body.GetComponent<DeltaController>() || !body.modelLocator ||
            !body.modelLocator.modelTransform)
            return;
        var model = body.modelLocator.modelTransform.GetComponent<R2.CharacterModel>();
        if (!model || !model.GetComponent<DeltaRig>() || model.baseRendererInfos == null)
            return;
        try
        {
            int rebound = 0;
            foreach (var info in model.baseRendererInfos)
            {
                var renderer = info.renderer;
                var defaultMaterial = info.defaultMaterial;
                if (!renderer || !defaultMaterial || !defaultMaterial.shader ||
                    !defaultMaterial.shader.name.StartsWith("miHoYo/", StringComparison.Ordinal))
                    continue;
                DeltaRenderBridge.Invalidate(renderer);
                renderer.GetSharedMaterials(scratch);
                int count = scratch.Count;
                scratch.Clear();
                // Clears the whole-renderer property block, then the block of every material slot
                // counted above.
                renderer.SetPropertyBlock(null);
                for (int slot = 0; slot < count; slot++)
                    renderer.SetPropertyBlock(null, slot);
                var surface = Surface(defaultMaterial, false);
                if (!ReferenceEquals(surface, defaultMaterial))
                {
                    // The copy is refreshed from the source, and its adjusted render queue is
                    // saved and put back around the property copy.
                    int queue = surface.renderQueue;
                    surface.CopyPropertiesFromMaterial(defaultMaterial);
                    surface.renderQueue = queue;
                }
                // Same visibility rule as the hook; renderers on hidden models still count toward
                // rebound.
                if (model.visibility == R2.VisibilityLevel.Visible ||
                    model.visibility == R2.VisibilityLevel.AllParts)
                    SetSurface(renderer, surface);
                rebound++;
            }
            CorePlugin.LogInfo("Delta gateway exit: refreshed " + rebound +
                               " source renderer property bindings.");
        }
        catch (Exception exception)
        {
            // The exception may leave the shared buffer filled, so it is emptied here.
            scratch.Clear();
            if (!reportedTransitFailure)
            {
                reportedTransitFailure = true;
                Debug.LogWarning("Delta gateway surface refresh failed: " + exception);
            }
        }
    }

    internal static void Shutdown()
    {
        if (initialized)
            On.RoR2.CharacterModel.UpdateRendererMaterials -= UpdateRendererMaterials;
        if (initialized)
            R2.VehicleSeat.onPassengerExitGlobal -= OnPassengerExit;
        initialized = false;
        scratch.Clear();
        singleMaterials.Clear();
        // Only the copies made by Surface are destroyed; singleMaterials arrays are just dropped,
        // since they point at those copies or at source materials.
        foreach (var material in afterFogMaterials.Values)
            if (material)
                UnityEngine.Object.Destroy(material);
        afterFogMaterials.Clear();
        foreach (var material in displayMaterials.Values)
            if (material)
                UnityEngine.Object.Destroy(material);
        displayMaterials.Clear();
        reportedTransitFailure = false;
    }
}
