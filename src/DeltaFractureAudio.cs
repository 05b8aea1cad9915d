/*
 * Plays a private Wwise sound on the local player's own body whenever a slow from its
 * DeltaController starts or restarts. Each LateUpdate compares the controller's remaining time and
 * sequence number with the values seen last frame, posts the event on a start, keeps the emitter's
 * position and volume in step, and drops finished playing IDs. The sound bank is loaded once per
 * process through static state. That load first checks a JSON manifest, the clip list, the file
 * size and a SHA-256 hash, then loads the bytes from 16-byte-aligned memory. Shutdown stops every
 * instance and unloads the bank, so a later load starts again from the checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;

namespace FendaVel {
public sealed class DeltaFractureAudio : MonoBehaviour {
    private const string BankName = "LocalDelta_Artifact_TimeFracture_PrivateSfx";
    private const string SourceEvent = "AVATAR_TIMESLOW_START";
    private const string PrivateEvent = "PlayGraph_LocalDelta_Artifact_TimeFracture_534070024";
    private const uint SourceEventId = 534070024u;
    /// <summary>
    /// Shared by all instances; loaded stays false after a failed load, so every play retries
    /// EnsureBank, while reported limits logging to the first error.
    /// </summary>
    private static uint bankId, eventId;
    private static bool loaded, reported;
    private CharacterBody body;
    private DeltaController delta;
    private GameObject emitter;
    /// <summary>
    /// Playing IDs this component posted, mapped to the unscaled time of posting, so it stops only
    /// its own sounds.
    /// </summary>
    private readonly Dictionary<uint, float> playing = new Dictionary<uint, float>();
    private bool fractureActive;
    private uint observedFractureSequence;
    private float nextSweep;
    /// <summary>
    /// 0 when combat audio is off, otherwise the setting clamped to 0–1.
    /// </summary>
    private static float Volume { get { return CorePlugin.CombatAudioEnabled.Value ? Mathf.Clamp01(CorePlugin.CombatAudioVolume.Value) : 0f; } }

    private void Awake() { body = GetComponent<CharacterBody>(); delta = GetComponent<DeltaController>(); if (body) body.OnBodyDeath += OnDeath; }
    private void OnDeath(CharacterBody dying) { StopOwned(); fractureActive = false; }
    /// <summary>
    /// Only a body held by a local user plays, so other players' slows stay silent on this machine.
    /// </summary>
    private bool IsLocalOwner() {
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) {
            if (user != null && user.cachedBodyObject == gameObject) return true;
        }
        return false;
    }

    private void LateUpdate() {
        bool alive = body && delta && body.healthComponent && body.healthComponent.alive;
        bool activeNow = alive && delta.FractureRemaining > 0f;
        uint sequence = delta ? delta.FractureSequence : 0u;
        // A start is a rise from inactive to active, or a new sequence number while active.
        // Example: sequence 3 to 4 with time remaining plays again.
        bool started = activeNow && (!fractureActive || sequence != observedFractureSequence);
        // State is saved before the early return, so turning audio on in the middle of a slow does
        // not play it late.
        fractureActive = activeNow;
        observedFractureSequence = sequence;
        if (!alive || !CorePlugin.CombatAudioEnabled.Value || !IsLocalOwner()) { StopOwned(); return; }
        if (started && !Application.isBatchMode) PlayEntry();
        if (emitter && AkSoundEngine.IsInitialized()) { AkSoundEngine.SetObjectPosition(emitter, body.transform); AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, Volume); }
        // Every 0.25 s, IDs older than 0.3 s whose source play position can no longer be read are
        // removed; the young ones are skipped so a fresh post is not dropped before it has
        // started.
        if (Time.unscaledTime < nextSweep || !AkSoundEngine.IsInitialized()) return;
        nextSweep = Time.unscaledTime + 0.25f;
        List<uint> stopped = new List<uint>();
        foreach (KeyValuePair<uint, float> pair in playing) {
            if (Time.unscaledTime - pair.Value < .3f) continue;
            int offset;
            if (AkSoundEngine.GetSourcePlayPosition(pair.Key, out offset, true) != AKRESULT.AK_Success) stopped.Add(pair.Key);
        }
        foreach (uint id in stopped) playing.Remove(id);
    }

    /// <summary>
    /// Errors from loading, registering or posting go to Report and never leave this method, so one
    /// failure does not stop LateUpdate.
    /// </summary>
    private void PlayEntry() {
        try {
            EnsureBank();
            // The emitter is a child of the body and is made on first use; if Wwise registration
            // fails it is destroyed, so the next start tries again.
            if (!emitter) {
                emitter = new GameObject("DeltaOriginalTimeFractureSfxEmitter");
                emitter.transform.SetParent(transform, false);
                if (AkSoundEngine.RegisterGameObj(emitter, "Delta original time-fracture SFX") != AKRESULT.AK_Success) {
                    Destroy(emitter); emitter = null;
                    throw new InvalidOperationException("Time-fracture emitter registration failed.");
                }
            }
            AkSoundEngine.SetObjectPosition(emitter, body.transform);
            AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, Volume);
            // The source play position flag lets the sweep in LateUpdate check whether this ID
            // still plays.
            uint id = AkSoundEngine.PostEvent(eventId, emitter, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
            // A playing ID of 0 marks a failed post.
            if (id == 0) throw new InvalidOperationException("Original time-fracture event failed to post.");
            playing[id] = Time.unscaledTime;
        } catch (Exception error) { Report(error); }
    }

    private void StopOwned() {
        if (AkSoundEngine.IsInitialized()) foreach (uint id in playing.Keys) AkSoundEngine.StopPlayingID(id);
        playing.Clear();
    }
    /// <summary>
    /// Saves the current slow state, so enabling again during the same slow is not taken as a new
    /// start.
    /// </summary>
    private void OnDisable() {
        StopOwned();
        fractureActive = body && delta && body.healthComponent && body.healthComponent.alive && delta.FractureRemaining > 0f;
        observedFractureSequence = delta ? delta.FractureSequence : 0u;
    }
    private void OnDestroy() { if (body) body.OnBodyDeath -= OnDeath; StopOwned(); if (emitter) { if (AkSoundEngine.IsInitialized()) AkSoundEngine.UnregisterGameObj(emitter); Destroy(emitter); } }
    private static void Report(Exception error) { if (!reported) { reported = true; CorePlugin.LogInfo("Original time-fracture SFX unavailable: " + error.Message); } }
    /// <summary>
    /// Lowercase hex without dashes, as the manifest's sha256 field is compared.
    /// </summary>
    private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }
    /// <summary>
    /// Lets the bank load ahead of the first slow; a failure is only reported, and the next play
    /// tries again.
    /// </summary>
    public static void Preload() { try { EnsureBank(); } catch (Exception error) { Report(error); } }
    private static void EnsureBank() {
        if (loaded) return;
        // Wwise must be running before anything is read; otherwise this throws and loaded stays
        // false.
        if (!AkSoundEngine.IsInitialized()) throw new InvalidOperationException("Native Wwise is not ready for time-fracture SFX.");
        string root = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio", "TimeFracture");
        // The manifest sits under the plugin assembly's folder, and every field below must match
        // exactly or loading stops with InvalidDataException.
        JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(root, "fracture-bank.json")));
        if ((int)manifest["schemaVersion"] != 1 || (string)manifest["status"] != "NATIVE_VERSION_150_TIMEFRACTURE_BANK" ||
            (int)manifest["bankVersion"] != 150 || (string)manifest["bankName"] != BankName ||
            (string)manifest["file"] != "Native/DeltaTimeFracture.bnk" || (string)manifest["sourceEvent"] != SourceEvent ||
            (uint)manifest["sourceEventId"] != SourceEventId || (int)manifest["clipCount"] != 4 ||
            !(bool)manifest["sourceGraph"]["originalNodePropertiesPreserved"] ||
            (bool)manifest["sourceWemBytesChanged"] || (bool)manifest["originalGlobalBusMixTransferred"] ||
            !(manifest["sourceEvents"] is JArray) || ((JArray)manifest["sourceEvents"]).Count != 1 ||
            !(manifest["excludedGlobalActions"] is JArray) || ((JArray)manifest["excludedGlobalActions"]).Count != 2)
            throw new InvalidDataException("Expected audited original time-fracture Play graph.");
        JObject sourceEvent = (JObject)manifest["sourceEvents"][0];
        uint expectedEvent = (uint)sourceEvent["eventId"];
        // The IDs Wwise derives from the event and bank names must equal the manifest values, so
        // the event posted later is the one named here.
        if ((string)sourceEvent["sourceEvent"] != SourceEvent || (uint)sourceEvent["sourceEventId"] != SourceEventId ||
            (string)sourceEvent["eventName"] != PrivateEvent || (bool)sourceEvent["containsInfiniteSourceLoop"] ||
            AkSoundEngine.GetIDFromString(PrivateEvent) != expectedEvent || AkSoundEngine.GetIDFromString(SourceEvent) != SourceEventId ||
            AkSoundEngine.GetIDFromString(BankName) != (uint)manifest["bankId"])
            throw new InvalidDataException("Time-fracture source/private event identity mismatch.");
        HashSet<string> ids = new HashSet<string>();
        // Clip IDs must come from the fixed set of four with no repeats; the count check after the
        // loop rejects a list missing any of them.
        foreach (JObject entry in manifest["clips"]) {
            string clipId = (string)entry["id"];
            if ((clipId != "9058358" && clipId != "9909444" && clipId != "26313275" && clipId != "155176434") || !ids.Add(clipId)) throw new InvalidDataException("Original time-fracture media inventory mismatch.");
        }
        if (ids.Count != 4) throw new InvalidDataException("Original time-fracture media incomplete.");
        byte[] data = File.ReadAllBytes(Path.Combine(root, "Native", "DeltaTimeFracture.bnk"));
        // The file must be 64 bytes to 256 KiB, match the manifest's byte count and hash before it
        // reaches native code.
        if (data.Length < 64 || data.Length > 262144 || data.Length != (int)manifest["bytes"] || Hash(data) != (string)manifest["sha256"])
            throw new InvalidDataException("Time-fracture private bank integrity mismatch.");
        IntPtr raw = Marshal.AllocHGlobal(data.Length + 15);
        uint id;
        AKRESULT result;
        // The pointer is rounded up to a 16-byte boundary inside a block 15 bytes larger. Example:
        // raw 0x1003 plus 15 is 0x1012, masked to 0x1010. The block is freed in finally whether or
        // not the load throws.
        try { IntPtr ptr = new IntPtr((raw.ToInt64() + 15L) & ~15L); Marshal.Copy(data, 0, ptr, data.Length); result = AkSoundEngine.LoadBankMemoryCopy(ptr, (uint)data.Length, out id); }
        finally { Marshal.FreeHGlobal(raw); }
        if (result != AKRESULT.AK_Success || id != (uint)manifest["bankId"]) {
            // A bank that loaded under an unexpected ID is unloaded before throwing, so no stray
            // bank stays in Wwise.
            if (result == AKRESULT.AK_Success) AkSoundEngine.UnloadBank(id, IntPtr.Zero);
            throw new InvalidOperationException("Original time-fracture bank load failed: " + result);
        }
        bankId = id; eventId = expectedEvent; loaded = true;
        CorePlugin.LogInfo("Delta original time-fracture SFX: AVATAR_TIMESLOW_START, unchanged 4 WEM / 2 Play layers, private native Wwise bank loaded; local gameplay entry adapted.");
    }
    /// <summary>
    /// Stops every instance's sounds before unloading and resets the IDs, so the next EnsureBank
    /// loads and checks the bank again.
    /// </summary>
    public static void Shutdown() { foreach (DeltaFractureAudio instance in UnityEngine.Object.FindObjectsOfType<DeltaFractureAudio>()) instance.StopOwned(); if (loaded && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero); loaded = false; bankId = 0u; eventId = 0u; }
}
}
