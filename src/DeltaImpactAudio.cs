/*
 * Loads a custom Wwise sound bank once and plays per-material impact events on Unity objects.
 * EnsureBank checks a JSON contract, the game's own Init.bnk version, and the bank's size, SHA-256
 * and IDs. Only after all checks pass does it load the bank from memory and fill the shared
 * material-to-event table. PlayAtPoint calls EnsureBank on every use, registers the emitter
 * through a DeltaImpactAudio component on it, and posts the event. Each component stops its own
 * playing IDs and unregisters its object when disabled or destroyed, and Shutdown does this for
 * all of them before unloading the bank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaImpactAudio : MonoBehaviour
    {
        /// <summary>
        /// loaded is set only after a fully successful load; reported limits failure logging to one
        /// message, and Shutdown does not reset it.
        /// </summary>
        private static bool loaded, reported;
        /// <summary>
        /// ID returned by the sound engine for the loaded bank, needed to unload it in EnsureBank's
        /// failure path and in Shutdown.
        /// </summary>
        private static uint bankId;
        /// <summary>
        /// Material name to Wwise event ID, shared by all emitters; it is filled only once the bank
        /// has loaded.
        /// </summary>
        private static readonly Dictionary<string, uint> events = new Dictionary<string, uint>();
        /// <summary>
        /// Playing IDs posted on this component's object, stopped together in StopOwned.
        /// </summary>
        private readonly List<uint> playing = new List<uint>();
        private bool registered;

        /// <summary>
        /// Returns the SHA-256 digest as lowercase hex without separators, so BitConverter's
        /// "AB-01" becomes "ab01", which is the form compared against the contract's sha256 value.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static void EnsureBank()
        {
            // A failed attempt leaves loaded false, so the next call repeats every check from the
            // start.
            if (loaded) return;
            if (!AkSoundEngine.IsInitialized()) throw new InvalidOperationException("Wwise not ready for original impact audio.");
            string dir = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio", "Impact");
            JObject contract = JObject.Parse(File.ReadAllText(Path.Combine(dir, "impact.json")));
            // Every contract field must match these exact values; any mismatch throws before any
            // file or engine state is touched.
            if ((int)contract["schemaVersion"] != 1 ||
                (string)contract["status"] != "NATIVE_V150_SOURCE_HEAVY_SWORD_IMPACT_BANK" ||
                (int)contract["bankVersion"] != 150 || (string)contract["bankName"] != "LocalDeltaHit_PrivateImpact" ||
                !(bool)contract["sourceGraphRandomLayersPreserved"] || !(bool)contract["sourceSwitchSelectionSpecialized"])
                throw new InvalidDataException("Private original impact bank contract mismatch.");
            if ((string)contract["file"] != "DeltaImpactSfx.bnk") throw new InvalidDataException("Unexpected original impact bank path.");
            string nativeInit = Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows", "Init.bnk");
            using (BinaryReader r = new BinaryReader(File.OpenRead(nativeInit)))
            {
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "BKHD") throw new InvalidDataException("Native Init header missing.");
                // Skips the 32-bit field after the four-byte tag so the next read lands on the
                // version compared against 150.
                r.ReadUInt32();
                if (r.ReadUInt32() != 150u) throw new InvalidDataException("Native Wwise version changed.");
            }
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "DeltaImpactSfx.bnk"));
            // The bank must be between 64 and 4,000,000 bytes, match the contract's length and
            // hash, and have a name whose engine ID equals the contract's bankId.
            if (bytes.Length < 64 || bytes.Length > 4000000 || bytes.Length != (int)contract["bytes"] ||
                Hash(bytes) != (string)contract["sha256"] || AkSoundEngine.GetIDFromString((string)contract["bankName"]) != (uint)contract["bankId"])
                throw new InvalidDataException("Private original impact bank identity mismatch.");
            Dictionary<string, uint> expected = new Dictionary<string, uint>();
            foreach (JObject row in contract["events"])
            {
                string material = (string)row["material"], eventName = (string)row["eventName"];
                uint eventId = (uint)row["eventId"];
                // For material "mech", the event name must be exactly
                // "Play_LocalDeltaHit_HeavySword_mech" and hash to the listed eventId; a repeated
                // material is rejected.
                if ((string)row["sourceEvent"] != "DR_IMP" || (uint)row["sourceEventId"] != 946132132u ||
                    string.IsNullOrEmpty(material) || eventName != "Play_LocalDeltaHit_HeavySword_" + material ||
                    AkSoundEngine.GetIDFromString(eventName) != eventId || expected.ContainsKey(material))
                    throw new InvalidDataException("Original impact event identity mismatch.");
                expected.Add(material, eventId);
            }
            // Exactly five materials are accepted, all named here, so the "flesh" fallback in
            // PlayAtPoint always has an entry.
            if (expected.Count != 5 || !expected.ContainsKey("flesh") || !expected.ContainsKey("mech") ||
                !expected.ContainsKey("armor_physics") || !expected.ContainsKey("armor_energy") || !expected.ContainsKey("other"))
                throw new InvalidDataException("Original impact material branches incomplete.");
            // Allocates 15 extra bytes so a 16-byte-aligned start still fits the whole bank. For
            // example, raw 0x1003 rounds up to 0x1010, which lies within the padding.
            IntPtr raw = Marshal.AllocHGlobal(bytes.Length + 15);
            AKRESULT result;
            try
            {
                IntPtr aligned = new IntPtr((raw.ToInt64() + 15) & ~(long)15);
                Marshal.Copy(bytes, 0, aligned, bytes.Length);
                result = AkSoundEngine.LoadBankMemoryCopy(aligned, (uint)bytes.Length, out bankId);
            }
            finally { Marshal.FreeHGlobal(raw); }
            if (result != AKRESULT.AK_Success || bankId != (uint)contract["bankId"])
            {
                // If the load worked but produced an unexpected ID, the bank is unloaded before
                // throwing, so the engine never holds a bank while loaded is false.
                if (result == AKRESULT.AK_Success) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
                throw new InvalidOperationException("Original impact bank load failed: " + result);
            }
            foreach (KeyValuePair<string, uint> pair in expected) events.Add(pair.Key, pair.Value);
            loaded = true;
            CorePlugin.LogInfo("Delta original heavy-sword impact audio loaded: 5 material branches / 25 unchanged source media.");
        }

        public static uint PlayAtPoint(GameObject emitter, string material)
        {
            // Returns 0 without touching the engine for a missing emitter, batch mode, disabled
            // combat audio or zero volume; failures below also return 0.
            if (!emitter || Application.isBatchMode || !CorePlugin.CombatAudioEnabled.Value || CorePlugin.CombatAudioVolume.Value <= 0f) return 0;
            try
            {
                EnsureBank();
                uint id;
                // An empty or unknown material falls back to the flesh event.
                if (string.IsNullOrEmpty(material) || !events.TryGetValue(material, out id)) id = events["flesh"];
                DeltaImpactAudio component = emitter.GetComponent<DeltaImpactAudio>();
                if (!component) component = emitter.AddComponent<DeltaImpactAudio>();
                // Registration happens once per component; StopOwned clears the flag so a later
                // call registers the object again.
                if (!component.registered)
                {
                    if (AkSoundEngine.RegisterGameObj(emitter, "Delta original heavy-sword impact") != AKRESULT.AK_Success)
                        throw new InvalidOperationException("Impact emitter registration failed.");
                    component.registered = true;
                }
                AkSoundEngine.SetObjectPosition(emitter, emitter.transform);
                // The configured volume is clamped to 0..1, so 1.5 plays at 1.
                AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, Mathf.Clamp01(CorePlugin.CombatAudioVolume.Value));
                uint posting = AkSoundEngine.PostEvent(id, emitter);
                if (posting == 0) throw new InvalidOperationException("Original impact event did not post.");
                component.playing.Add(posting);
                return posting;
            }
            catch (Exception error)
            {
                // Only the first failure is logged; later failures return 0 silently.
                if (!reported) { reported = true; CorePlugin.LogInfo("Original impact audio unavailable: " + error.Message); }
                return 0;
            }
        }

        private void StopOwned()
        {
            // Engine calls are skipped when Wwise is gone, but the local list and flag are still
            // reset.
            if (AkSoundEngine.IsInitialized())
            {
                foreach (uint posting in playing) AkSoundEngine.StopPlayingID(posting);
                if (registered) AkSoundEngine.UnregisterGameObj(gameObject);
            }
            playing.Clear(); registered = false;
        }
        private void OnDisable() { StopOwned(); }
        private void OnDestroy() { StopOwned(); }

        public static void Shutdown()
        {
            // FindObjectsOfType returns only active components; disabled ones have already stopped
            // their sounds through OnDisable.
            foreach (DeltaImpactAudio component in UnityEngine.Object.FindObjectsOfType<DeltaImpactAudio>()) component.StopOwned();
            if (loaded && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
            loaded = false; events.Clear();
        }
    }
}
