/*
 * Keeps the local player's living third-person Delta character fully drawn by suppressing the
 * native camera fade while the model updates for its own camera rig, and leaves every other model
 * and camera to the unmodified native method. After each wrapped update, a per-model trace
 * component logs fade values and renderer states only when they change, and a geometry observer is
 * fed the same model and rig. A separate static helper reads transition data from the bundled
 * actions.json file once. It builds charge entrance and idle recovery timings from that data, then
 * writes them into the rig's private playback fields through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using RoR2;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace FendaVel;

/// <summary>
/// Installs and removes a hook on CharacterModel.UpdateForCamera. The initialized flag makes Init
/// and Shutdown idempotent, so repeated calls never stack or over-remove the handler.
/// </summary>
internal static class DeltaCameraVisibility
{
    static bool initialized;

    internal static void Init()
    {
        if (initialized)
        {
            return;
        }

        // The handler is subscribed before the flag is set, so an exception here leaves the hook
        // uninstalled and a later Init attempts it again.
        On.RoR2.CharacterModel.UpdateForCamera += UpdateForCamera;
        initialized = true;
        CorePlugin.LogInfo("Delta camera visibility compatibility armed v146: native model fading disabled for living local third-person Delta; cloak and invisibility remain native. Vertex-bound correction and bounded geometry diagnostics active; close-wall visual acceptance pending.");
    }

    /// <summary>
    /// Runs in place of the native update for every model and camera pair, so any path that does
    /// not apply to Delta must still call orig exactly once.
    /// </summary>
    static void UpdateForCamera(On.RoR2.CharacterModel.orig_UpdateForCamera orig, CharacterModel self, CameraRigController rig)
    {
        bool own;
        // If the ownership test throws, the model is treated like any other and rendered by the
        // native call, so a failed check can never hide the character.
        try
        {
            own = OwnThirdPerson(self, rig);
        }
        catch (Exception error)
        {
            Warn("Camera visibility scope failed; using the native call: " + error.Message);
            orig(self, rig);
            return;
        }
        if (!own)
        {
            orig(self, rig);
            return;
        }

        // Both the flag and the visibility level are captured before the call, so the trace can
        // compare the state before and after the native recalculation.
        bool original = self.disableFade;
        VisibilityLevel before = self.visibility;

        // Preserve cloak, invisibility and all native alpha testing. Freeze every
        // authored fade input while the native method recalculates visibility.
        self.disableFade = true;
        // Stays false if orig throws. The finally block still restores disableFade and records the
        // failed call before the exception propagates.
        bool completed = false;
        try
        {
            orig(self, rig);
            completed = true;
        }
        finally
        {
            // Restoring the caller's own value here means the forced setting lasts only for the
            // duration of the native call, and other code that reads disableFade never sees it.
            self.disableFade = original;
            // Runs after the restore, so the trace observes the model exactly as the rest of the
            // game will see it.
            TraceSafely(self, rig, original, before, completed);
        }
    }

    /// <summary>
    /// True only for a live model carrying a DeltaRig, with health, whose body is the rig's target
    /// but not its first-person target, and whose body and rig both belong to one local user. A
    /// remote player's camera or a spectator rig therefore never matches.
    /// </summary>
    static bool OwnThirdPerson(CharacterModel model, CameraRigController rig)
    {
        if (!model || !rig || !model.body || model.GetComponent<DeltaRig>() == null || !model.body.healthComponent || !model.body.healthComponent.alive || rig.targetBody != model.body || rig.firstPersonTarget == model.body.gameObject)
        {
            return false;
        }
        // A body that matches the rig is not enough on its own; it must also be the cached body of
        // a local user who owns this exact rig.
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
        {
            if (user != null && user.cachedBody == model.body && user.cameraRigController == rig)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each diagnostic runs in its own try block, so a failure in the trace still lets geometry
    /// observation run, and neither can disturb rendering.
    /// </summary>
    static void TraceSafely(CharacterModel model, CameraRigController rig, bool originalDisableFade, VisibilityLevel beforeVisibility, bool completed)
    {
        try
        {
            if (!model || !rig)
            {
                return;
            }
            // The trace component is added lazily on first use and then reused, so its
            // deduplication state persists across frames for each model.
            DeltaCameraVisibilityTrace trace = model.GetComponent<DeltaCameraVisibilityTrace>();
            if (!trace)
            {
                trace = model.gameObject.AddComponent<DeltaCameraVisibilityTrace>();
            }
            trace.Report(model, rig, originalDisableFade, beforeVisibility, completed);
        }
        catch (Exception)
        {
            // Diagnostics never decide whether Delta is rendered.
        }
        try
        {
            DeltaCameraGeometry.Observe(model, rig);
        }
        catch (Exception)
        {
            // Geometry diagnostics never influence camera or rendering behavior.
        }
    }

    /// <summary>
    /// Logging failures are swallowed, because this is called from the fallback path that must
    /// still reach orig.
    /// </summary>
    static void Warn(string message)
    {
        try
        {
            UnityEngine.Debug.LogWarning("[FendaVel] " + message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flag is cleared even when nothing was subscribed, leaving the class ready for a fresh
    /// Init.
    /// </summary>
    internal static void Shutdown()
    {
        if (initialized)
        {
            On.RoR2.CharacterModel.UpdateForCamera -= UpdateForCamera;
        }
        initialized = false;
    }
}

// Bounded diagnostic component. Its presence reveals that Delta's camera
// visibility compatibility touched this character; the values reveal which
// authored contributor reached the native renderer calculation.
public sealed class DeltaCameraVisibilityTrace : MonoBehaviour
{
    /// <summary>
    /// Resolved once by reflection. A missing or non-float field yields null, which ReadFade
    /// reports as NaN rather than throwing.
    /// </summary>
    static readonly FieldInfo distanceFadeField = FadeField("distanceFade");
    static readonly FieldInfo firstPersonFadeField = FadeField("firstPersonFade");
    static readonly FieldInfo fadeField = FadeField("fade");

    /// <summary>
    /// Together these fields hold the last logged state. A line is written only when bucketed
    /// fades, visibility, renderer signature, the caller's disableFade or completion differ from
    /// them.
    /// </summary>
    bool hasState;
    bool lastDisableFade;
    bool lastCompleted;
    int lastBucket;
    int lastFadeBucket;
    int lastVisibility;
    int lastSignature;

    /// <summary>
    /// Called after every wrapped update, but it returns early when nothing tracked has changed.
    /// The firstPersonFade, speedFade, corpseFade and distance values are logged yet not compared,
    /// so their changes alone never produce a line.
    /// </summary>
    internal void Report(CharacterModel model, CameraRigController rig, bool originalDisableFade, VisibilityLevel beforeVisibility, bool completed)
    {
        float distanceFade = ReadFade(distanceFadeField, model);
        float fade = ReadFade(fadeField, model);
        // Fades are reduced to buckets before comparison, so a continuous fade such as 0.4 to 0.6
        // stays in bucket 1 and does not produce a log line every frame.
        int bucket = FadeBucket(distanceFade);
        int renderBucket = FadeBucket(fade);
        // The signature arithmetic may overflow; unchecked makes it wrap instead of throwing.
        unchecked
        {
            int signature = 17;
            int count = 0;
            int enabled = 0;
            int active = 0;
            int forceOff = 0;
            // Null renderer entries are skipped in both loops, so they affect neither the counts
            // nor the signature.
            CharacterModel.RendererInfo[] infos = model.baseRendererInfos;
            if (infos != null)
            {
                foreach (CharacterModel.RendererInfo info in infos)
                {
                    Renderer renderer = info.renderer;
                    if (!renderer)
                    {
                        continue;
                    }
                    count++;
                    // Packs three flags as bits 1, 2 and 4. A renderer that is enabled and active
                    // but not forced off packs to 3.
                    int packed = (renderer.enabled ? 1 : 0) | (renderer.gameObject.activeInHierarchy ? 2 : 0) | (renderer.forceRenderingOff ? 4 : 0);
                    if ((packed & 1) != 0) enabled++;
                    if ((packed & 2) != 0) active++;
                    if ((packed & 4) != 0) forceOff++;
                    // Mixing in the instance ID makes the signature change when a different
                    // renderer appears in the list, as well as when a flag flips.
                    signature = signature * 31 + renderer.GetInstanceID();
                    signature = signature * 31 + packed;
                }
            }
            int visibility = (int)model.visibility;
            if (hasState && lastBucket == bucket && lastFadeBucket == renderBucket && lastVisibility == visibility && lastSignature == signature && lastDisableFade == originalDisableFade && lastCompleted == completed)
            {
                return;
            }
            hasState = true;
            lastBucket = bucket;
            lastVisibility = visibility;
            lastSignature = signature;
            lastFadeBucket = renderBucket;
            lastDisableFade = originalDisableFade;
            lastCompleted = completed;

            // Built only after a change is detected, so the string work is not done on frames that
            // log nothing.
            System.Text.StringBuilder drawers = new System.Text.StringBuilder();
            if (infos != null)
            {
                foreach (CharacterModel.RendererInfo info in infos)
                {
                    Renderer renderer = info.renderer;
                    if (!renderer)
                    {
                        continue;
                    }
                    if (drawers.Length > 0)
                    {
                        drawers.Append("; ");
                    }
                    drawers.Append(renderer.name).Append(":E").Append(renderer.enabled ? 1 : 0)
                        .Append("A").Append(renderer.gameObject.activeInHierarchy ? 1 : 0)
                        .Append("F").Append(renderer.forceRenderingOff ? 1 : 0).Append(" source=");
                    Material src = info.defaultMaterial;
                    drawers.Append(src && src.shader ? src.shader.name : "missing");
                }
            }
            Camera camera = rig.sceneCam;
            // -1 marks a missing camera or body; a real distance is never negative.
            float cameraDistance = camera && model.body ? Vector3.Distance(camera.transform.position, model.body.corePosition) : -1f;
            float nearClip = camera ? camera.nearClipPlane : -1f;
            CorePlugin.LogInfo(
                "Delta camera no-fade trace v146: nativeDisableFadeDuringCall=True originalDisableFade=" + originalDisableFade +
                " distanceFade=" + Number(distanceFade) +
                " firstPersonFade=" + Number(ReadFade(firstPersonFadeField, model)) +
                " speedFade=" + Number(model.speedFade) +
                " corpseFade=" + Number(model.corpseFade) +
                " finalFade=" + Number(fade) +
                " cameraDistance=" + Number(cameraDistance) +
                " nearClip=" + Number(nearClip) +
                " visibility=" + beforeVisibility + " -> " + model.visibility +
                " nativeCompleted=" + completed +
                " renderers total/enabled/active/forceOff=" + count + "/" + enabled + "/" + active + "/" + forceOff +
                " [" + drawers + "]; shader/near-plane cause remains subject to visual verification.");
        }
    }

    /// <summary>
    /// Looks up public or non-public instance fields and accepts only float ones, because ReadFade
    /// unboxes the value directly as float.
    /// </summary>
    static FieldInfo FadeField(string name)
    {
        try
        {
            FieldInfo info = typeof(CharacterModel).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return info != null && info.FieldType == typeof(float) ? info : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static float ReadFade(FieldInfo field, CharacterModel model)
    {
        try
        {
            return field == null ? float.NaN : (float)field.GetValue(model);
        }
        catch (Exception)
        {
            return float.NaN;
        }
    }

    /// <summary>
    /// Negative, NaN and infinite values map to -1, exactly 0 maps to 0, 1 or more maps to 2, and
    /// anything else maps to 1. For example, 1.2 maps to 2 and -0.1 maps to -1.
    /// </summary>
    static int FadeBucket(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
        {
            return -1;
        }
        return value == 0f ? 0 : (value >= 1f ? 2 : 1);
    }

    /// <summary>
    /// Invariant culture keeps decimal points stable across locales, with at most three decimals,
    /// so 0.12345 prints as 0.123.
    /// </summary>
    static string Number(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
/// <summary>
/// Charge timing comes from actions.json and is applied by writing private float fields on DeltaRig
/// and invoking its private Sample method.
/// </summary>
internal static class DeltaChargePlayback
{
    /// <summary>
    /// Used both for normal-to-charge entrances and for charge-to-idle exits. All values are in
    /// seconds of clip time.
    /// </summary>
    internal struct Entrance
    {
        internal string SourceKey;
        internal float EarliestClipSeconds;
        internal float BlendSeconds;
        internal float OffsetSeconds;
    }

    static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Resolved in the static initializer, so a missing or non-float field makes the first use of
    /// this class fail with a type initialization error instead of failing later with wrong timing.
    /// </summary>
    static readonly FieldInfo ClipTime = RequireField("clipTime");
    static readonly FieldInfo StartOffset = RequireField("startClipOffset");
    static readonly FieldInfo BlendDuration = RequireField("blendDuration");
    static readonly FieldInfo BlendTime = RequireField("blendTime");
    /// <summary>
    /// Unlike the fields, this may be null; ApplyTransition checks it before every use.
    /// </summary>
    static readonly MethodInfo Sample = typeof(DeltaRig).GetMethod("Sample", Private);
    static bool loaded;
    /// <summary>
    /// Filled once by EnsureEntrances and read-only afterwards. Ordinal comparison matches the
    /// exact action keys.
    /// </summary>
    static readonly Dictionary<string, Entrance> Entrances = new Dictionary<string, Entrance>(StringComparer.Ordinal);
    static readonly Dictionary<string, Entrance> IdleExits = new Dictionary<string, Entrance>(StringComparer.Ordinal);

    static FieldInfo RequireField(string name)
    {
        FieldInfo field = typeof(DeltaRig).GetField(name, Private);
        if (field == null || field.FieldType != typeof(float))
        {
            throw new InvalidOperationException("Frozen source rig field changed: " + name);
        }
        return field;
    }

    internal static bool IsNormal(string key)
    {
        return key == "attack1" || key == "attack2" || key == "attack3" || key == "attack4" || key == "attack5" || key == "attack6";
    }

    /// <summary>
    /// Returns false only for keys that are not normal attacks. A normal key with no loaded
    /// entrance throws rather than silently skipping the original timing.
    /// </summary>
    internal static bool TryGetNormalEntrance(string sourceKey, out Entrance entry)
    {
        entry = default(Entrance);
        if (!IsNormal(sourceKey))
        {
            return false;
        }
        EnsureEntrances();
        if (!Entrances.TryGetValue(sourceKey, out entry))
        {
            throw new InvalidOperationException("Source normal-to-charge selector edge missing: " + sourceKey);
        }
        return true;
    }

    internal static bool TryGetExit(string sourceKey, string destinationKey, out Entrance entry)
    {
        entry = default(Entrance);
        // Only the charge and chargeRelease actions moving to idle have a recovery edge; every
        // other pair returns false without loading the file.
        if (destinationKey != "idle" || (sourceKey != "charge" && sourceKey != "chargeRelease"))
        {
            return false;
        }
        EnsureEntrances();
        if (!IdleExits.TryGetValue(sourceKey, out entry))
        {
            throw new InvalidOperationException("Source automatic charge recovery edge missing: " + sourceKey);
        }
        return true;
    }

    /// <summary>
    /// Parses the manifest on first demand. The loaded flag is set only after both counts are
    /// checked, so a load that throws is never marked as done.
    /// </summary>
    static void EnsureEntrances()
    {
        if (loaded)
        {
            return;
        }
        // The path is resolved relative to the assembly that contains DeltaAssets, in its Assets
        // folder.
        string path = Path.Combine(Path.GetDirectoryName(typeof(DeltaAssets).Assembly.Location), "Assets", "actions.json");
        JObject manifest = JObject.Parse(File.ReadAllText(path));
        foreach (JObject action in (JArray)manifest["actions"])
        {
            string key = (string)action["key"];
            if (key == "charge" || key == "chargeRelease")
            {
                foreach (JObject transition in (JArray)action["transitions"])
                {
                    string id = (string)transition["id"];
                    JArray conditions = (JArray)transition["conditions"];
                    // A recovery edge is an unconditional, exit-time transition with an empty user
                    // field whose id ends in " -> Exit". Other transitions of the charge actions
                    // are ignored.
                    if ((bool)transition["hasExitTime"] && (string)transition["user"] == "" && conditions != null && conditions.Count == 0 &&
                        id != null && id.EndsWith(" -> Exit", StringComparison.Ordinal))
                    {
                        // The loaded timing supports only a fixed-duration blend with zero offset;
                        // any other data stops loading.
                        if (!(bool)transition["hasFixedDuration"] || (float)transition["offset"] != 0f)
                        {
                            throw new InvalidOperationException("Original charge recovery contract changed: " + key);
                        }
                        Entrance recovery = new Entrance();
                        recovery.SourceKey = key;
                        // Converts normalized exit time to seconds: an exitTime of 0.9 on a 1.5 s
                        // clip gives 1.35 s.
                        recovery.EarliestClipSeconds = (float)transition["exitTime"] * (float)action["rawDuration"];
                        recovery.BlendSeconds = (float)transition["duration"];
                        recovery.OffsetSeconds = 0f;
                        IdleExits.Add(key, recovery);
                    }
                }
            }
            if (!IsNormal(key))
            {
                continue;
            }
            foreach (JObject transition in (JArray)action["transitions"])
            {
                string id = (string)transition["id"];
                // Only transitions with this destination index whose id names AF01_ChargeSubs
                // count as entrances. Any other transition of a normal attack is skipped.
                if ((int)transition["destinationIndex"] != 30026 || id == null ||
                    id.IndexOf("-> AF01_ChargeSubs", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                float threshold = 0f;
                bool trigger = false, gate = false;
                // The largest NormalizedTime threshold with mode 3 wins. An entrance also requires
                // a TriggerChargeAttack condition with mode 1 and an AF01_BState condition with
                // mode 4 and value 2.
                foreach (JObject condition in (JArray)transition["conditions"])
                {
                    string name = (string)condition["name"];
                    int mode = (int)condition["mode"];
                    float value = (float)condition["threshold"];
                    if (name == "NormalizedTime" && mode == 3)
                    {
                        // Scales the normalized threshold by the source clip length: 0.4 on a 2 s
                        // attack gives 0.8 s.
                        threshold = Mathf.Max(threshold, value * (float)action["rawDuration"]);
                    }
                    if (name == "TriggerChargeAttack" && mode == 1)
                    {
                        trigger = true;
                    }
                    if (name == "AF01_BState" && mode == 4 && value == 2f)
                    {
                        gate = true;
                    }
                }
                if (!trigger || !gate || threshold <= 0f || !(bool)transition["hasFixedDuration"])
                {
                    throw new InvalidOperationException("Original charge entrance contract changed: " + key);
                }
                Entrance entry = new Entrance();
                entry.SourceKey = key;
                entry.EarliestClipSeconds = threshold;
                entry.BlendSeconds = (float)transition["duration"];
                // The offset is normalized to the destination, so it is scaled by the length of
                // the chargeRelease action: 0.25 on a 2 s clip starts playback at 0.5 s.
                entry.OffsetSeconds = (float)transition["offset"] * DeltaAssets.Action("chargeRelease").rawDuration;
                Entrances.Add(key, entry);
            }
        }
        // Exactly one entrance for each of the six normal attacks, and one recovery for each
        // charge action, are required. A duplicate key would already have thrown in
        // Dictionary.Add.
        if (Entrances.Count != 6)
        {
            throw new InvalidOperationException("Six original charge entrances required");
        }
        if (IdleExits.Count != 2)
        {
            throw new InvalidOperationException("Both original charge recovery edges required");
        }
        loaded = true;
    }

    /// <summary>
    /// Normal attacks may enter only after their threshold has strictly passed; with 0.8 s, a clip
    /// time of exactly 0.8 is refused. Besides those, only idle and run may enter, and at any time.
    /// </summary>
    internal static bool CanEnterAt(string sourceKey, float sourceClipSeconds)
    {
        Entrance entry;
        if (!TryGetNormalEntrance(sourceKey, out entry))
        {
            return sourceKey == "idle" || sourceKey == "run";
        }
        return sourceClipSeconds > entry.EarliestClipSeconds;
    }

    /// <summary>
    /// Uses the ModelLocator's model transform when there is one. Otherwise it searches the body's
    /// children, including inactive ones.
    /// </summary>
    internal static DeltaRig GetRig(GameObject body)
    {
        ModelLocator locator = body.GetComponent<ModelLocator>();
        if (!locator || !locator.modelTransform)
        {
            return body.GetComponentInChildren<DeltaRig>(true);
        }
        return locator.modelTransform.GetComponent<DeltaRig>();
    }

    internal static void ApplyReadyEntrance(DeltaRig rig, Entrance entry)
    {
        ApplyTransition(rig, entry, rig ? rig.CurrentPlayRate : 1f);
    }

    /// <summary>
    /// Jumps the rig to the entry's offset and restarts the blend from zero. The blend duration is
    /// written first and then rescaled, so the rescale must see the freshly written value.
    /// </summary>
    static void ApplyTransition(DeltaRig rig, Entrance entry, float sourcePlayRate)
    {
        if (!rig)
        {
            throw new InvalidOperationException("Source rig unavailable for original charge");
        }
        if (Sample == null)
        {
            throw new InvalidOperationException("Frozen source rig sampler changed");
        }
        ClipTime.SetValue(rig, entry.OffsetSeconds);
        StartOffset.SetValue(rig, entry.OffsetSeconds);
        BlendDuration.SetValue(rig, entry.BlendSeconds);
        MapBlendToSourceClock(rig, sourcePlayRate);
        BlendTime.SetValue(rig, 0f);
        // Samples immediately at the offset, passing 0 when a blend will follow and 1 when the
        // blend duration is zero.
        Sample.Invoke(rig, new object[] { entry.OffsetSeconds, entry.BlendSeconds > 0f ? 0f : 1f });
    }

    internal static void ApplyExit(DeltaRig rig, Entrance entry)
    {
        ApplyTransition(rig, entry, rig ? rig.CurrentPlayRate : 1f);
    }

    /// <summary>
    /// Lets the caller supply the charge clip's play rate, since the rig's current rate may already
    /// differ when the exit is applied.
    /// </summary>
    internal static void ApplyExit(DeltaRig rig, Entrance entry, float previousChargePlayRate)
    {
        ApplyTransition(rig, entry, previousChargePlayRate);
    }

    /// <summary>
    /// Divides the stored blend duration by the source play rate, so the blend lasts the same in
    /// source-clip time. A 0.2 s blend at rate 2 becomes 0.1 s; rates below 0.05 are clamped, so
    /// rate 0.01 gives 4 s.
    /// </summary>
    internal static void MapBlendToSourceClock(DeltaRig rig, float sourcePlayRate)
    {
        if (!rig)
        {
            throw new InvalidOperationException("Source rig unavailable for charge transition clock");
        }
        if (float.IsNaN(sourcePlayRate) || float.IsInfinity(sourcePlayRate))
        {
            throw new InvalidOperationException("Invalid original charge playback rate");
        }
        float engineSeconds = (float)BlendDuration.GetValue(rig);
        BlendDuration.SetValue(rig, engineSeconds / Mathf.Max(0.05f, sourcePlayRate));
    }
}
