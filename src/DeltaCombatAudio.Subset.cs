/*
 * Plays recorded combat sounds for a character body through Wwise. LoadOriginalSfx reads
 * combat.json and hash-checks its clips into static tables. EnsureNativeBank checks
 * native-bank.json and the game's Init.bnk, loads the bank from memory and fills the event maps.
 * TryPlayEffect (effect prefabs) and the animation timeline (cues by clip time) both end in
 * Dispatch, which posts a graph event on a per-body emitter. LateUpdate fires due effect sounds,
 * ends loops whose effect or motion has finished, moves the emitter and prunes finished ids;
 * Shutdown clears the shared tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
namespace FendaVel{
    public sealed class DeltaCombatAudio:MonoBehaviour{
        /// <summary>
        /// Clip manifest entries keyed by clip id, filled only after every clip has passed its size
        /// and hash check.
        /// </summary>
        static readonly Dictionary<string,JObject>clips=new Dictionary<string,JObject>();
        /// <summary>
        /// Effect bindings grouped by prefab name, keeping the order they have in combat.json.
        /// </summary>
        static readonly Dictionary<string,List<JObject>>bindings=new Dictionary<string,List<JObject>>();
        static readonly Dictionary<string,uint>events=new Dictionary<string,uint>();
        /// <summary>
        /// Maps a source event name to the private graph event id; Dispatch posts through this map.
        /// </summary>
        static readonly Dictionary<string,uint>sourceEvents=new Dictionary<string,uint>();
        /// <summary>
        /// Source events whose graph holds an infinite loop; Dispatch tracks these as owned loops
        /// even without a stop event.
        /// </summary>
        static readonly HashSet<string>loopingEvents=new HashSet<string>();
        /// <summary>
        /// Cues per motion key, sorted by clipSeconds so that one index can walk through them.
        /// </summary>
        static readonly Dictionary<string,List<JObject>>animationBindings=new Dictionary<string,List<JObject>>();
        /// <summary>
        /// A non-null manifest marks the JSON load as done, and loaded marks the bank as loaded.
        /// Shutdown does not reset reported, so Report logs a single message per process.
        /// </summary>
        static JObject manifest,native;static string directory;static uint bankId;static AKRESULT loadResult;static bool loaded,reported;
        /// <summary>
        /// playing maps each posted playing id to its unscaled post time. Every id placed in loops
        /// is also in playing, because Dispatch adds it to both.
        /// </summary>
        readonly List<Pending>pending=new List<Pending>();readonly Dictionary<uint,float>playing=new Dictionary<uint,float>();readonly Dictionary<uint,OwnedLoop>loops=new Dictionary<uint,OwnedLoop>();AnimationPending animation;CharacterBody body;GameObject emitter;float nextSweep;int postedCount,dispatchedBindings;
        /// <summary>
        /// Pending fires once scaled Time.time reaches Due, but only if its effect is still active.
        /// In AnimationPending, Next is the index of the first cue not yet fired.
        /// </summary>
        sealed class Pending{public GameObject Effect;public JObject Binding;public float Due;} sealed class AnimationPending{public DeltaRig Rig;public string Key;public List<JObject>Cues;public int Next;}
        /// <summary>
        /// ByEffect chooses what ends the loop: the effect going inactive, or the rig leaving
        /// motion Key. StopAfter is the unscaled time at which a loop whose stop event has been
        /// posted is cut off.
        /// </summary>
        sealed class OwnedLoop{public GameObject Effect;public DeltaRig Rig;public string Key,StopEvent;public bool ByEffect,StopRequested,CancelWithParry;public float StopAfter;}
        void Awake(){body=GetComponent<CharacterBody>();if(body)body.OnBodyDeath+=OnDeath;}void OnDeath(CharacterBody dying){StopOwned();}
        static bool Session=>!Application.isBatchMode&&(Run.instance||UnityEngine.Networking.NetworkServer.active||UnityEngine.Networking.NetworkClient.active);
        /// <summary>
        /// Clamped to 0–1, so a setting of 1.5 plays at 1; it is 0 when combat audio is turned off.
        /// </summary>
        static float Volume=>CorePlugin.CombatAudioEnabled.Value?Mathf.Clamp01(CorePlugin.CombatAudioVolume.Value):0;
        /// <summary>
        /// A missing or dead body, or the setting turned off, stops and clears everything this
        /// component owns, every frame.
        /// </summary>
        void LateUpdate(){if(!body||!body.healthComponent||!body.healthComponent.alive||!CorePlugin.CombatAudioEnabled.Value){StopOwned();return;}
            // Walks backwards so that RemoveAt does not skip entries. Entries whose effect has
            // gone or become inactive are dropped without playing.
            for(int i=pending.Count-1;i>=0;i--){var p=pending[i];if(!p.Effect||!p.Effect.activeInHierarchy)pending.RemoveAt(i);else if(Time.time>=p.Due){pending.RemoveAt(i);Dispatch(p.Binding,p.Effect,null,null);}}
            var stale=new List<uint>();
            // A loop already fading only waits for its grace time; all other loops are checked for
            // whether their effect or motion has ended.
            foreach(var kv in loops){var track=kv.Value;if(track.StopRequested){if(Time.unscaledTime>=track.StopAfter)stale.Add(kv.Key);continue;}
                bool gameplayEnded=track.ByEffect?(!track.Effect||!track.Effect.activeInHierarchy):(!track.Rig||track.Rig.CurrentMotionKey!=track.Key);
                // Loops from the ultra shield binding also end when the Weapon state machine stops
                // running DeltaParry.
                if(track.CancelWithParry){var weapon=EntityStateMachine.FindByCustomName(gameObject,"Weapon");gameplayEnded|=!weapon||weapon.state as DeltaParry==null;}
                // If no stop event can be posted, the loop is cut off at once instead of fading.
                if(gameplayEnded&&!RequestFadedStop(track))stale.Add(kv.Key);}
            // Ids are collected first because the dictionaries cannot change while they are being
            // enumerated.
            foreach(var id in stale){if(AkSoundEngine.IsInitialized())AkSoundEngine.StopPlayingID(id);loops.Remove(id);playing.Remove(id);}
            // Moving the emitter and reapplying the volume every frame makes setting changes reach
            // sounds that are already playing.
            if(emitter){AkSoundEngine.SetObjectPosition(emitter,body.transform);AkSoundEngine.SetGameObjectOutputBusVolume(emitter,null,Volume);}
            // Every 0.25 s, non-loop ids at least 0.30 s old whose play-position query fails are
            // treated as finished and forgotten.
            if(Time.unscaledTime>=nextSweep){
                nextSweep=Time.unscaledTime+.25f;var expired=new List<uint>();
                foreach(var kv in playing){int pos;if(!loops.ContainsKey(kv.Key)&&Time.unscaledTime-kv.Value>=.30f&&AkSoundEngine.GetSourcePlayPosition(kv.Key,out pos,true)!=AKRESULT.AK_Success)expired.Add(kv.Key);}
                foreach(var id in expired)playing.Remove(id);}
        }
        /// <summary>
        /// The emitter is unregistered from Wwise before its object is destroyed.
        /// </summary>
        void OnDisable(){StopOwned();} void OnDestroy(){if(body)body.OnBodyDeath-=OnDeath;StopOwned();if(emitter){AkSoundEngine.UnregisterGameObj(emitter);Destroy(emitter);}}
        /// <summary>
        /// Stops every id in playing, which also covers the loops. It also drops pending effect
        /// sounds and the animation timeline.
        /// </summary>
        void StopOwned(){pending.Clear();animation=null;if(AkSoundEngine.IsInitialized())foreach(var id in playing.Keys)AkSoundEngine.StopPlayingID(id);playing.Clear();loops.Clear();}
        /// <summary>
        /// Returns true when a fade is already running or has just been started by posting the stop
        /// event with a 0.6 s grace. Returns false when no fade is possible, and the caller then
        /// stops the id itself.
        /// </summary>
        bool RequestFadedStop(OwnedLoop track){
            if(track.StopRequested)return true;
            uint stop;if(!emitter||string.IsNullOrEmpty(track.StopEvent)||!sourceEvents.TryGetValue(track.StopEvent,out stop))return false;
            AkSoundEngine.PostEvent(stop,emitter);
            track.StopRequested=true;track.StopAfter=Time.unscaledTime+.6f;
            return true;}

        /// <summary>
        /// Any earlier timeline is dropped even when the new key has no cues. The rig is given a
        /// DeltaEffectTimelineDriver bound to this body, created if absent.
        /// </summary>
        public static void BeginAnimationTimeline(CharacterBody owner,string key){
            if(!Session||!owner||!CorePlugin.CombatAudioEnabled.Value)return;
            var audio=owner.GetComponent<DeltaCombatAudio>();if(!audio||!audio.isActiveAndEnabled)return;
            // Only the JSON is loaded here; the native bank is first loaded by Dispatch.
            try{LoadOriginalSfx();audio.animation=null;List<JObject>cues;if(!animationBindings.TryGetValue(key,out cues))return;
                var rig=DeltaEffects.GetBodyRig(owner);if(!rig)throw new InvalidDataException("Animation audio rig missing.");
                var driver=rig.GetComponent<DeltaEffectTimelineDriver>();if(!driver)driver=rig.gameObject.AddComponent<DeltaEffectTimelineDriver>();
                driver.Body=owner;
                audio.animation=new AnimationPending{Rig=rig,Key=key,Cues=cues};
            }catch(Exception error){Report(error);}}
        /// <summary>
        /// Fires, in order, every cue whose clipSeconds has been reached. For example, with cues at
        /// 0.1, 0.4 and 0.9 s and a clip time of 0.5 s, the first two fire and Next becomes 2.
        /// Tracking ends when the motion changes or the last cue has fired.
        /// </summary>
        public static void AdvanceAnimationTimeline(CharacterBody owner){
            if(!Session||!owner||!CorePlugin.CombatAudioEnabled.Value)return;
            var audio=owner.GetComponent<DeltaCombatAudio>();if(!audio||!audio.isActiveAndEnabled||audio.animation==null)return;
            var track=audio.animation;if(!track.Rig||track.Rig.CurrentMotionKey!=track.Key){audio.animation=null;return;}
            while(track.Next<track.Cues.Count&&(float)track.Cues[track.Next]["clipSeconds"]<=track.Rig.CurrentClipTime)
                audio.Dispatch(track.Cues[track.Next++],null,track.Rig,track.Key);
            if(track.Next==track.Cues.Count)audio.animation=null;}
        /// <summary>
        /// Unlike the other entry points this ignores Session and the setting. It ends
        /// animation-owned loops and shield loops, fading them where a stop event allows.
        /// </summary>
        public static void CancelAnimationTimeline(CharacterBody owner){
            if(!owner)return;var audio=owner.GetComponent<DeltaCombatAudio>();if(!audio)return;
            audio.animation=null;
            var stale=new List<uint>();
            foreach(var kv in audio.loops)if(!kv.Value.ByEffect||kv.Value.CancelWithParry)stale.Add(kv.Key);
            foreach(var id in stale){if(!audio.RequestFadedStop(audio.loops[id])){if(AkSoundEngine.IsInitialized())AkSoundEngine.StopPlayingID(id);audio.loops.Remove(id);audio.playing.Remove(id);}}}
        /// <summary>
        /// Each binding waits (delaySeconds − warmed time) ÷ rate, with the rate floored at 0.01.
        /// For example, (0.5 − 0.2) ÷ 1.5 = 0.2 s; zero or less plays immediately.
        /// </summary>
        public static void TryPlayEffect(CharacterBody owner,GameObject effect,string prefab,float rate,float warmedSourceSeconds){
            if(!Session||!owner||!effect||!CorePlugin.CombatAudioEnabled.Value)return;
            var audio=owner.GetComponent<DeltaCombatAudio>();if(!audio||!audio.isActiveAndEnabled)return;
            try{LoadOriginalSfx();List<JObject>eventBindings;if(!bindings.TryGetValue(prefab,out eventBindings))return;
                foreach(var binding in eventBindings){
                    float delay=binding["delaySeconds"]==null?0:(float)binding["delaySeconds"];
                    float realDelay=(delay-Mathf.Max(0,warmedSourceSeconds))/Mathf.Max(.01f,rate);
                    if(realDelay<=0)audio.Dispatch(binding,effect,null,null);
                    else audio.pending.Add(new Pending{Effect=effect,Binding=binding,Due=Time.time+realDelay});}
            }catch(Exception e){Report(e);}}
        /// <summary>
        /// Creates the emitter lazily as a child of this object.
        /// </summary>
        void Dispatch(JObject binding,GameObject effect,DeltaRig rig,string key){
            try{EnsureNativeBank();
                if(!emitter){emitter=new GameObject("DeltaOriginalCombatSfxEmitter");emitter.transform.SetParent(transform,false);if(AkSoundEngine.RegisterGameObj(emitter,"Delta original combat SFX")!=AKRESULT.AK_Success)throw new InvalidOperationException("Combat emitter registration failed.");}
                AkSoundEngine.SetObjectPosition(emitter,body.transform);AkSoundEngine.SetGameObjectOutputBusVolume(emitter,null,Volume);
                // The lookup cannot miss after EnsureNativeBank, which requires every binding's
                // and cue's source event to be in sourceEvents.
                string source=(string)binding["sourceEvent"];uint id=AkSoundEngine.PostEvent(sourceEvents[source],emitter,(uint)AkCallbackType.AK_EnableGetSourcePlayPosition,null,null);
                // A playing id of 0 means Wwise did not start the event.
                if(id==0)throw new InvalidOperationException("Original combat graph event failed to post: "+source);
                playing[id]=Time.unscaledTime;postedCount++;
                string stopEvent=(string)binding["stopEvent"];
                // Effect sounds pass no rig, and animation cues pass no effect, which makes
                // ByEffect false for cues.
                if(loopingEvents.Contains(source)||!string.IsNullOrEmpty(stopEvent))loops[id]=new OwnedLoop{Effect=effect,Rig=rig,Key=key,ByEffect=effect!=null,StopEvent=stopEvent,CancelWithParry=(string)binding["prefabName"]=="Avatar_Twins_BS_AF01_Ultra_Shield"};
                dispatchedBindings++;
            }catch(Exception e){Report(e);}
        }
        static void Report(Exception error){if(!reported){reported=true;CorePlugin.LogInfo("Original combat SFX unavailable: "+error.Message);}}
        /// <summary>
        /// Lowercase hex without dashes, the form compared against the manifest's sha256 strings.
        /// </summary>
        static string Hash(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Resolves the path under the combat directory and throws unless the result still starts
        /// with that directory plus a separator; "../x" is rejected.
        /// </summary>
        static string AssetPath(string relative){
            string full=Path.GetFullPath(Path.Combine(directory,relative));
            if(!full.StartsWith(Path.GetFullPath(directory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Combat audio path escapes its own assets.");
            return full;}
        /// <summary>
        /// manifest is assigned last, so a load that throws leaves it null and the next call reads
        /// the file again.
        /// </summary>
        public static void LoadOriginalSfx(){if(manifest!=null)return;
            directory=Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location),"Assets","Audio","Combat");
            var root=JObject.Parse(File.ReadAllText(Path.Combine(directory,"combat.json")));
            if((int)root["schemaVersion"]!=1||(string)root["status"]!="SOURCE_DELTA_COMBAT_SFX_RECOVERED")throw new InvalidDataException("Recovered original combat audio bindings missing.");
            var media=new Dictionary<string,JObject>();
            foreach(JObject entry in root["clips"])
            {var id=(string)entry["id"];var data=File.ReadAllBytes(AssetPath((string)entry["file"]));
                // Clip ids must be unique, and each file must match its listed byte count and
                // SHA-256.
                if(media.ContainsKey(id)||data.Length!=(int)entry["bytes"]||Hash(data)!=(string)entry["sha256"])throw new InvalidDataException("Original combat PCM identity/hash mismatch: "+id);
                media[id]=entry;}
            if(media.Count<1||media.Count>256)throw new InvalidDataException("Unexpected combat media count.");
            var grouped=new Dictionary<string,List<JObject>>();
            foreach(JObject binding in root["effectBindings"])
            {var prefab=(string)binding["prefabName"];var sourceEvent=(string)binding["sourceEvent"];
                if(string.IsNullOrEmpty(prefab)||string.IsNullOrEmpty(sourceEvent)||binding["groups"]==null)throw new InvalidDataException("Invalid recovered effect/audio binding.");
                // Each group needs a known selection and known clip ids; weights are optional and
                // count 1 each. Weights must be finite, non-negative, equal in number to the ids,
                // and sum to more than 0, so [0, 0] is rejected.
                foreach(JObject group in binding["groups"])
                {var selection=(string)group["selection"];var ids=group["clipIds"] as JArray;var weights=group["weights"] as JArray;
                    if(ids==null||ids.Count==0||(selection!="all"&&selection!="random"&&selection!="sequence"))throw new InvalidDataException("Unsupported source audio selection.");
                    if(weights!=null&&weights.Count!=ids.Count)throw new InvalidDataException("Source audio weights missing.");
                    double total=0;for(int i=0;i<ids.Count;i++){if(!media.ContainsKey((string)ids[i]))throw new InvalidDataException("Source binding references unknown media.");double w=weights==null?1:(double)weights[i];if(double.IsNaN(w)||double.IsInfinity(w)||w<0)throw new InvalidDataException("Invalid source audio weight.");total+=w;}if(total<=0)throw new InvalidDataException("Source audio selection is empty.");}
                List<JObject> list;if(!grouped.TryGetValue(prefab,out list))grouped[prefab]=list=new List<JObject>();list.Add(binding);}
            foreach(var pair in media)clips[pair.Key]=pair.Value;foreach(var pair in grouped)bindings[pair.Key]=pair.Value;
            var animations=root["animationBindings"] as JArray;if(animations==null)throw new InvalidDataException("Audited animation audio candidates missing.");
            foreach(JObject cue in animations)
            {var key=(string)cue["key"];var sourceEvent=(string)cue["sourceEvent"];var clipSeconds=(float)cue["clipSeconds"];
                if(string.IsNullOrEmpty(key)||string.IsNullOrEmpty(sourceEvent)||float.IsNaN(clipSeconds)||float.IsInfinity(clipSeconds)||clipSeconds<0||cue["triggerEvidence"]==null)throw new InvalidDataException("Animation audio candidate has no source/timing evidence.");
                List<JObject> cues;if(!animationBindings.TryGetValue(key,out cues))animationBindings[key]=cues=new List<JObject>();
                foreach(JObject existing in cues)if((string)existing["sourceEvent"]==sourceEvent&&(float)existing["clipSeconds"]==clipSeconds)throw new InvalidDataException("Duplicate animation audio candidate.");
                cues.Add(cue);}
            // List.Sort is not stable, so cues with equal clipSeconds may fire in any order.
            foreach(var cues in animationBindings.Values)cues.Sort((a,b)=>((float)a["clipSeconds"]).CompareTo((float)b["clipSeconds"]));
            manifest=root;CorePlugin.LogInfo("Delta original combat SFX: "+clips.Count+" media / "+bindings.Count+" exact effect-audio bindings / "+animations.Count+" inferred animation audio bindings.");}
        /// <summary>
        /// Requires Wwise to be initialised; the loaded flag makes every later call return at once.
        /// </summary>
        public static void EnsureNativeBank(){LoadOriginalSfx();if(loaded)return;if(!AkSoundEngine.IsInitialized())throw new InvalidOperationException("Native Wwise is not ready.");
            var bank=JObject.Parse(File.ReadAllText(Path.Combine(directory,"native-bank.json")));
            if((int)bank["schemaVersion"]!=1||(string)bank["status"]!="NATIVE_VERSION_150_COMBAT_SFX_BANK"||(int)bank["bankVersion"]!=150||(string)bank["bankName"]!="LocalDelta_Artifact_Combat_PrivateSfx")throw new InvalidDataException("Expected private current-format combat bank.");
            string init=Path.Combine(Application.streamingAssetsPath,"Audio","GeneratedSoundBanks","Windows","Init.bnk");
            // The game's Init.bnk must start with "BKHD" and carry the same bank version as the
            // private bank; the second header value is skipped.
            using(var reader=new BinaryReader(File.OpenRead(init))){if(Encoding.ASCII.GetString(reader.ReadBytes(4))!="BKHD")throw new InvalidDataException("Native Init header missing.");reader.ReadUInt32();if(reader.ReadUInt32()!=150)throw new InvalidDataException("Native soundbank version changed.");}
            var data=File.ReadAllBytes(AssetPath((string)bank["file"]));
            // The bank must be between 64 and 16,000,000 bytes and match its byte count and hash.
            // Its id must equal Wwise's id for its name.
            if(data.Length<64||data.Length>16000000||data.Length!=(int)bank["bytes"]||Hash(data)!=(string)bank["sha256"]||AkSoundEngine.GetIDFromString((string)bank["bankName"])!=(uint)bank["bankId"])throw new InvalidDataException("Combat bank identity/hash mismatch.");
            var observed=new Dictionary<string,uint>();
            foreach(JObject clip in bank["clips"])
            {var id=(string)clip["id"];var name=(string)clip["eventName"];var eventId=(uint)clip["eventId"];
                // Each bank clip must name a known clip exactly once, follow the event name
                // pattern, hash to its event id and share the manifest's media hash.
                if(!clips.ContainsKey(id)||observed.ContainsKey(id)||name!="Play_LocalDelta_Artifact_Combat_"+id||AkSoundEngine.GetIDFromString(name)!=eventId||(string)clip["sourceMediaSha256"]!=(string)clips[id]["sourceMediaSha256"])throw new InvalidDataException("Private combat event/media mismatch.");
                observed[id]=eventId;}
            if(observed.Count!=clips.Count)throw new InvalidDataException("Combat bank media incomplete.");
            if((int)bank["sourceGraphVersion"]!=1||bank["sourceEvents"]==null||!(bool)bank["sourceGraph"]["originalNodePropertiesPreserved"])
                throw new InvalidDataException("Original combat event graph and sound properties missing.");
            var sourceMap=new Dictionary<string,uint>();var loopSet=new HashSet<string>();
            foreach(JObject source in bank["sourceEvents"])
            {var sourceEvent=(string)source["sourceEvent"];var name=(string)source["eventName"];uint sourceId=(uint)source["sourceEventId"],id=(uint)source["eventId"];
                // The private graph event's name embeds the source event's id, and both ids must
                // equal Wwise's ids for their names.
                if(string.IsNullOrEmpty(sourceEvent)||AkSoundEngine.GetIDFromString(sourceEvent)!=sourceId||name!="PlayGraph_LocalDelta_Artifact_Combat_"+sourceId||AkSoundEngine.GetIDFromString(name)!=id||sourceMap.ContainsKey(sourceEvent))
                    throw new InvalidDataException("Original/private source event identity mismatch.");
                sourceMap.Add(sourceEvent,id);if((bool)source["containsInfiniteSourceLoop"])loopSet.Add(sourceEvent);}
            foreach(var bindingGroup in bindings.Values)foreach(var binding in bindingGroup)
                if(!sourceMap.ContainsKey((string)binding["sourceEvent"]))throw new InvalidDataException("Effect audio graph event missing.");
            foreach(var animationGroup in animationBindings.Values)foreach(var cue in animationGroup)
                if(!sourceMap.ContainsKey((string)cue["sourceEvent"]))throw new InvalidDataException("Animation audio graph event missing.");
            // Allocates 15 spare bytes and rounds the address up to a 16-byte boundary, for
            // example 0x1004 to 0x1010, so the data still fits.
            IntPtr unmanaged=Marshal.AllocHGlobal(data.Length+15);
            try{IntPtr aligned=new IntPtr((unmanaged.ToInt64()+15)&~15L);Marshal.Copy(data,0,aligned,data.Length);
                loadResult=AkSoundEngine.LoadBankMemoryCopy(aligned,(uint)data.Length,out bankId);
            }finally{Marshal.FreeHGlobal(unmanaged);}
            // A bank that loads under an unexpected id is unloaded again before the failure is
            // raised.
            if(loadResult!=AKRESULT.AK_Success||bankId!=(uint)bank["bankId"]){if(loadResult==AKRESULT.AK_Success)AkSoundEngine.UnloadBank(bankId,IntPtr.Zero);throw new InvalidOperationException("Combat bank load failed: "+loadResult);}
            // The event maps are published only after the bank has loaded successfully.
            foreach(var item in observed)events[item.Key]=item.Value;foreach(var item in sourceMap)sourceEvents[item.Key]=item.Value;foreach(var name in loopSet)loopingEvents.Add(name);
            native=bank;loaded=true;}
        /// <summary>
        /// Both helpers load the bank first; an unknown clip id or source event throws
        /// KeyNotFoundException.
        /// </summary>
        public static uint BeginNativeValidationPlayback(GameObject emitter,string id){EnsureNativeBank();return AkSoundEngine.PostEvent(events[id],emitter,(uint)AkCallbackType.AK_EnableGetSourcePlayPosition,null,null);}
        public static uint BeginNativeSourceEventValidationPlayback(GameObject emitter,string sourceEvent){EnsureNativeBank();return AkSoundEngine.PostEvent(sourceEvents[sourceEvent],emitter,(uint)AkCallbackType.AK_EnableGetSourcePlayPosition,null,null);}
        public static string ValidateNativeBank(){EnsureNativeBank();
            return new JObject{["status"]="NATIVE_WWISE_PRIVATE_COMBAT_BANK_LOADED",["loadResult"]=loadResult.ToString(),["bankId"]=bankId,["bankVersion"]=150,
                ["media"]=events.Count,["sourceEventCount"]=sourceEvents.Count,["originalGraphUsedForProduction"]=true,["sha256"]=native["sha256"].DeepClone()}.ToString();}

        /// <summary>
        /// Clears the static tables and the manifest so that the next use reloads everything;
        /// directory, bankId and loadResult keep their values.
        /// </summary>
        public static void Shutdown(){foreach(var live in UnityEngine.Object.FindObjectsOfType<DeltaCombatAudio>())live.StopOwned();
            if(loaded&&AkSoundEngine.IsInitialized())AkSoundEngine.UnloadBank(bankId,IntPtr.Zero);
            loaded=false;clips.Clear();bindings.Clear();events.Clear();sourceEvents.Clear();loopingEvents.Clear();animationBindings.Clear();manifest=null;native=null;}
    }
}
