/*
 * Plays character voice lines through the Wwise sound engine from a private bank stored beside the
 * plugin. Load reads voices.json once, checks every listed WAV against its SHA-256 hash, and fills
 * the tables mapping ids to bytes and keys to clip sequences. EnsureNativeBank then checks the
 * game's Init bank version, verifies the private bank, loads it from memory, and maps clip ids to
 * event ids. Each DeltaVoice component on a body starts appear, move and hurt lines and tracks one
 * playing id. The static TryPlay picks the next clip for each key in rotation, gated by cooldowns
 * and priority. Validation helpers report the manifests and decode WAVs into Unity clips, and
 * Shutdown releases all of it.
 */
using BepInEx;
using EntityStates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaVoice : MonoBehaviour
    {
        /// <summary>
        /// Clip id to the file bytes whose hash matched the manifest.
        /// </summary>
        static readonly Dictionary<string, byte[]> waves = new Dictionary<string, byte[]>();
        /// <summary>
        /// Unity clips built only by GetClipForValidation, cached per id.
        /// </summary>
        static readonly Dictionary<string, AudioClip> auditClips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Voice key, such as "hurt", to the ordered clip ids it rotates through.
        /// </summary>
        static readonly Dictionary<string, string[]> events = new Dictionary<string, string[]>();
        /// <summary>
        /// Clip id to Wwise event id, filled only after the bank loads.
        /// </summary>
        static readonly Dictionary<string, uint> nativeEvents = new Dictionary<string, uint>();
        /// <summary>
        /// Rotation cursor per key; it is static, so all bodies share one rotation.
        /// </summary>
        static readonly Dictionary<string, int> choices = new Dictionary<string, int>();
        static JObject manifest, native;
        static string directory;
        static uint bankId;
        static AKRESULT nativeLoadResult;
        /// <summary>
        /// reported makes only the first playback failure get logged.
        /// </summary>
        static bool bankLoaded, reported;
        CharacterBody body;
        GameObject emitter;
        /// <summary>
        /// A playingId of 0 means no line is playing.
        /// </summary>
        uint playingId;
        int priority;
        /// <summary>
        /// endTime estimates when the current line finishes; the next* fields are cooldown
        /// deadlines in unscaled time.
        /// </summary>
        float endTime, nextHurt, nextMove, nextAppear;
        bool moving, started;
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // The death handler is removed again in OnDestroy.
            if (body) body.OnBodyDeath += OnDeath;
        }
        void Start()
        {
            // Outside a run nothing plays here, and started stays false so Update plays the appear
            // line once a run exists.
            if (!Run.instance) return;
            started = true;
            TryPlay(body, "appear");
        }
        void Update()
        {
            // Losing the body or the run stops any current line.
            if (!body || !Run.instance) { Stop(); return; }
            if (!started) { started = true; TryPlay(body, "appear"); }
            // Walking means horizontal speed squared above 0.4, about 0.63 units per second;
            // vertical speed is ignored.
            bool walking = body.characterMotor && new Vector2(body.characterMotor.velocity.x, body.characterMotor.velocity.z).sqrMagnitude > 0.4f;
            // The move line plays only on the step from standing to walking, and at most once
            // every 8 seconds.
            if (walking && !moving && Time.unscaledTime >= nextMove) { TryPlay(body, "move"); nextMove = Time.unscaledTime + 8f; }
            moving = walking;
            if (emitter)
            {
                AkSoundEngine.SetObjectPosition(emitter, body.transform);
                // Position and volume are reapplied every frame, so the emitter follows the body
                // and volume changes reach a line already playing.
                AkSoundEngine.SetGameObjectOutputBusVolume(emitter, null, RelativeVolume);
            }
        }
        void OnDestroy()
        {
            if (body) body.OnBodyDeath -= OnDeath;
            Stop();
            // The emitter is unregistered from the sound engine before its object is destroyed.
            if (emitter) { AkSoundEngine.UnregisterGameObj(emitter); Destroy(emitter); }
        }
        void OnDeath(CharacterBody dying) { Stop(); }
        void Stop()
        {
            if (playingId != 0U) { AkSoundEngine.StopPlayingID(playingId); playingId = 0U; }
        }
        static float RelativeVolume
        {
            // Disabled voices give 0; otherwise the configured volume is clamped to [0,1].
            get { return CorePlugin.VoicesEnabled.Value ? Mathf.Clamp01(CorePlugin.VoiceVolume.Value) : 0f; }
        }
        public static void NotifyDamage(DamageDealtMessage message)
        {
            // Any damaged victim is tried, but TryPlay returns false for bodies without an active
            // DeltaVoice.
            if (message.victim && message.damage > 0f) TryPlay(message.victim.GetComponent<CharacterBody>(), "hurt");
        }
        public static bool TryPlay(CharacterBody owner, string key)
        {
            // The death key is always refused.
            if (key == "death") return false;
            if (!owner || !Run.instance || Application.isBatchMode || !CorePlugin.VoicesEnabled.Value) return false;
            var voice = owner.GetComponent<DeltaVoice>();
            if (!voice || !voice.isActiveAndEnabled) return false;
            try
            {
                Load();
                string[] sequence;
                if (!events.TryGetValue(key, out sequence) || sequence.Length == 0) return false;
                // Priorities are hurt 4, appear 2, move 1, and any other key 3.
                int candidatePriority = key == "hurt" ? 4 : key == "move" ? 1 : key == "appear" ? 2 : 3;
                if (key == "appear")
                {
                    // The cooldown is taken before the priority check below, so a refused attempt
                    // still starts the 3 s appear or 1.2 s hurt cooldown.
                    if (Time.unscaledTime < voice.nextAppear) return false;
                    voice.nextAppear = Time.unscaledTime + 3f;
                }
                if (key == "hurt")
                {
                    if (Time.unscaledTime < voice.nextHurt) return false;
                    voice.nextHurt = Time.unscaledTime + 1.2f;
                }
                // A line still inside its expected time blocks only lower-priority keys, so hurt
                // (4) cuts off move (1) but not the reverse.
                if (voice.playingId != 0U && Time.unscaledTime < voice.endTime && voice.priority > candidatePriority) return false;
                EnsureNativeBank();
                if (!voice.emitter)
                {
                    voice.emitter = new GameObject("DeltaOriginalVoiceEmitter");
                    voice.emitter.transform.SetParent(owner.transform, false);
                    // A failed registration throws into the catch below, like every other failure
                    // in this block.
                    if (AkSoundEngine.RegisterGameObj(voice.emitter, "Delta original Artifact voices") != AKRESULT.AK_Success) throw new InvalidOperationException("Native voice emitter registration failed.");
                }
                // An unseen key starts at cursor 0. With 3 clips and cursor 2, clip index 2 plays
                // and 0 is stored.
                int cursor; choices.TryGetValue(key, out cursor);
                choices[key] = (cursor + 1) % sequence.Length;
                string id = sequence[cursor % sequence.Length];
                // The current line is stopped before the new one is posted, so each body plays at
                // most one line.
                voice.Stop(); AkSoundEngine.SetObjectPosition(voice.emitter, owner.transform); AkSoundEngine.SetGameObjectOutputBusVolume(voice.emitter, null, RelativeVolume);
                voice.playingId = AkSoundEngine.PostEvent(nativeEvents[id], voice.emitter, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
                if (voice.playingId == 0U) throw new InvalidOperationException("Native voice event did not post: " + id);
                voice.priority = candidatePriority;
                // The expected end is the manifest duration plus 0.1 s.
                voice.endTime = Time.unscaledTime + Duration(id) + 0.1f;
                return true;
            }
            catch (Exception exception)
            {
                // Failures return false; only the first one is logged.
                if (!reported) { reported = true; CorePlugin.LogInfo("Delta voice playback unavailable: " + exception.Message); }
                return false;
            }
        }
        static float Duration(string id)
        {
            // Linear scan of the manifest; an unknown id throws, and TryPlay catches it.
            foreach (JObject clip in manifest["clips"]) if ((string)clip["id"] == id) return (float)clip["durationSeconds"];
            throw new InvalidDataException("Unknown original voice.");
        }
        static string Sha(byte[] data)
        {
            // Lowercase hex without dashes, the form the manifest hashes are compared against.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        static string AssetPath(string file)
        {
            string path = Path.GetFullPath(Path.Combine(directory, file));
            // The resolved path must lie inside the asset folder, compared without regard to case,
            // so a file entry that climbs out with ".." is rejected.
            if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Voice path escapes its asset folder.");
            return path;
        }
        static void Load()
        {
            // manifest is assigned only after every check passes, so a failed load is retried on
            // the next call.
            if (manifest != null) return;
            directory = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio");
            JObject document = JObject.Parse(File.ReadAllText(Path.Combine(directory, "voices.json")));
            if ((int)document["schemaVersion"] != 1 || (string)document["status"] != "SOURCE_ARTIFACT_VOICES_RECOVERED") throw new InvalidDataException("Original Delta voice provenance missing.");
            Dictionary<string, byte[]> decoded = new Dictionary<string, byte[]>();
            foreach (JObject clip in document["clips"])
            {
                string id = (string)clip["id"]; byte[] data = File.ReadAllBytes(AssetPath((string)clip["file"]));
                // A duplicate id or a hash mismatch rejects the whole manifest.
                if (decoded.ContainsKey(id) || Sha(data) != (string)clip["sha256"]) throw new InvalidDataException("Original voice identity/hash mismatch: " + id);
                decoded[id] = data;
            }
            foreach (JProperty map in ((JObject)document["events"]).Properties())
            {
                List<string> ids = new List<string>();
                // Every clip an event names must be one of the decoded clips.
                foreach (JToken token in map.Value) { string id = (string)token; if (!decoded.ContainsKey(id)) throw new InvalidDataException("Voice event references missing media: " + map.Name); ids.Add(id); }
                events[map.Name] = ids.ToArray();
            }
            // Clip bytes enter the shared table only after every clip and event check has passed.
            foreach (KeyValuePair<string, byte[]> entry in decoded) waves[entry.Key] = entry.Value;
            manifest = document;
            CorePlugin.LogInfo("Delta original voice assets: " + waves.Count + " verified Artifact PCM files, " + (string)manifest["language"] + "; playback uses native Wwise.");
        }
        public static void LoadOriginalVoices()
        {
            Load();
        }
        public static void EnsureNativeBank()
        {
            Load();
            if (bankLoaded) return;
            // The bank cannot load before the sound engine is initialized, so this throws instead.
            if (!AkSoundEngine.IsInitialized()) throw new InvalidOperationException("Native Wwise is not initialized.");
            JObject bank = JObject.Parse(File.ReadAllText(Path.Combine(directory, "native-bank.json")));
            if ((int)bank["schemaVersion"] != 1 || (string)bank["status"] != "NATIVE_VERSION_150_VOICE_BANK" || (int)bank["bankVersion"] != 150) throw new InvalidDataException("Current-format private voice bank evidence missing.");
            string initPath = Path.Combine(new[] { Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows", "Init.bnk" });
            // The Init bank must begin with the BKHD tag; after skipping the chunk size, the next
            // value is the bank version and must be 150.
            using (BinaryReader init = new BinaryReader(File.OpenRead(initPath))) { if (Encoding.ASCII.GetString(init.ReadBytes(4)) != "BKHD") throw new InvalidDataException("Native Init bank header missing."); init.ReadUInt32(); if (init.ReadUInt32() != 150U) throw new InvalidDataException("Native Wwise bank version changed; voice bank needs regeneration."); }
            byte[] data = File.ReadAllBytes(AssetPath((string)bank["file"]));
            // The bank must be between 64 and 16,000,000 bytes and match its recorded hash.
            if (data.Length < 64 || data.Length > 16000000 || Sha(data) != (string)bank["sha256"]) throw new InvalidDataException("Private voice bank size/hash mismatch.");
            Dictionary<string, uint> ids = new Dictionary<string, uint>();
            foreach (JObject clip in bank["clips"])
            {
                string id = (string)clip["id"], eventName = (string)clip["eventName"]; uint expected = (uint)clip["eventId"];
                // Each event name must hash through GetIDFromString to its recorded event id and
                // refer to a known clip.
                if (!waves.ContainsKey(id) || AkSoundEngine.GetIDFromString(eventName) != expected || ids.ContainsKey(id)) throw new InvalidDataException("Private voice event identity mismatch.");
                ids[id] = expected;
            }
            // There must be exactly one event per loaded clip.
            if (ids.Count != waves.Count) throw new InvalidDataException("Private voice bank is incomplete.");
            // Allocates 15 extra bytes so the copy can start on a 16-byte boundary: a block at
            // 0x1003 gives (0x1003+15) & ~15 = 0x1010.
            IntPtr raw = Marshal.AllocHGlobal(data.Length + 15);
            AKRESULT result;
            try { IntPtr aligned = new IntPtr(raw.ToInt64() + 15 & ~15L); Marshal.Copy(data, 0, aligned, data.Length); result = AkSoundEngine.LoadBankMemoryCopy(aligned, (uint)data.Length, out bankId); }
            finally { Marshal.FreeHGlobal(raw); }
            nativeLoadResult = result;
            // A load that succeeds with an unexpected bank id is unloaded before throwing.
            if (result != AKRESULT.AK_Success || bankId != (uint)bank["bankId"]) { if (result == AKRESULT.AK_Success) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero); throw new InvalidOperationException("Native private voice bank load failed: " + result); }
            // The event table is filled only after a successful load, which lets TryPlay assume
            // its ids exist.
            foreach (KeyValuePair<string, uint> entry in ids) nativeEvents[entry.Key] = entry.Value;
            native = bank; bankLoaded = true;
            CorePlugin.LogInfo("Delta private voice bank loaded: version150 / " + nativeEvents.Count + " original media / native SFX bus.");
        }
        public static string ValidateAssets()
        {
            Load();
            JArray clips = new JArray();
            // The report renames the manifest fields: sampleFrames to samples, sampleRate to
            // frequency, durationSeconds to length.
            foreach (JObject clip in manifest["clips"])
                clips.Add(new JObject(
                    new JProperty("id", clip["id"].DeepClone()),
                    new JProperty("samples", clip["sampleFrames"].DeepClone()),
                    new JProperty("channels", clip["channels"].DeepClone()),
                    new JProperty("frequency", clip["sampleRate"].DeepClone()),
                    new JProperty("length", clip["durationSeconds"].DeepClone())));
            return new JObject(new JProperty("status", "SOURCE_PCM16_VOICES_READY"), new JProperty("language", manifest["language"].DeepClone()), new JProperty("clips", clips), new JProperty("events", manifest["events"].DeepClone()), new JProperty("unityAudioUsedForPlayback", false)).ToString();
        }
        public static AudioClip GetClipForValidation(string id)
        {
            Load();
            AudioClip cached;
            // Each clip is decoded once and reused until Shutdown destroys it.
            if (auditClips.TryGetValue(id, out cached)) return cached;
            byte[] data = waves[id];
            int channels = 0, rate = 0, bits = 0, pcmOffset = 0, pcmLength = 0, format = 0;
            // A WAV needs at least 44 bytes, with RIFF at offset 0 and WAVE at offset 8.
            if (data.Length < 44 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") throw new InvalidDataException("Invalid original WAV.");
            int offset = 12;
            // Walks the RIFF chunks after the 12-byte header; each chunk has an 8-byte header and
            // odd sizes get one pad byte, so a 17-byte chunk advances 26.
            while (offset + 8 <= data.Length)
            {
                uint size = BitConverter.ToUInt32(data, offset + 4);
                // A chunk whose size runs past the buffer rejects the file.
                if (size > int.MaxValue || offset + 8L + size > data.Length) throw new InvalidDataException("Truncated original WAV.");
                int chunk = (int)size; string name = Encoding.ASCII.GetString(data, offset, 4);
                if (name == "fmt " && chunk >= 16) { format = BitConverter.ToUInt16(data, offset + 8); channels = BitConverter.ToUInt16(data, offset + 10); rate = BitConverter.ToInt32(data, offset + 12); bits = BitConverter.ToUInt16(data, offset + 22); }
                if (name == "data") { pcmOffset = offset + 8; pcmLength = chunk; }
                offset += 8 + chunk + (chunk & 1);
            }
            // Only plain 16-bit PCM, mono or stereo, at 8 to 96 kHz, with whole frames and at most
            // 32,000,000 data bytes, is accepted.
            if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || rate > 96000 || pcmLength < channels * 2 || pcmLength % (channels * 2) != 0 || pcmLength > 32000000) throw new InvalidDataException("Expected bounded PCM16 original WAV.");
            float[] samples = new float[pcmLength / 2];
            // Maps each 16-bit sample into [-1,1): -32768 gives -1.0 and 16384 gives 0.5.
            for (int index = 0; index < samples.Length; index++) samples[index] = BitConverter.ToInt16(data, pcmOffset + index * 2) / 32768f;
            // The clip length is in frames, so the sample count is divided by the channel count.
            AudioClip clip = AudioClip.Create("DeltaOriginalAudit_" + id, samples.Length / channels, channels, rate, false);
            if (!clip.SetData(samples, 0)) { Destroy(clip); throw new InvalidDataException("Native PCM audit upload failed."); }
            auditClips[id] = clip;
            return clip;
        }
        public static uint BeginNativeValidationPlayback(GameObject emitter, string id)
        {
            EnsureNativeBank();
            // Posts straight to the given emitter, without the priority, cooldown or rotation
            // rules of TryPlay.
            return AkSoundEngine.PostEvent(nativeEvents[id], emitter, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
        }
        public static string ValidateNativeBank()
        {
            EnsureNativeBank();
            return new JObject(new JProperty("status", "NATIVE_WWISE_PRIVATE_BANK_LOADED"), new JProperty("loadResult", nativeLoadResult.ToString()), new JProperty("bankId", bankId), new JProperty("bankVersion", 150), new JProperty("media", nativeEvents.Count), new JProperty("sha256", native["sha256"].DeepClone())).ToString();
        }
        public static void Shutdown()
        {
            // Every playing line is stopped before the bank is unloaded.
            foreach (DeltaVoice voice in UnityEngine.Object.FindObjectsOfType<DeltaVoice>()) voice.Stop();
            if (bankLoaded && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
            bankLoaded = false; nativeEvents.Clear(); native = null;
            foreach (AudioClip clip in auditClips.Values) if (clip) Destroy(clip);
            // Clearing manifest lets the next Load read the assets again.
            auditClips.Clear(); waves.Clear(); events.Clear(); choices.Clear(); manifest = null;
        }
    }
}
