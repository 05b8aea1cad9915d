/*
 * Plays a character's voice lines through Wwise after checking the audio assets on disk. Load
 * reads a manifest, checks every wave file against its SHA-256 and builds the event-to-clip lists.
 * EnsureNativeBank then checks the private bank's metadata and the game's Init bank version, and
 * loads the bank from memory. Each body's component asks TryPlay for "appear", "move" and "hurt"
 * lines, and TryPlay applies cooldowns, priority and round-robin clip choice on a lazily created
 * child emitter. All loaded data sits in static dictionaries shared by every instance until
 * Shutdown clears them, so the next call reloads from disk.
 */
using AK.Wwise;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
namespace FendaVel {
	public sealed class DeltaVoice : MonoBehaviour {
		/// <summary>
		/// Clip id to file bytes, copied in only after every clip in the manifest has passed its
		/// hash check; the native bank must list exactly these ids.
		/// </summary>
		static readonly Dictionary<string,byte[]> waves=new Dictionary<string,byte[]>();
		static readonly Dictionary<string,AudioClip> auditClips=new Dictionary<string,AudioClip>();
		static readonly Dictionary<string,string[]> events=new Dictionary<string,string[]>();
		static readonly Dictionary<string,uint> nativeEvents=new Dictionary<string,uint>();
		/// <summary>
		/// Round-robin cursor per key, shared by all instances, so two bodies playing the same key
		/// advance one common sequence.
		/// </summary>
		static readonly Dictionary<string,int> choices=new Dictionary<string,int>();
		/// <summary>
		/// Set once per load and cleared by Shutdown; bankLoaded gates EnsureNativeBank so the bank
		/// is loaded into Wwise at most once.
		/// </summary>
		static JObject manifest,native; static string directory; static uint bankId=0; static AKRESULT nativeLoadResult; static bool bankLoaded=false;
		CharacterBody body; GameObject emitter; uint playingId=0; int priority=0;
		/// <summary>
		/// reported is static, so only the first playback failure in the process is logged, for all
		/// bodies together.
		/// </summary>
		float endTime=0f,nextHurt=0f,nextMove=0f,nextAppear=0f; bool moving=false,started=false; static bool reported=false;
		void Awake(){ body=GetComponent<CharacterBody>(); if(body)body.OnBodyDeath+=OnDeath; }
		/// <summary>
		/// If no run exists yet, Update plays "appear" later through the started flag, so the line
		/// is not lost.
		/// </summary>
		void Start(){ if(Run.instance){started=true;TryPlay(body,"appear");} }
		void Update(){ if(!body||!Run.instance){Stop();return;} if(!started){started=true;TryPlay(body,"appear");}
			// Only horizontal speed counts, so falling straight down never triggers "move";
			// sqrMagnitude over 0.4 means a speed above about 0.63 units per second.
			bool isMoving=body.characterMotor && new Vector2(body.characterMotor.velocity.x,body.characterMotor.velocity.z).sqrMagnitude>0.4f;
			// Movement is rare and cooldown gated.
			if(isMoving&&!moving&&Time.unscaledTime>=nextMove){ TryPlay(body,"move"); nextMove=Time.unscaledTime+8f; }
			moving=isMoving;
			// The current RelativeVolume is pushed to the emitter every frame; if that reports
			// failure, the line still playing is cut off.
			if(emitter&&!RefreshEmitterVolume())Stop();
		}
		void OnDisable(){Stop();}
		/// <summary>
		/// The emitter is unregistered from Wwise before its GameObject is destroyed.
		/// </summary>
		void OnDestroy(){ if(body)body.OnBodyDeath-=OnDeath; Stop(); if(emitter){AkSoundEngine.UnregisterGameObj(emitter);UnityEngine.Object.Destroy(emitter);} }
		void OnDeath(CharacterBody dying){Stop();}
		/// <summary>
		/// A playingId of 0 means nothing is playing; TryPlay also treats a 0 from PostEvent as
		/// failure.
		/// </summary>
		void Stop(){ if(playingId!=0){AkSoundEngine.StopPlayingID(playingId);playingId=0;} }
		/// <summary>
		/// Returns 0 when voices are disabled, and otherwise the setting clamped to [0,1], so 1.5
		/// plays at 1.
		/// </summary>
		static float RelativeVolume{get{return CorePlugin.VoicesEnabled.Value?Mathf.Clamp01(CorePlugin.VoiceVolume.Value):0f;}}
		bool RefreshEmitterVolume(){return DeltaAudioGain.TryApply(emitter,body,RelativeVolume);}
		/// <summary>
		/// Ranks keys: parry, counter and dodge 5, hurt 4, unlisted keys 3, appear 2, move 1; a
		/// higher rank can cut off a lower one.
		/// </summary>
		static int Priority(string key){ return key=="parryStart"||key=="counter"||key=="counterAuto"||key=="dodge"||key=="dodgeBackward"?5:key=="hurt"?4:key=="move"?1:key=="appear"?2:3; }
		/// <summary>
		/// Only positive damage counts; a victim without an active DeltaVoice is rejected inside
		/// TryPlay.
		/// </summary>
		public static void NotifyDamage(DamageDealtMessage message) { if(message.victim&&message.damage>0f)TryPlay(message.victim.GetComponent<CharacterBody>(),"hurt"); }
		public static bool TryPlay(CharacterBody owner,string key){
			// Dodge is silent.
			if(key=="dodge"||key=="dodgeBackward")return false;
			// A dead Delta must not play a death voice over its silent-death pose.
			if(key=="death")return false;
			if(!owner||!Run.instance||UnityEngine.Application.isBatchMode||!CorePlugin.VoicesEnabled.Value)return false;
			DeltaVoice voice=owner.GetComponent<DeltaVoice>(); if(!voice||!voice.isActiveAndEnabled)return false;
			// Load runs once and throws on bad assets; the catch below turns that into a false
			// return.
			try{ Load(); string[] sequence;
				if(!events.TryGetValue(key,out sequence)||sequence.Length==0)return false;
				// The appear and hurt cooldowns are set before the priority and volume checks, so
				// a line refused there still uses up its cooldown.
				int candidatePriority=Priority(key); if(key=="appear"){if(Time.unscaledTime<voice.nextAppear)return false;voice.nextAppear=Time.unscaledTime+3f;}
				if(key=="hurt"){if(Time.unscaledTime<voice.nextHurt)return false; voice.nextHurt=Time.unscaledTime+1.2f;}
				// A line is refused only while a higher-ranked one is still inside its endTime.
				// Example: a counter (5) until t=12.5 blocks a hurt (4) at t=11, but an equal rank
				// interrupts.
				if(voice.playingId!=0&&Time.unscaledTime<voice.endTime&&voice.priority>candidatePriority)return false;
				if(RelativeVolume<=0f)return false;
				// The emitter is made once per component and parented with worldPositionStays
				// false, so it sits at the body's origin.
				EnsureNativeBank(); if(!voice.emitter){voice.emitter=new GameObject("DeltaOriginalVoiceEmitter");voice.emitter.transform.SetParent(owner.transform,false);
					if(AkSoundEngine.RegisterGameObj(voice.emitter,"Delta original Artifact voices")!=AKRESULT.AK_Success)throw new InvalidOperationException("Native voice emitter registration failed.");}
				// With 3 clips, a cursor of 0 plays clip 0 and stores 1, then 2, then wraps to 0;
				// the modulo on reading keeps the index in range.
				int i; choices.TryGetValue(key,out i); choices[key]=(i+1)%sequence.Length; string clipId=sequence[i%sequence.Length];
				// The old line is stopped before the new one is posted, so each body plays at most
				// one voice line.
				voice.Stop();
				if(!voice.RefreshEmitterVolume())return false;
				voice.playingId=AkSoundEngine.PostEvent(nativeEvents[clipId],voice.emitter,(uint)AkCallbackType.AK_EnableGetSourcePlayPosition,(AkCallbackManager.EventCallback)null,null); if(voice.playingId==0)throw new InvalidOperationException("Native voice event did not post: "+clipId);
				// endTime is the manifest duration plus 0.1 s; a 2.4 s clip started at t=10 holds
				// its priority until t=12.5.
				voice.priority=candidatePriority; voice.endTime=Time.unscaledTime+Duration(clipId)+.1f; return true;
			}catch(Exception e){ if(!reported){reported=true;CorePlugin.LogInfo("Delta voice playback unavailable: "+e.Message);} return false; }
		}
		/// <summary>
		/// Does a linear scan of the manifest, and throws for an id it does not list.
		/// </summary>
		static float Duration(string id){foreach(JObject c in manifest["clips"])if((string)c["id"]==id)return(float)c["durationSeconds"];throw new InvalidDataException("Unknown original voice.");}
		/// <summary>
		/// Gives lowercase hex with no dashes, the form the manifest hashes are compared in.
		/// </summary>
		static string Sha(byte[]data){using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
		/// <summary>
		/// Rejects any path that does not resolve inside the audio folder. Requiring root plus a
		/// separator also rejects a sibling folder that shares the prefix, such as "AudioX"; the
		/// comparison ignores case.
		/// </summary>
		static string AssetPath(string file){string root=Path.GetFullPath(directory),full=Path.GetFullPath(Path.Combine(root,file));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Voice path escapes its asset folder.");return full;}
		/// <summary>
		/// manifest is assigned last, so a failed load leaves it null and the next call tries
		/// again.
		/// </summary>
		static void Load(){ if(manifest!=null)return;
			// Runtime playback uses the Wwise path; only validation builds an AudioClip
			// from a verified file.
			directory=Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location),"Assets","Audio"); JObject document=JObject.Parse(File.ReadAllText(Path.Combine(directory,"voices.json")));
			if((int)document["schemaVersion"]!=1||(string)document["status"]!="SOURCE_ARTIFACT_VOICES_RECOVERED")throw new InvalidDataException("Original Delta voice provenance missing.");
			Dictionary<string,byte[]> loaded=new Dictionary<string,byte[]>();
			// A duplicate id or a hash mismatch aborts the whole load before anything reaches
			// waves.
			foreach(JObject asset in (JArray)document["clips"]){string id=(string)asset["id"];byte[]data=File.ReadAllBytes(AssetPath((string)asset["file"]));if(loaded.ContainsKey(id)||Sha(data)!=(string)asset["sha256"])throw new InvalidDataException("Original voice identity/hash mismatch: "+id);loaded[id]=data;}
			// Every clip an event names must be a verified clip, so TryPlay never picks an id
			// without media.
			foreach(JProperty ev in ((JObject)document["events"]).Properties()){List<string> clips=new List<string>();foreach(JToken c in (JArray)ev.Value){string id=(string)c;if(!loaded.ContainsKey(id))throw new InvalidDataException("Voice event references missing media: "+ev.Name);clips.Add(id);}events[ev.Name]=clips.ToArray();}
			foreach(KeyValuePair<string,byte[]> clip in loaded)waves[clip.Key]=clip.Value; manifest=document; CorePlugin.LogInfo("Delta original voice assets: "+waves.Count+" verified same-character PCM files, "+(string)manifest["language"]+"; native Wwise playback, scoped Volume RTPC / continuous local listener distance 5m-40m.");
		}
		public static void LoadOriginalVoices(){Load();}
		/// <summary>
		/// Needs Load first for directory and waves, and Wwise must already be initialized.
		/// </summary>
		public static void EnsureNativeBank(){Load();if(bankLoaded)return;if(!AkSoundEngine.IsInitialized())throw new InvalidOperationException("Native Wwise is not initialized.");
			JObject bank=JObject.Parse(File.ReadAllText(Path.Combine(directory,"native-bank.json")));
			if((int)bank["schemaVersion"]!=1||(string)bank["status"]!="NATIVE_VERSION_150_VOICE_BANK"||(int)bank["bankVersion"]!=150)throw new InvalidDataException("Current-format private voice bank evidence missing.");
			// The recorded RTPC name, id and floor must match these constants, and Wwise's own
			// hash of the name must give the same id.
			if((string)bank["distanceGainRtpcName"]!="DeltaPrivateDistanceGain_v147"||bank["distanceGainRtpcId"]==null||(uint)bank["distanceGainRtpcId"]!=DeltaAudioGain.RtpcId||bank["distanceGainRtpcFloorDb"]==null||(float)bank["distanceGainRtpcFloorDb"]!=DeltaAudioGain.FloorDb||AkSoundEngine.GetIDFromString("DeltaPrivateDistanceGain_v147")!=DeltaAudioGain.RtpcId)throw new InvalidDataException("Private emitter gain bank contract missing.");
			// Reads the game's Init bank header: a 4-byte tag, one skipped 32-bit field, then a
			// version that must equal the private bank's.
			string init=Path.Combine(UnityEngine.Application.streamingAssetsPath,"Audio","GeneratedSoundBanks","Windows","Init.bnk");using(BinaryReader r=new BinaryReader(File.OpenRead(init))){if(Encoding.ASCII.GetString(r.ReadBytes(4))!="BKHD")throw new InvalidDataException("Native Init bank header missing.");r.ReadUInt32();if(r.ReadUInt32()!=150)throw new InvalidDataException("Native Wwise bank version changed; voice bank needs regeneration.");}
			// The bank must be between 64 bytes and 16,000,000 bytes and match its recorded hash.
			byte[]data=File.ReadAllBytes(AssetPath((string)bank["file"]));if(data.Length<64||data.Length>16000000||Sha(data)!=(string)bank["sha256"])throw new InvalidDataException("Private voice bank size/hash mismatch.");
			// Each bank clip must be a verified wave and appear only once, and its event name must
			// hash to the recorded eventId; with the count check below, bank and waves map one to
			// one.
			Dictionary<string,uint> loaded=new Dictionary<string,uint>();foreach(JObject clip in (JArray)bank["clips"]){string id=(string)clip["id"],eventName=(string)clip["eventName"];uint eventId=(uint)clip["eventId"];if(!waves.ContainsKey(id)||AkSoundEngine.GetIDFromString(eventName)!=eventId||loaded.ContainsKey(id))throw new InvalidDataException("Private voice event identity mismatch.");loaded[id]=eventId;}
			if(loaded.Count!=waves.Count)throw new InvalidDataException("Private voice bank is incomplete.");
			// Allocates 15 extra bytes so the pointer can be rounded up to a 16-byte boundary.
			// Example: an address ending in 0x08 plus 15 gives 0x17, and masking gives 0x10.
			IntPtr raw=Marshal.AllocHGlobal(data.Length+15);
			// LoadBankMemoryCopy copies the data, which is why the buffer can be freed in the
			// finally block.
			try{IntPtr aligned=new IntPtr((raw.ToInt64()+15)&~15L);Marshal.Copy(data,0,aligned,data.Length);AKRESULT result=AkSoundEngine.LoadBankMemoryCopy(aligned,(uint)data.Length,out bankId);nativeLoadResult=result;
				// A load that succeeds but yields an unexpected bank id is unloaded again before
				// throwing.
				if(result!=AKRESULT.AK_Success||bankId!=(uint)bank["bankId"]){if(result==AKRESULT.AK_Success)AkSoundEngine.UnloadBank(bankId,IntPtr.Zero);throw new InvalidOperationException("Native private voice bank load failed: "+result);}
				// nativeEvents is filled only after a successful load, so a failed attempt leaves
				// it unchanged.
				foreach(KeyValuePair<string,uint> e in loaded)nativeEvents[e.Key]=e.Value;native=bank;bankLoaded=true;CorePlugin.LogInfo("Delta private voice bank loaded: version150 / "+nativeEvents.Count+" original media / native SFX bus / private emitter gain RTPC.");
			}finally{Marshal.FreeHGlobal(raw);}
		}
		/// <summary>
		/// Returns a JSON summary built from the manifest, renaming sampleFrames, sampleRate and
		/// durationSeconds to samples, frequency and length.
		/// </summary>
		public static string ValidateAssets(){ Load();
			JArray clips=new JArray();
			foreach (JObject clip in (JArray)manifest["clips"]) {
				clips.Add(new JObject(
					new JProperty("id",clip["id"].DeepClone()),
					new JProperty("samples",clip["sampleFrames"].DeepClone()),
					new JProperty("channels",clip["channels"].DeepClone()),
					new JProperty("frequency",clip["sampleRate"].DeepClone()),
					new JProperty("length",clip["durationSeconds"].DeepClone())));
			}
			return new JObject(
				new JProperty("status","SOURCE_PCM16_VOICES_READY"),
				new JProperty("language",manifest["language"].DeepClone()),
				new JProperty("clips",clips),
				new JProperty("events",manifest["events"].DeepClone()),
				new JProperty("unityAudioUsedForPlayback",false)).ToString(); }
		// Native validation checks imported media identity/shape without PlayOneShot.
		public static AudioClip GetClipForValidation(string id){ Load(); AudioClip c; if(auditClips.TryGetValue(id,out c))return c; byte[]b=waves[id]; int ch=0,rate=0,bits=0,format=0,dataOff=0,dataLen=0;
			if(b.Length<44||Encoding.ASCII.GetString(b,0,4)!="RIFF"||Encoding.ASCII.GetString(b,8,4)!="WAVE")throw new InvalidDataException("Invalid original WAV.");
			// Walks the RIFF chunks after the 12-byte header: 8 header bytes plus the size, plus a
			// pad byte when the size is odd. A 17-byte chunk advances 26 bytes, and a size that
			// overruns the file throws.
			for(int p=12;p+8<=b.Length;){uint sz=BitConverter.ToUInt32(b,p+4);if(sz>int.MaxValue||(long)p+8+sz>b.Length)throw new InvalidDataException("Truncated original WAV.");int s=(int)sz;string t=Encoding.ASCII.GetString(b,p,4);if(t=="fmt "&&s>=16){format=BitConverter.ToUInt16(b,p+8);ch=BitConverter.ToUInt16(b,p+10);rate=BitConverter.ToInt32(b,p+12);bits=BitConverter.ToUInt16(b,p+22);} if(t=="data"){dataOff=p+8;dataLen=s;}p+=8+s+(s&1);}
			// Accepts only 16-bit PCM, mono or stereo, 8–96 kHz, with whole frames and at most
			// 32,000,000 data bytes.
			if(format!=1||bits!=16||ch<1||ch>2||rate<8000||rate>96000||dataLen<ch*2||dataLen%(ch*2)!=0||dataLen>32000000)throw new InvalidDataException("Expected bounded PCM16 original WAV.");
			// Each 16-bit sample is divided by 32768 to land in [-1,1); the frame count is the
			// sample count divided by the channel count.
			float[]sample=new float[dataLen/2];for(int i=0;i<sample.Length;i++)sample[i]=BitConverter.ToInt16(b,dataOff+i*2)/32768f;AudioClip clip=AudioClip.Create("DeltaOriginalAudit_"+id,sample.Length/ch,ch,rate,false);if(!clip.SetData(sample,0)){UnityEngine.Object.Destroy(clip);throw new InvalidDataException("Native PCM audit upload failed.");}auditClips[id]=clip;return clip; }
		/// <summary>
		/// Posts on an emitter the caller supplies, which must already be registered with Wwise,
		/// and returns the playing id, 0 on failure.
		/// </summary>
		public static uint BeginNativeValidationPlayback(GameObject emitter,string id){EnsureNativeBank();return AkSoundEngine.PostEvent(nativeEvents[id],emitter,(uint)AkCallbackType.AK_EnableGetSourcePlayPosition,(AkCallbackManager.EventCallback)null,null);}
		public static string ValidateNativeBank(){ EnsureNativeBank();
			return new JObject(
				new JProperty("status","NATIVE_WWISE_PRIVATE_BANK_LOADED"),
				new JProperty("loadResult",nativeLoadResult.ToString()),
				new JProperty("bankId",bankId),
				new JProperty("bankVersion",150),
				new JProperty("media",nativeEvents.Count),
				new JProperty("sha256",native["sha256"].DeepClone())).ToString(); }
		/// <summary>
		/// Stops every live instance before unloading the bank, then clears all static state so the
		/// next Load reads everything from disk again.
		/// </summary>
		public static void Shutdown(){foreach(DeltaVoice voice in UnityEngine.Object.FindObjectsOfType<DeltaVoice>())voice.Stop();if(bankLoaded&&AkSoundEngine.IsInitialized())AkSoundEngine.UnloadBank(bankId,IntPtr.Zero);bankLoaded=false;nativeEvents.Clear();native=null;foreach(AudioClip c in auditClips.Values)if(c)UnityEngine.Object.Destroy(c);auditClips.Clear();waves.Clear();events.Clear();choices.Clear();manifest=null;}
	}
}
