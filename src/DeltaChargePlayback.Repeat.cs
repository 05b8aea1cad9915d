/*
 * Reads charge transitions from the plug-in's actions.json once and turns them into timing records
 * for moving a DeltaRig into the charge motion from the six normal attacks, and back to idle from
 * charge or chargeRelease. The lookups TryGetNormalEntrance, TryGetExit and CanEnterAt load the
 * tables lazily through EnsureEntrances. ApplyReadyEntrance and ApplyExit then write a record into
 * the rig's private float fields by reflection and call its private Sample method. The tables and
 * the loaded flag are static, so every rig shares them. Missing or changed data, or changed rig
 * members, raise InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using R2 = global::RoR2;

namespace FendaVel;

internal static class DeltaChargePlayback
{
    private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// These resolve when the class is first used, so a missing or non-float rig field fails type
    /// initialization on first use of any member of this class.
    /// </summary>
    private static readonly FieldInfo ClipTime = RequireField("clipTime");
    private static readonly FieldInfo StartOffset = RequireField("startClipOffset");
    private static readonly FieldInfo BlendDuration = RequireField("blendDuration");
    private static readonly FieldInfo BlendTime = RequireField("blendTime");
    /// <summary>
    /// Unlike the fields, Sample is not checked here; a null result is only reported when
    /// ApplyTransition runs.
    /// </summary>
    private static readonly MethodInfo Sample = typeof(DeltaRig).GetMethod("Sample", Private);
    private static readonly Dictionary<string, Entrance> Entrances =
        new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Entrance> IdleExits = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only at the very end of EnsureEntrances, after both tables have passed their count
    /// checks.
    /// </summary>
    private static bool loaded;

    /// <summary>
    /// One edge's timing: the source clip time (seconds) it needs, the blend length (seconds), and
    /// where playback starts in the destination clip (seconds).
    /// </summary>
    internal struct Entrance
    {
        internal string SourceKey;
        internal float EarliestClipSeconds;
        internal float BlendSeconds;
        internal float OffsetSeconds;
    }

    private static FieldInfo RequireField(string name)
    {
        var field = typeof(DeltaRig).GetField(name, Private);
        if (field == null || field.FieldType != typeof(float))
            throw new InvalidOperationException("Frozen source rig field changed: " + name);
        return field;
    }

    /// <summary>
    /// Exact, case-sensitive match on attack1 to attack6; any other key, including "attack7" or
    /// "Attack1", is not a normal attack.
    /// </summary>
    internal static bool IsNormal(string key)
    {
        return key is "attack1" or "attack2" or "attack3" or "attack4" or "attack5" or "attack6";
    }

    /// <summary>
    /// Returns false without loading for keys that are not normal attacks. After a successful load
    /// the throw cannot be reached: entries are only added for normal keys, Add rejects duplicates,
    /// and the count must be six.
    /// </summary>
    internal static bool TryGetNormalEntrance(string sourceKey, out Entrance entry)
    {
        entry = default;
        if (!IsNormal(sourceKey))
            return false;
        EnsureEntrances();
        if (Entrances.TryGetValue(sourceKey, out entry))
            return true;
        throw new InvalidOperationException("Source normal-to-charge selector edge missing: " + sourceKey);
    }

    /// <summary>
    /// Only charge or chargeRelease going to idle qualifies, because &amp;&amp; binds tighter than
    /// ||. After a successful load both keys are present, since only those two are ever added and
    /// the count must be two.
    /// </summary>
    internal static bool TryGetExit(string sourceKey, string destinationKey,
        out Entrance entry)
    {
        entry = default;
        if (destinationKey != "idle" || sourceKey != "charge" && sourceKey != "chargeRelease")
            return false;
        EnsureEntrances();
        if (IdleExits.TryGetValue(sourceKey, out entry))
            return true;
        throw new InvalidOperationException("Source automatic charge recovery edge missing: " + sourceKey);
    }

    private static void EnsureEntrances()
    {
        if (loaded)
            return;
        // actions.json is read from an Assets folder beside the assembly that contains
        // DeltaAssets.
        var path = Path.Combine(Path.GetDirectoryName(typeof(DeltaAssets).Assembly.Location),
            "Assets", "actions.json");
        var root = JObject.Parse(File.ReadAllText(path));
        foreach (JObject action in (JArray)root["actions"])
        {
            string key = (string)action["key"];
            if (key is "charge" or "chargeRelease")
                foreach (JObject transition in (JArray)action["transitions"])
                {
                    string id = (string)transition["id"];
                    var conditions = (JArray)transition["conditions"];
                    // A recovery edge is an exit-time transition with no conditions, an empty user
                    // field and an id ending " -> Exit". Its earliest time is exitTime times
                    // rawDuration, for example 0.8 × 1.5 s = 1.2 s.
                    if ((bool)transition["hasExitTime"] && (string)transition["user"] == "" &&
                        conditions != null && conditions.Count == 0 &&
                        id != null && id.EndsWith(" -> Exit", StringComparison.Ordinal))
                    {
                        // Recovery edges must use a fixed duration and zero offset; anything else
                        // aborts the whole load.
                        if (!(bool)transition["hasFixedDuration"] || (float)transition["offset"] != 0f)
                            throw new InvalidOperationException(
                                "Original charge recovery contract changed: " + key);
                        Entrance recovery = new()
                        {
                            SourceKey = key,
                            EarliestClipSeconds = (float)transition["exitTime"] * (float)action["rawDuration"],
                            BlendSeconds = (float)transition["duration"],
                            OffsetSeconds = 0f
                        };
                        IdleExits.Add(key, recovery);
                    }
                }
            if (!IsNormal(key))
                continue;
            foreach (JObject transition in (JArray)action["transitions"])
            {
                string id = (string)transition["id"];
                // Only transitions with this exact destination index and an id containing "->
                // AF01_ChargeSubs" count as entrances.
                if ((int)transition["destinationIndex"] != 30026 ||
                    id == null || id.IndexOf("-> AF01_ChargeSubs", StringComparison.Ordinal) < 0)
                    continue;
                float earliest = 0f;
                bool charge = false, state = false;
                // earliest keeps the largest mode-3 NormalizedTime threshold, scaled by the source
                // clip. For example, thresholds 0.4 and 0.6 on a 2 s clip give 1.2 s. Both the
                // trigger condition and the state condition must be present.
                foreach (JObject condition in (JArray)transition["conditions"])
                {
                    string name = (string)condition["name"];
                    int mode = (int)condition["mode"];
                    float threshold = (float)condition["threshold"];
                    if (name == "NormalizedTime" && mode == 3)
                        earliest = Mathf.Max(earliest, threshold * (float)action["rawDuration"]);
                    if (name == "TriggerChargeAttack" && mode == 1)
                        charge = true;
                    if (name == "AF01_BState" && mode == 4 && threshold == 2f)
                        state = true;
                }
                // Zero or negative earliest time is rejected, so every entrance demands some
                // progress through the attack.
                if (!charge || !state || earliest <= 0f || !(bool)transition["hasFixedDuration"])
                    throw new InvalidOperationException("Original charge entrance contract changed: " + key);
                Entrance entry = new()
                {
                    SourceKey = key,
                    EarliestClipSeconds = earliest,
                    BlendSeconds = (float)transition["duration"],
                    OffsetSeconds = (float)transition["offset"] *
                        DeltaAssets.Action("chargeRelease").rawDuration
                };
                Entrances.Add(key, entry);
            }
        }
        // Any other count, whether from missing or extra edges, aborts the load before loaded is
        // set.
        if (Entrances.Count != 6)
            throw new InvalidOperationException("Six original charge entrances required");
        if (IdleExits.Count != 2)
            throw new InvalidOperationException("Both original charge recovery edges required");
        loaded = true;
    }

    /// <summary>
    /// Keys other than the six attacks return early without loading the table; only idle and run
    /// may enter, at any time. An attack may enter only strictly after its earliest time: with 1.2
    /// s, a clip time of 1.2 is refused and 1.21 is accepted.
    /// </summary>
    internal static bool CanEnterAt(string sourceKey, float sourceClipSeconds)
    {
        if (!TryGetNormalEntrance(sourceKey, out var entry))
            return sourceKey is "idle" or "run";
        return sourceClipSeconds > entry.EarliestClipSeconds;
    }

    /// <summary>
    /// Prefers the model transform named by ModelLocator. Without a locator or model, it searches
    /// the children instead, including inactive ones.
    /// </summary>
    internal static DeltaRig GetRig(GameObject body)
    {
        var locator = body.GetComponent<R2.ModelLocator>();
        if (!locator || !locator.modelTransform)
            return body.GetComponentInChildren<DeltaRig>(true);
        return locator.modelTransform.GetComponent<DeltaRig>();
    }

    /// <summary>
    /// Uses the rig's current play rate, or 1 when the rig is missing; ApplyTransition then throws
    /// for the missing rig anyway.
    /// </summary>
    internal static void ApplyReadyEntrance(DeltaRig rig, Entrance entry)
    {
        ApplyTransition(rig, entry, rig ? rig.CurrentPlayRate : 1f);
    }

    /// <summary>
    /// Order matters. The clip time and start offset jump to the destination offset, and the blend
    /// length is written and then rescaled by MapBlendToSourceClock, which reads it back. The blend
    /// clock is reset to 0 before sampling. Sample gets the offset and 0 when there is a blend, or
    /// 1 when the blend length is zero.
    /// </summary>
    private static void ApplyTransition(DeltaRig rig, Entrance entry, float sourcePlayRate)
    {
        if (!rig)
            throw new InvalidOperationException("Source rig unavailable for original charge");
        if (Sample == null)
            throw new InvalidOperationException("Frozen source rig sampler changed");
        ClipTime.SetValue(rig, entry.OffsetSeconds);
        StartOffset.SetValue(rig, entry.OffsetSeconds);
        BlendDuration.SetValue(rig, entry.BlendSeconds);
        MapBlendToSourceClock(rig, sourcePlayRate);
        BlendTime.SetValue(rig, 0f);
        Sample.Invoke(rig, new object[] { entry.OffsetSeconds, entry.BlendSeconds > 0f ? 0f : 1f });
    }

    internal static void ApplyExit(DeltaRig rig, Entrance entry)
    {
        ApplyTransition(rig, entry, rig ? rig.CurrentPlayRate : 1f);
    }

    /// <summary>
    /// Lets the caller pass a play rate captured earlier instead of the rig's current one.
    /// </summary>
    internal static void ApplyExit(DeltaRig rig, Entrance entry, float previousChargePlayRate)
    {
        ApplyTransition(rig, entry, previousChargePlayRate);
    }

    /// <summary>
    /// Divides the stored blend duration by the rate, with a floor of 0.05. For example, 0.2 s at
    /// rate 2 becomes 0.1 s, while a rate of 0 or below counts as 0.05 and turns 0.2 s into 4 s.
    /// Each call divides again, so it must run once per written duration.
    /// </summary>
    internal static void MapBlendToSourceClock(DeltaRig rig, float sourcePlayRate)
    {
        if (!rig)
            throw new InvalidOperationException("Source rig unavailable for charge transition clock");
        if (float.IsNaN(sourcePlayRate) || float.IsInfinity(sourcePlayRate))
            throw new InvalidOperationException("Invalid original charge playback rate");
        float duration = (float)BlendDuration.GetValue(rig);
        BlendDuration.SetValue(rig, duration / Mathf.Max(0.05f, sourcePlayRate));
    }
}
