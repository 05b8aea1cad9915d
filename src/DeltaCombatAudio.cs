/*
 * Plays combat sound effects through Wwise for one character body, reached two ways: TryPlayEffect
 * handles a spawned effect, and BeginAnimationTimeline followed by AdvanceAnimationTimeline
 * handles animation clips. Both paths first load and check a JSON manifest of media and bindings,
 * then a private sound bank, and cache the results in static tables that every instance shares
 * until Shutdown clears them. Each instance posts events on its own registered child emitter,
 * reapplies gain before every post, and records each playing id. LateUpdate then releases delayed
 * effect sounds, ends loops whose effect, animation or parry has ended, and forgets one-shots that
 * have finished.
 */
using Newtonsoft.Json.Linq;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel {
/// <summary>Posts Delta's source-node-preserving emitter gain before each owned event.</summary>
public sealed class DeltaCombatAudio : MonoBehaviour {
    /// <summary>
    /// An effect binding whose delay has not yet run out; Due is in scaled game time, so slow
    /// motion or a pause stretches the wait.
    /// </summary>
    sealed class Pending {
        public GameObject Effect;
        public JObject Binding;
        public float Due;
    }
    readonly List<Pending> pending = new List<Pending>();
    /// <summary>
    /// Progress through one animation key's cue list: Cues is sorted by clipSeconds, and Next is
    /// the index of the first cue not yet dispatched.
    /// </summary>
    sealed class AnimationPending {
        public DeltaRig Rig;
        public string Key;
        public List<JObject> Cues;
        public int Next;
    }
    AnimationPending animation;
    RoR2.CharacterBody body;
    /// <summary>
    /// Maps each playing id this component posted to the unscaled time it was posted; StopOwned
    /// stops everything listed here.
    /// </summary>
    readonly Dictionary<uint, float> playing = new Dictionary<uint, float>();
    /// <summary>
    /// A posted sound that keeps playing until its owner ends: the effect object when ByEffect is
    /// set, otherwise the rig staying on motion Key. StopAfter is the unscaled time at which a
    /// faded stop becomes a hard stop.
    /// </summary>
    sealed class OwnedLoop {
        public GameObject Effect;
        public DeltaRig Rig;
        public string Key;
        public string StopEvent;
        public bool ByEffect, StopRequested, CancelWithParry;
        public float StopAfter;
    }
    /// <summary>
    /// Keyed by playing id; every key is also in playing, and the finished-sound sweep skips these
    /// ids.
    /// </summary>
    readonly Dictionary<uint, OwnedLoop> loops = new Dictionary<uint, OwnedLoop>();
    /// <summary>
    /// Created lazily by Dispatch as a child of this object and registered with Wwise; OnDestroy
    /// unregisters and destroys it.
    /// </summary>
    GameObject emitter;
    float nextSweep;
    const string DodgeStartPrefab = "Avatar_Twins_BS_Evade_Start_AF01";
    const string DodgeStartEvent = "AVATAR_TWINS_BS_EVADE_START_AF01";
    /// <summary>
    /// Passed as the post flags so the sweep can later ask GetSourcePlayPosition whether a one-shot
    /// is still playing.
    /// </summary>
    const uint EnableGetSourcePlayPosition = 1048576u;
    /// <summary>
    /// Fixed binding for the dodge start prefab, which is not read from the manifest and has no
    /// stop event.
    /// </summary>
    static readonly JObject dodgeStartBinding = new JObject { ["sourceEvent"] = DodgeStartEvent };
    /// <summary>
    /// manifest is set only after LoadOriginalSfx succeeds and serves as its load-once guard;
    /// native keeps the checked bank description for ValidateNativeBank.
    /// </summary>
    static JObject manifest, native;
    static readonly Dictionary<string, JObject> clips = new Dictionary<string, JObject>();
    static readonly Dictionary<string, List<JObject>> bindings = new Dictionary<string, List<JObject>>();
    /// <summary>
    /// events maps a media id to its private play event; sourceEvents maps a source event name to
    /// the private graph event that Dispatch posts.
    /// </summary>
    static readonly Dictionary<string, uint> events = new Dictionary<string, uint>();
    static readonly Dictionary<string, uint> sourceEvents = new Dictionary<string, uint>();
    /// <summary>
    /// Source events whose graph contains an infinite loop; Dispatch tracks these as loops even
    /// when they have no stop event.
    /// </summary>
    static readonly HashSet<string> loopingEvents = new HashSet<string>();
    static readonly Dictionary<string, List<JObject>> animationBindings = new Dictionary<string, List<JObject>>();
    static string directory;
    static uint bankId;
    static uint dodgeBankId;
    static AKRESULT loadResult;
    /// <summary>
    /// reported is never reset in this class, so only the first failure in the process is logged.
    /// </summary>
    static bool loaded, dodgeLoaded, reported;
    int postedCount, dispatchedBindings;
    void Awake() { body = GetComponent<RoR2.CharacterBody>(); if (body) body.OnBodyDeath += OnDeath; }
    void OnDeath(RoR2.CharacterBody dying) => StopOwned();
    /// <summary>
    /// Sound plays only in an interactive process that is inside a run or has an active network
    /// server or client.
    /// </summary>
    static bool Session => !Application.isBatchMode && (RoR2.Run.instance || NetworkServer.active || NetworkClient.active);
    /// <summary>
    /// Player volume clamped to 0..1, or 0 when combat audio is turned off.
    /// </summary>
    static float Volume => CorePlugin.CombatAudioEnabled.Value ? Mathf.Clamp01(CorePlugin.CombatAudioVolume.Value) : 0f;
    void LateUpdate() {
        // A missing or dead body, combat audio turned off, or a failed gain update stops
        // everything this component owns instead of leaving sounds running.
        if (!body || !body.healthComponent || !body.healthComponent.alive || !CorePlugin.CombatAudioEnabled.Value) { StopOwned(); return; }
        if (emitter && !DeltaAudioGain.TryApply(emitter, body, Volume)) { StopOwned(); return; }
        // Walks backwards so RemoveAt does not skip entries, and drops the sound of any effect
        // destroyed or hidden before its delay ends. Dispatch can call StopOwned, which clears
        // pending, so the loop breaks once the list is empty instead of indexing past it.
        for (int i = pending.Count - 1; i >= 0; i--) {
            var item = pending[i];
            if (!item.Effect || !item.Effect.activeInHierarchy) pending.RemoveAt(i);
            else if (Time.time >= item.Due) { pending.RemoveAt(i); Dispatch(item.Binding, item.Effect, null, null); if (pending.Count == 0) break; }
        }
        // Ids are collected first and removed after the loop, because the dictionary cannot change
        // while it is being enumerated.
        var finishedLoops = new List<uint>();
        foreach (var loop in loops) {
            OwnedLoop track = loop.Value;
            // A loop that is already fading out waits for its 0.6 second tail before being
            // hard-stopped.
            if (track.StopRequested) { if (Time.unscaledTime >= track.StopAfter) finishedLoops.Add(loop.Key); continue; }
            // Effect-owned loops end when the effect object is gone or inactive; rig-owned loops
            // end when the rig is gone or has moved to another motion key.
            bool ended = track.ByEffect ? (!track.Effect || !track.Effect.activeInHierarchy) : (!track.Rig || track.Rig.CurrentMotionKey != track.Key);
            // Loops flagged CancelWithParry also end as soon as the Weapon state machine is
            // missing or its state is no longer DeltaParry.
            if (track.CancelWithParry) { EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "Weapon"); ended |= !machine || !(machine.state is DeltaParry); }
            // Loops with a usable stop event get a faded stop and stay listed; the others are
            // hard-stopped at once below.
            if (ended && !RequestFadedStop(track)) finishedLoops.Add(loop.Key);
        }
        // When the sound engine is down the hard stop is skipped, but the bookkeeping is still
        // cleared.
        foreach (uint id in finishedLoops) { if (AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(id); loops.Remove(id); playing.Remove(id); }
        // Every 0.25 unscaled seconds, forgets one-shots that are no longer playing so that
        // playing does not grow without bound.
        if (Time.unscaledTime >= nextSweep) {
            nextSweep = Time.unscaledTime + 0.25f;
            List<uint> stopped = new List<uint>();
            // A sound gets 0.3 seconds after posting before a failed play-position query counts as
            // finished; a sound posted at 10.0 is first eligible at 10.3. Loops are never swept
            // here.
            foreach (var item in playing) if (!loops.ContainsKey(item.Key) && !(Time.unscaledTime - item.Value < 0.3f) && AkSoundEngine.GetSourcePlayPosition(item.Key, out int position, true) != AKRESULT.AK_Success) stopped.Add(item.Key);
            foreach (uint id in stopped) playing.Remove(id);
        }
    }
    void OnDisable() => StopOwned();
    void OnDestroy() { if (body) body.OnBodyDeath -= OnDeath; StopOwned(); if (emitter) { AkSoundEngine.UnregisterGameObj(emitter); Destroy(emitter); } }
    /// <summary>
    /// Clears all queued work and hard-stops every tracked id; loops are dropped without their stop
    /// events.
    /// </summary>
    void StopOwned() {
        pending.Clear();
        animation = null;
        if (AkSoundEngine.IsInitialized()) foreach (uint id in playing.Keys) AkSoundEngine.StopPlayingID(id);
        playing.Clear();
        loops.Clear();
    }
    // Posts the loop's stop event and lets its tail play out; without a stop event the caller stops the loop directly.
    bool RequestFadedStop(OwnedLoop track) {
        // Already fading: returns true so the caller leaves the entry in place.
        if (track.StopRequested) return true;
        // With no emitter, no stop event, or no loaded mapping for that stop event, returns false
        // so the caller hard-stops the loop.
        if (!emitter || string.IsNullOrEmpty(track.StopEvent) || !sourceEvents.TryGetValue(track.StopEvent, out uint stopEvent)) return false;
        AkSoundEngine.PostEvent(stopEvent, emitter);
        track.StopRequested = true;
        // The stop event gets 0.6 unscaled seconds to play out before LateUpdate stops the id
        // outright.
        track.StopAfter = Time.unscaledTime + 0.60f;
        return true;
    }
    /// <summary>
    /// Starts the cue timeline for one animation key on the owner's body rig and replaces any
    /// timeline already running; AdvanceAnimationTimeline then dispatches cues as the clip time
    /// passes them.
    /// </summary>
    public static void BeginAnimationTimeline(RoR2.CharacterBody owner, string key) {
        if (!Session || !owner || !CorePlugin.CombatAudioEnabled.Value) return;
        var audio = owner.GetComponent<DeltaCombatAudio>();
        if (!audio || !audio.isActiveAndEnabled) return;
        try {
            LoadOriginalSfx();
            // Cleared before the lookup, so a key with no cues still cancels the previous
            // timeline.
            audio.animation = null;
            if (!animationBindings.TryGetValue(key, out List<JObject> cues)) return;
            DeltaRig rig = DeltaEffects.GetBodyRig(owner);
            // The catch below passes thrown errors to Report, so a missing rig ends this call
            // without the exception reaching the caller.
            if (!rig) throw new InvalidDataException("Animation audio rig missing.");
            DeltaEffectTimelineDriver driver = rig.GetComponent<DeltaEffectTimelineDriver>();
            // Adds the timeline driver to the rig on first use and points it at this body.
            if (!driver) driver = rig.gameObject.AddComponent<DeltaEffectTimelineDriver>();
            driver.Body = owner;
            audio.animation = new AnimationPending { Rig = rig, Key = key, Cues = cues };
        } catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// Dispatches every cue whose clipSeconds the rig's current clip time has reached; with cues at
    /// 0.1, 0.4 and 0.9 and a clip time of 0.5, the first two play and Next becomes 2.
    /// </summary>
    public static void AdvanceAnimationTimeline(RoR2.CharacterBody owner) {
        if (!Session || !owner || !CorePlugin.CombatAudioEnabled.Value) return;
        var audio = owner.GetComponent<DeltaCombatAudio>();
        if (!audio || !audio.isActiveAndEnabled) return;
        AnimationPending track = audio.animation;
        if (track == null) return;
        // When the rig leaves this motion key the timeline ends, and cues not yet reached never
        // play.
        if (!track.Rig || track.Rig.CurrentMotionKey != track.Key) { audio.animation = null; return; }
        while (track.Next < track.Cues.Count && (float)track.Cues[track.Next]["clipSeconds"] <= track.Rig.CurrentClipTime) {
            JObject cue = track.Cues[track.Next++];
            // For the chargeRelease key this one cue is consumed but never played.
            if (track.Key == "chargeRelease" && (string)cue["sourceEvent"] == "AVATAR_TWINS_C2_ANI_AF01_B_02") continue;
            audio.Dispatch(cue, null, track.Rig, track.Key);
        }
        // Once every cue has been consumed the timeline is dropped, so later calls return at once.
        if (track.Next == track.Cues.Count) audio.animation = null;
    }
    /// <summary>
    /// Drops the animation timeline and ends the loops tied to animation, meaning all rig-owned
    /// loops and parry-bound loops, while other effect-owned loops keep running. Loops given a
    /// faded stop stay listed until LateUpdate finishes them.
    /// </summary>
    public static void CancelAnimationTimeline(RoR2.CharacterBody owner) {
        if (!owner) return;
        var audio = owner.GetComponent<DeltaCombatAudio>();
        if (!audio) return;
        audio.animation = null;
        List<uint> stopped = new List<uint>();
        foreach (var pair in audio.loops) if (!pair.Value.ByEffect || pair.Value.CancelWithParry) stopped.Add(pair.Key);
        foreach (uint id in stopped) {
            if (audio.RequestFadedStop(audio.loops[id])) continue;
            if (AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(id);
            audio.loops.Remove(id);
            audio.playing.Remove(id);
        }
    }
    /// <summary>
    /// Plays every binding of the prefab, offsetting each binding's delaySeconds by how far the
    /// effect has already run and scaling it by the effect's play rate.
    /// </summary>
    public static void TryPlayEffect(RoR2.CharacterBody owner, GameObject effect, string prefab, float rate, float warmedSourceSeconds) {
        if (!Session || !owner || !effect || !CorePlugin.CombatAudioEnabled.Value) return;
        var audio = owner.GetComponent<DeltaCombatAudio>();
        if (!audio || !audio.isActiveAndEnabled) return;
        try {
            LoadOriginalSfx();
            // The dodge start prefab skips the manifest lookup and uses the fixed binding, whose
            // bank Dispatch loads on demand.
            if (prefab == DodgeStartPrefab) { audio.Dispatch(dodgeStartBinding, effect, null, null); return; }
            if (!bindings.TryGetValue(prefab, out List<JObject> eventBindings)) return;
            foreach (var binding in eventBindings) {
                float delay = binding["delaySeconds"] == null ? 0f : (float)binding["delaySeconds"];
                // Real delay is (delay minus warmed time) divided by rate, with warmed time
                // floored at 0 and rate at 0.01. Delay 0.5, warmed 0.2 and rate 2 give 0.15
                // seconds; delay 0.1 with warmed 0.2 gives a negative value and plays at once.
                float realDelay = (delay - Mathf.Max(0f, warmedSourceSeconds)) / Mathf.Max(0.01f, rate);
                if (realDelay <= 0f) audio.Dispatch(binding, effect, null, null);
                else audio.pending.Add(new Pending { Effect = effect, Binding = binding, Due = Time.time + realDelay });
            }
        } catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// Posts one binding's source graph event on this component's emitter and records the playing
    /// id; effect owns effect-driven loops, while rig and key own animation-driven ones.
    /// </summary>
    void Dispatch(JObject binding, GameObject effect, DeltaRig rig, string key) {
        try {
            // Loads and checks the native bank on first use; any failure goes to Report and
            // nothing plays.
            EnsureNativeBank();
            if (!emitter) {
                emitter = new GameObject("DeltaOriginalCombatSfxEmitter");
                emitter.transform.SetParent(transform, false);
                // A failed registration throws, so this call posts no event on the emitter.
                if (AkSoundEngine.RegisterGameObj(emitter, "Delta original combat SFX") != AKRESULT.AK_Success) throw new InvalidOperationException("Combat emitter registration failed.");
            }
            string sourceEvent = (string)binding["sourceEvent"];
            // The dodge event lives in a separate bank that adds itself to sourceEvents, so it
            // must be loaded before the lookup below.
            if (sourceEvent == DodgeStartEvent) EnsureOriginalDodgeBank();
            // Gain is reapplied before every post so the new sound starts at the current volume
            // and distance.
            if (!DeltaAudioGain.TryApply(emitter, body, Volume)) { StopOwned(); return; }
            uint id = AkSoundEngine.PostEvent(sourceEvents[sourceEvent], emitter, EnableGetSourcePlayPosition, null, null);
            // A playing id of 0 means the engine did not start the event.
            if (id == 0) throw new InvalidOperationException("Original combat graph event failed to post: " + sourceEvent);
            playing[id] = Time.unscaledTime;
            postedCount++;
            string stopEvent = (string)binding["stopEvent"];
            // A sound counts as a loop when its graph loops forever or its binding names a stop
            // event; CancelWithParry is set only for the ultra shield prefab's loops.
            if (loopingEvents.Contains(sourceEvent) || !string.IsNullOrEmpty(stopEvent))
                loops[id] = new OwnedLoop { Effect = effect, Rig = rig, Key = key, ByEffect = effect != null,
                    StopEvent = stopEvent, CancelWithParry = (string)binding["prefabName"] == "Avatar_Twins_BS_AF01_Ultra_Shield" };
            dispatchedBindings++;
        } catch (Exception error) { Report(error); }
    }
    /// <summary>
    /// Logs the first failure only and swallows every exception, so callers carry on without sound.
    /// </summary>
    static void Report(Exception error) {
        if (reported) return;
        reported = true;
        CorePlugin.LogInfo("Original combat SFX unavailable: " + error.Message);
    }
    /// <summary>
    /// Lowercase hex SHA-256 with no separators, which is the form the manifest hashes are compared
    /// against.
    /// </summary>
    static string Hash(byte[] data) { using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Resolves a manifest path under the asset directory and throws when it resolves anywhere
    /// else, so an entry such as "../x" is rejected. The comparison ignores case, and the directory
    /// itself does not pass.
    /// </summary>
    static string AssetPath(string relative) {
        string root = Path.GetFullPath(directory), path = Path.GetFullPath(Path.Combine(directory, relative));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Combat audio path escapes its own assets.");
        return path;
    }
    /// <summary>
    /// Reads combat.json beside the plugin assembly, checks every media file's size and SHA-256 and
    /// every binding's shape, then fills the clip, effect and animation tables. manifest is
    /// assigned last, so a failed check leaves it null and the next call tries again.
    /// </summary>
    public static void LoadOriginalSfx() {
        if (manifest != null) return;
        directory = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio", "Combat");
        JObject root = JObject.Parse(File.ReadAllText(Path.Combine(directory, "combat.json")));
        if ((int)root["schemaVersion"] != 1 || (string)root["status"] != "SOURCE_DELTA_COMBAT_SFX_RECOVERED") throw new InvalidDataException("Recovered original combat audio bindings missing.");
        var found = new Dictionary<string, JObject>();
        foreach (JObject clip in (JArray)root["clips"]) {
            string id = (string)clip["id"]; byte[] data = File.ReadAllBytes(AssetPath((string)clip["file"]));
            // A repeated id, a wrong byte length or a wrong hash rejects the whole manifest.
            if (found.ContainsKey(id) || data.Length != (int)clip["bytes"] || Hash(data) != (string)clip["sha256"]) throw new InvalidDataException("Original combat PCM identity/hash mismatch: " + id);
            found[id] = clip;
        }
        // Only 1 to 256 media entries are accepted.
        if (found.Count < 1 || found.Count > 256) throw new InvalidDataException("Unexpected combat media count.");
        var byPrefab = new Dictionary<string, List<JObject>>();
        foreach (JObject binding in (JArray)root["effectBindings"]) {
            string prefab = (string)binding["prefabName"]; string sourceEvent = (string)binding["sourceEvent"];
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(sourceEvent) || binding["groups"] == null) throw new InvalidDataException("Invalid recovered effect/audio binding.");
            foreach (JObject group in (JArray)binding["groups"]) {
                string selection = (string)group["selection"]; JArray ids = group["clipIds"] as JArray, weights = group["weights"] as JArray;
                // Each group needs at least one clip id and a selection mode of all, random or
                // sequence.
                if (ids == null || ids.Count == 0 || (selection != "all" && selection != "random" && selection != "sequence")) throw new InvalidDataException("Unsupported source audio selection.");
                if (weights != null && weights.Count != ids.Count) throw new InvalidDataException("Source audio weights missing.");
                double total = 0d;
                // Every id must name a checked clip, and every weight must be finite and
                // non-negative; missing weights count as 1 each, so a group of three unweighted
                // ids totals 3.
                for (int i = 0; i < ids.Count; i++) { if (!found.ContainsKey((string)ids[i])) throw new InvalidDataException("Source binding references unknown media."); double weight = weights == null ? 1d : (double)weights[i]; if (double.IsNaN(weight) || double.IsInfinity(weight) || weight < 0d) throw new InvalidDataException("Invalid source audio weight."); total += weight; }
                // A group whose weights are all zero is rejected, since nothing could be selected
                // from it.
                if (total <= 0d) throw new InvalidDataException("Source audio selection is empty.");
            }
            if (!byPrefab.TryGetValue(prefab, out List<JObject> list)) byPrefab[prefab] = list = new List<JObject>();
            list.Add(binding);
        }
        // Clips and effect bindings reach the shared tables only after every binding has passed.
        foreach (var pair in found) clips[pair.Key] = pair.Value;
        foreach (var pair in byPrefab) bindings[pair.Key] = pair.Value;
        JArray animations = root["animationBindings"] as JArray;
        if (animations == null) throw new InvalidDataException("Audited animation audio candidates missing.");
        foreach (JObject candidate in animations) {
            string key = (string)candidate["key"], source = (string)candidate["sourceEvent"];
            float seconds = (float)candidate["clipSeconds"];
            // Each animation cue needs a key, a source event, a finite non-negative clipSeconds
            // and trigger evidence.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(source) || float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f || candidate["triggerEvidence"] == null) throw new InvalidDataException("Animation audio candidate has no source/timing evidence.");
            if (!animationBindings.TryGetValue(key, out List<JObject> cues)) animationBindings[key] = cues = new List<JObject>();
            // Two cues for the same key with the same source event and time are rejected.
            foreach (JObject existing in cues) if ((string)existing["sourceEvent"] == source && (float)existing["clipSeconds"] == seconds) throw new InvalidDataException("Duplicate animation audio candidate.");
            cues.Add(candidate);
        }
        // Sorting by clipSeconds lets AdvanceAnimationTimeline stop at the first cue that is still
        // ahead of the clip.
        foreach (var cues in animationBindings.Values) cues.Sort((a, b) => ((float)a["clipSeconds"]).CompareTo((float)b["clipSeconds"]));
        manifest = root;
        CorePlugin.LogInfo("Delta original combat SFX: " + clips.Count + " media / " + bindings.Count + " exact effect-audio bindings / " + animations.Count + " inferred animation audio bindings.");
    }
    /// <summary>
    /// Loads the private combat bank once. It first checks the bank's JSON description, the game's
    /// Init bank version, the bank file's size and hash, and that every media id and source event
    /// matches its hashed Wwise name. The shared event tables are filled only after the bank loads.
    /// </summary>
    public static void EnsureNativeBank() {
        LoadOriginalSfx(); if (loaded) return; if (!AkSoundEngine.IsInitialized()) throw new InvalidOperationException("Native Wwise is not ready.");
        JObject bank = JObject.Parse(File.ReadAllText(Path.Combine(directory, "native-bank.json")));
        if ((int)bank["schemaVersion"] != 1 || (string)bank["status"] != "NATIVE_VERSION_150_COMBAT_SFX_BANK" || (int)bank["bankVersion"] != 150 || (string)bank["bankName"] != "LocalDelta_Artifact_Combat_PrivateSfx") throw new InvalidDataException("Expected private current-format combat bank.");
        // The bank must declare the expected distance-gain RTPC with its id and a -96 dB floor,
        // and that id must equal the hash of the RTPC name in this engine.
        if ((string)bank["distanceGainRtpcName"] != "DeltaPrivateDistanceGain_v147" || bank["distanceGainRtpcId"] == null || (uint)bank["distanceGainRtpcId"] != DeltaAudioGain.RtpcId || bank["distanceGainRtpcFloorDb"] == null || (float)bank["distanceGainRtpcFloorDb"] != DeltaAudioGain.FloorDb || AkSoundEngine.GetIDFromString("DeltaPrivateDistanceGain_v147") != DeltaAudioGain.RtpcId) throw new InvalidDataException("Private emitter gain bank contract missing.");
        string init = Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows", "Init.bnk");
        // Reads the Init bank header: a four-byte tag, one skipped uint, then a version that must
        // be 150 to match the private bank.
        using (BinaryReader reader = new BinaryReader(File.OpenRead(init))) { if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BKHD") throw new InvalidDataException("Native Init header missing."); reader.ReadUInt32(); if (reader.ReadUInt32() != 150) throw new InvalidDataException("Native soundbank version changed."); }
        byte[] data = File.ReadAllBytes(AssetPath((string)bank["file"]));
        // The bank file must be 64 to 16,000,000 bytes and match its recorded size and hash, and
        // its id must equal the hash of its name.
        if (data.Length < 64 || data.Length > 16_000_000 || data.Length != (int)bank["bytes"] || Hash(data) != (string)bank["sha256"] || AkSoundEngine.GetIDFromString((string)bank["bankName"]) != (uint)bank["bankId"]) throw new InvalidDataException("Combat bank identity/hash mismatch.");
        var observed = new Dictionary<string, uint>();
        foreach (JObject clip in (JArray)bank["clips"]) {
            string id = (string)clip["id"], eventName = (string)clip["eventName"]; uint eventId = (uint)clip["eventId"];
            // Each bank clip must name a manifest clip only once, use the expected play-event name
            // whose hash is its event id, and carry the same source-media hash as the manifest.
            if (!clips.ContainsKey(id) || observed.ContainsKey(id) || eventName != "Play_LocalDelta_Artifact_Combat_" + id || AkSoundEngine.GetIDFromString(eventName) != eventId || (string)clip["sourceMediaSha256"] != (string)clips[id]["sourceMediaSha256"]) throw new InvalidDataException("Private combat event/media mismatch.");
            observed[id] = eventId;
        }
        if (observed.Count != clips.Count) throw new InvalidDataException("Combat bank media incomplete.");
        if ((int)bank["sourceGraphVersion"] != 1 || bank["sourceEvents"] == null || !(bool)bank["sourceGraph"]["originalNodePropertiesPreserved"]) throw new InvalidDataException("Original combat event graph and sound properties missing.");
        var observedEvents = new Dictionary<string, uint>();
        var loopSet = new HashSet<string>();
        foreach (JObject source in (JArray)bank["sourceEvents"]) {
            string name = (string)source["sourceEvent"], eventName = (string)source["eventName"];
            uint sourceId = (uint)source["sourceEventId"], eventId = (uint)source["eventId"];
            // Each source event's name must hash to its recorded id, and its private graph event
            // must be named after that id and hash to its own id; names must be unique.
            if (string.IsNullOrEmpty(name) || AkSoundEngine.GetIDFromString(name) != sourceId || eventName != "PlayGraph_LocalDelta_Artifact_Combat_" + sourceId || AkSoundEngine.GetIDFromString(eventName) != eventId || observedEvents.ContainsKey(name)) throw new InvalidDataException("Original/private source event identity mismatch.");
            observedEvents.Add(name, eventId);
            if ((bool)source["containsInfiniteSourceLoop"]) loopSet.Add(name);
        }
        // Every effect and animation binding must point at a source event in this bank, so
        // Dispatch lookups for manifest bindings cannot miss.
        foreach (var binding in bindings.Values) foreach (JObject item in binding) if (!observedEvents.ContainsKey((string)item["sourceEvent"])) throw new InvalidDataException("Effect audio graph event missing.");
        foreach (var cues in animationBindings.Values) foreach (JObject item in cues) if (!observedEvents.ContainsKey((string)item["sourceEvent"])) throw new InvalidDataException("Animation audio graph event missing.");
        // The buffer is over-allocated by 15 bytes and rounded up to a 16-byte boundary: an
        // address ending in 0x03 plus 15 ends in 0x12, and clearing the low four bits gives 0x10.
        // LoadBankMemoryCopy keeps its own copy, so the buffer is freed right after loading.
        IntPtr unmanaged = Marshal.AllocHGlobal(data.Length + 15);
        try {
            IntPtr aligned = new IntPtr(unmanaged.ToInt64() + 15L & ~15L);
            Marshal.Copy(data, 0, aligned, data.Length);
            loadResult = AkSoundEngine.LoadBankMemoryCopy(aligned, (uint)data.Length, out bankId);
        } finally { Marshal.FreeHGlobal(unmanaged); }
        // A bank that loaded under an unexpected id is unloaded again before throwing.
        if (loadResult != AKRESULT.AK_Success || bankId != (uint)bank["bankId"]) { if (loadResult == AKRESULT.AK_Success) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero); throw new InvalidOperationException("Combat bank load failed: " + loadResult); }
        foreach (var pair in observed) events[pair.Key] = pair.Value;
        foreach (var pair in observedEvents) sourceEvents[pair.Key] = pair.Value;
        foreach (string name in loopSet) loopingEvents.Add(name);
        native = bank; loaded = true;
        CorePlugin.LogInfo("Delta combat private emitter gain RTPC ready: continuous local listener distance 5m-40m.");
    }
    /// <summary>
    /// Loads the separate dodge bank once. It checks the bank's metadata, gain contract, selected
    /// source branch, event identity, exactly three known media files and the bank file itself,
    /// then adds its graph event to sourceEvents. It relies on directory having been set by
    /// LoadOriginalSfx.
    /// </summary>
    static void EnsureOriginalDodgeBank() {
        if (dodgeLoaded) return;
        if (!AkSoundEngine.IsInitialized()) throw new InvalidOperationException("Native Wwise is not ready for original dodge SFX.");
        JObject bank = JObject.Parse(File.ReadAllText(Path.Combine(directory, "dodge-bank.json")));
        if ((int)bank["schemaVersion"] != 1 || (string)bank["status"] != "NATIVE_VERSION_150_DELTA_DODGE_BANK" || (int)bank["bankVersion"] != 150
            || (string)bank["bankName"] != "LocalDelta_Artifact_Dodge_PrivateSfx" || (string)bank["sourceEvent"] != DodgeStartEvent
            || (uint)bank["sourceEventId"] != 3857720406u || (string)bank["prefabName"] != DodgeStartPrefab
            || !(bool)bank["sourceNodePropertiesPreserved"] || (bool)bank["sourceWemBytesChanged"])
            throw new InvalidDataException("Expected source AF01 dodge supplement.");
        if ((string)bank["distanceGainRtpcName"] != "DeltaPrivateDistanceGain_v147" || bank["distanceGainRtpcId"] == null
            || (uint)bank["distanceGainRtpcId"] != DeltaAudioGain.RtpcId || bank["distanceGainRtpcFloorDb"] == null
            || (float)bank["distanceGainRtpcFloorDb"] != DeltaAudioGain.FloorDb || AkSoundEngine.GetIDFromString("DeltaPrivateDistanceGain_v147") != DeltaAudioGain.RtpcId)
            throw new InvalidDataException("Private emitter gain bank contract missing.");
        // The bank must record the expected switch group, value and node for the selected source
        // branch, with the switch bypassed locally.
        JObject source = bank["selectedSourceDress"] as JObject;
        if (source == null || (uint)source["groupId"] != 2729848913u || (uint)source["valueId"] != 3626505617u || (uint)source["selectedNodeId"] != 250825959u || !(bool)source["switchBypassedLocally"])
            throw new InvalidDataException("Original dodge bank does not select Delta's AF01 source branch.");
        string eventName = (string)bank["eventName"];
        uint eventId = (uint)bank["eventId"];
        if (eventName != "PlayGraph_LocalDelta_Artifact_Combat_3857720406" || AkSoundEngine.GetIDFromString(eventName) != eventId || AkSoundEngine.GetIDFromString(DodgeStartEvent) != (uint)bank["sourceEventId"] || AkSoundEngine.GetIDFromString((string)bank["bankName"]) != (uint)bank["bankId"])
            throw new InvalidDataException("Original/private dodge event identity mismatch.");
        var observed = new HashSet<string>();
        foreach (JObject clip in (JArray)bank["clips"]) {
            string id = (string)clip["id"];
            // Only the three listed media ids are allowed, each once; observed.Add returns false
            // on a repeat.
            if ((id != "224992814" && id != "857545945" && id != "955009725") || !observed.Add(id)) throw new InvalidDataException("Original dodge media inventory mismatch.");
            byte[] media = File.ReadAllBytes(AssetPath((string)clip["sourceWem"]));
            if (media.Length != (int)clip["sourceMediaBytes"] || Hash(media) != (string)clip["sourceMediaSha256"]) throw new InvalidDataException("Original dodge WEM identity mismatch.");
        }
        if (observed.Count != 3) throw new InvalidDataException("Original dodge variants incomplete.");
        byte[] data = File.ReadAllBytes(AssetPath((string)bank["file"]));
        // The dodge bank file must be 64 to 262,144 bytes and match its recorded size and hash.
        if (data.Length < 64 || data.Length > 262_144 || data.Length != (int)bank["bytes"] || Hash(data) != (string)bank["sha256"])
            throw new InvalidDataException("Original dodge private bank integrity mismatch.");
        // The same 16-byte-aligned copy as in EnsureNativeBank.
        IntPtr unmanaged = Marshal.AllocHGlobal(data.Length + 15);
        AKRESULT result;
        try {
            IntPtr aligned = new IntPtr(unmanaged.ToInt64() + 15L & ~15L);
            Marshal.Copy(data, 0, aligned, data.Length);
            result = AkSoundEngine.LoadBankMemoryCopy(aligned, (uint)data.Length, out dodgeBankId);
        } finally { Marshal.FreeHGlobal(unmanaged); }
        if (result != AKRESULT.AK_Success || dodgeBankId != (uint)bank["bankId"]) {
            if (result == AKRESULT.AK_Success) AkSoundEngine.UnloadBank(dodgeBankId, IntPtr.Zero);
            throw new InvalidOperationException("Original dodge bank load failed: " + result);
        }
        // Add throws if the dodge event is already mapped; Shutdown clears sourceEvents along with
        // dodgeLoaded.
        sourceEvents.Add(DodgeStartEvent, eventId);
        dodgeLoaded = true;
        CorePlugin.LogInfo("Delta original dodge SFX: exact AF01 dress branch, three unchanged WEM variants with source gain/pitch/random selection.");
    }
    /// <summary>
    /// Posts a single media play event for checking. The playing id is returned but not tracked, so
    /// the caller must stop it, and an unknown id throws from the dictionary lookup.
    /// </summary>
    public static uint BeginNativeValidationPlayback(GameObject emitter, string id) { EnsureNativeBank(); return AkSoundEngine.PostEvent(events[id], emitter, EnableGetSourcePlayPosition, null, null); }
    /// <summary>
    /// Does the same for a source graph event looked up by name.
    /// </summary>
    public static uint BeginNativeSourceEventValidationPlayback(GameObject emitter, string sourceEvent) { EnsureNativeBank(); return AkSoundEngine.PostEvent(sourceEvents[sourceEvent], emitter, EnableGetSourcePlayPosition, null, null); }
    /// <summary>
    /// Returns a JSON summary of the loaded bank with its load result, bank id, counts of media and
    /// source events, and hash.
    /// </summary>
    public static string ValidateNativeBank() {
        EnsureNativeBank();
        return new JObject(new JProperty("status", "NATIVE_WWISE_PRIVATE_COMBAT_BANK_LOADED"), new JProperty("loadResult", loadResult.ToString()), new JProperty("bankId", bankId),
            new JProperty("bankVersion", 150), new JProperty("media", events.Count), new JProperty("sourceEventCount", sourceEvents.Count), new JProperty("originalGraphUsedForProduction", true), new JProperty("sha256", native["sha256"].DeepClone())).ToString();
    }
    /// <summary>
    /// Stops every live component's sounds, unloads the dodge bank and then the combat bank if the
    /// engine is running, and clears all shared tables so the next use reloads and rechecks
    /// everything; reported stays set.
    /// </summary>
    public static void Shutdown() {
        foreach (DeltaCombatAudio source in FindObjectsOfType<DeltaCombatAudio>()) source.StopOwned();
        if (dodgeLoaded && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(dodgeBankId, IntPtr.Zero);
        if (loaded && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
        loaded = false; dodgeLoaded = false; dodgeBankId = 0; clips.Clear(); bindings.Clear(); events.Clear(); sourceEvents.Clear(); loopingEvents.Clear(); animationBindings.Clear(); manifest = null; native = null;
    }
}
}
