/*
 * Gives a character-selection figure a timed idle cycle, plays networked perfect-dodge feedback,
 * and drives spawned effects and per-frame timelines. The idle presenter is attached through Init.
 * It rebinds on every LateUpdate and gives its rig a private copy of its alias object, so
 * switching the idle clip changes only that rig. CreateDefinition builds the dodge effect once,
 * the server spawns it through NotifySuccess, and Shutdown tears it down so it can be registered
 * again.
 */
namespace FendaVel {
/// <summary>
/// Order 1200 makes this LateUpdate run after components with lower order, including the timeline
/// driver at 1000.
/// </summary>
[UnityEngine.DefaultExecutionOrder(1200)]
public sealed class DeltaDisplayIdlePresentation : UnityEngine.MonoBehaviour {
 /// <summary>
 /// These are seconds. The two durations replace the stored clip durations in Bind, so the standby
 /// loops every 2 seconds.
 /// </summary>
 const float IdleDelay=7f,StandbyDuration=2f,FlourishDuration=6.033334f;
 const string Standby="Avatar_Twins_C2_Ani_AF01_Standby",Flourish="Avatar_Twins_C2_Ani_AF01_Idle";
 static readonly System.Reflection.BindingFlags Fields=System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic;
 /// <summary>
 /// These private rig fields are reached by reflection. Init checks their types before any
 /// presenter exists, so the casts in Bind and LateUpdate hold.
 /// </summary>
 static readonly System.Reflection.FieldInfo AliasesField=typeof(DeltaRig).GetField("aliases",Fields),ClipsField=typeof(DeltaRig).GetField("clips",Fields),LoopingField=typeof(DeltaRig).GetField("looping",Fields);
 DeltaRig rig;DeltaAnimationAliases aliases;float idleSeconds;bool pendingStart,playingFlourish;
 public static void Init(UnityEngine.GameObject display){
  if(!display)throw new System.ArgumentNullException("display");
  if(AliasesField==null||AliasesField.FieldType!=typeof(DeltaAnimationAliases)||ClipsField==null||ClipsField.FieldType!=typeof(System.Collections.Generic.Dictionary<string,DeltaAnimationData>)||LoopingField==null||LoopingField.FieldType!=typeof(bool))throw new System.InvalidOperationException("Delta display idle playback fields are unavailable.");
  var target=display.GetComponentInChildren<DeltaRig>(true);
  if(!target)throw new System.InvalidOperationException("Delta character-selection display rig is missing.");
  // The check keeps one presenter per rig when Init is called again.
  if(!target.GetComponent<DeltaDisplayIdlePresentation>())target.gameObject.AddComponent<DeltaDisplayIdlePresentation>();
 }
 void Awake(){rig=GetComponent<DeltaRig>();}
 /// <summary>
 /// pendingStart makes the next LateUpdate restart the idle motion at clip time 0.
 /// </summary>
 void OnEnable(){Reset();pendingStart=true;}
 void OnDisable(){Reset();pendingStart=false;}
 /// <summary>
 /// UseClip does nothing until Bind has created the private alias copy.
 /// </summary>
 void Reset(){idleSeconds=0;playingFlourish=false;UseClip(Standby);}
 bool Bind(){
  if(!rig)rig=GetComponent<DeltaRig>();
  if(!rig)return false;
  var sourceAliases=AliasesField.GetValue(rig) as DeltaAnimationAliases;
  var sourceClips=ClipsField.GetValue(rig) as System.Collections.Generic.Dictionary<string,DeltaAnimationData>;
  if(sourceAliases==null||sourceClips==null||sourceClips.Count==0)return false;
  // A matching reference means the rig still holds this presenter's aliases. Any other object
  // means the rig's aliases were replaced, so binding runs again.
  if(aliases!=null&&ReferenceEquals(aliases,sourceAliases))return true;
  DeltaAnimationData standby,idle;
  if(!sourceClips.TryGetValue(Standby,out standby)||!sourceClips.TryGetValue(Flourish,out idle))throw new System.InvalidOperationException("Original Delta display standby and idle clips are required.");
  // Public fields are copied into a new object so that idle and frenzyIdle can be changed without
  // mutating the alias object the rig held before.
  aliases=new DeltaAnimationAliases();
  foreach(var field in typeof(DeltaAnimationAliases).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public))field.SetValue(aliases,field.GetValue(sourceAliases));
  AliasesField.SetValue(rig,aliases);
  // The clip entries are replaced with copies that share the original tracks and use only the
  // fixed durations.
  sourceClips[Standby]=new DeltaAnimationData{name=standby.name,sampleRate=standby.sampleRate,duration=StandbyDuration,tracks=standby.tracks};
  sourceClips[Flourish]=new DeltaAnimationData{name=idle.name,sampleRate=idle.sampleRate,duration=FlourishDuration,tracks=idle.tracks};
  // Rebinding restarts playback from standby on the next frame.
  UseClip(Standby);pendingStart=true;return true;
 }
 /// <summary>
 /// Both idle variants are pointed at the same clip, so frenzy state plays the same cycle.
 /// </summary>
 void UseClip(string clip){if(aliases==null)return;aliases.idle=clip;aliases.frenzyIdle=clip;}
 void LateUpdate(){
  if(!Bind())return;
  if(pendingStart){pendingStart=false;Reset();rig.Play("idle",1f,0f);return;}
  // Any other motion cancels the countdown and any flourish, so the cycle resumes from standby.
  if(rig.CurrentMotionKey!="idle"){Reset();return;}
  if(playingFlourish){
   // The flourish runs until clip time reaches 6.033334 seconds, then standby restarts at time 0.
   if(rig.CurrentClipTime<FlourishDuration)return;
   Reset();rig.Play("idle",1f,0f);return;
  }
  // At 60 fps each frame adds about 0.0167 seconds, so the flourish starts after roughly 420
  // frames in idle.
  idleSeconds+=UnityEngine.Time.deltaTime;
  if(idleSeconds<IdleDelay)return;
  // Looping is cleared after Play so that clip time can reach FlourishDuration.
  idleSeconds=0;playingFlourish=true;UseClip(Flourish);rig.Play("idle",1f,0f);LoopingField.SetValue(rig,false);
 }
}
internal static class DeltaDodgeEffects {
 internal const string SuccessSourceName="Avatar_Twins_BS_AF01_Evade_Shield";
 static UnityEngine.GameObject holder,prefab;
 static bool reported;

 internal static RoR2.EffectDef CreateDefinition(){
  if(holder)throw new System.InvalidOperationException("Perfect dodge success effect already registered.");
  // Because the holder is inactive, the template never runs Start. Spawned copies are active.
  holder=new UnityEngine.GameObject("DeltaDodgeSuccessTemplate");holder.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(holder);
  prefab=new UnityEngine.GameObject("DeltaOriginalDodgeSuccess");prefab.SetActive(false);prefab.transform.SetParent(holder.transform,false);
  var effect=prefab.AddComponent<RoR2.EffectComponent>();
  // Spawned copies stay at EffectData.origin, unscaled and unparented.
  effect.applyScale=false;effect.positionAtReferencedTransform=false;effect.parentToReferencedTransform=false;
  var attributes=prefab.AddComponent<RoR2.VFXAttributes>();
  attributes.DoNotPool=true;attributes.vfxPriority=RoR2.VFXAttributes.VFXPriority.Always;
  // Each spawned copy is destroyed after 2 seconds.
  prefab.AddComponent<RoR2.DestroyOnTimer>().duration=2f;
  prefab.AddComponent<DeltaDodgeSuccess>();
  prefab.SetActive(true);
  CorePlugin.LogInfo("Original perfect dodge success feedback registered: "+SuccessSourceName);
  return new RoR2.EffectDef(prefab);
 }

 internal static void NotifySuccess(RoR2.CharacterBody body){
  // Only the server spawns the effect. Passing true transmits it to clients.
  if(!UnityEngine.Networking.NetworkServer.active||!body||!prefab)return;
  try {
   var data=new RoR2.EffectData{origin=body.corePosition,rotation=UnityEngine.Quaternion.identity,scale=1f};
   // The networked reference lets every client resolve the dodging body in DeltaDodgeSuccess.
   data.SetNetworkedObjectReference(body.gameObject);
   RoR2.EffectManager.SpawnEffect(prefab,data,true);
  } catch(System.Exception e){
   // A failure is logged only once until Shutdown clears the flag.
   if(!reported){reported=true;CorePlugin.LogInfo("Perfect dodge success feedback unavailable: "+e.Message);}
  }
 }

 internal static void Shutdown(){
  if(holder)UnityEngine.Object.Destroy(holder);
  // Clearing these allows CreateDefinition to run again.
  holder=null;prefab=null;reported=false;
 }
}

public sealed class DeltaDodgeSuccess : UnityEngine.MonoBehaviour {
 void Start(){
  // Headless batch instances skip the audiovisual feedback.
  if(UnityEngine.Application.isBatchMode)return;
  var effect=GetComponent<RoR2.EffectComponent>();
  if(!effect||effect.effectData==null)return;
  var owner=effect.effectData.ResolveNetworkedObjectReference();
  var body=owner?owner.GetComponent<RoR2.CharacterBody>():null;
  // Feedback plays only for bodies that carry a DeltaController.
  if(body && body.GetComponent<DeltaController>()) DeltaEffects.TryPlay(body,"dodgePerfect");
 }
}

public sealed class DeltaSourceParticle : UnityEngine.MonoBehaviour { public string NodeId; }

public sealed class DeltaOriginalEffectInstance : UnityEngine.MonoBehaviour {
 public string SourceName;
 public string SourceMotionKeyOnSpawn;
 public float SourceClipTimeOnSpawn;
 public float SourceClipStepOnSpawn;
 public float SourceWarmupClipSeconds;
 public int SourceFrameOnSpawn;
 public bool PlayOnStart;
 void Start(){
  // Renderers are registered even when PlayOnStart is false, including inactive children.
  foreach(var renderer in GetComponentsInChildren<UnityEngine.Renderer>(true))
   DeltaRenderBridge.Register(renderer);
  if(!PlayOnStart)return;
  foreach(var system in GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
   system.Play(false);
  var effect=GetComponent<RoR2.EffectComponent>();
  if(!effect || effect.effectData==null)return;
  var owner=effect.effectData.rootObject;
  // rootObject takes precedence. The networked reference is the fallback for clients.
  if(!owner)owner=effect.effectData.ResolveNetworkedObjectReference();
  var body=owner?owner.GetComponent<RoR2.CharacterBody>():null;
  if(body && body.GetComponent<DeltaController>())
  DeltaCombatAudio.TryPlayEffect(body,gameObject,SourceName,1f,0f);
 }
}

[UnityEngine.DefaultExecutionOrder(1000)]
public sealed class DeltaEffectTimelineDriver : UnityEngine.MonoBehaviour {
 internal RoR2.CharacterBody Body;
 void LateUpdate(){
  // Both timelines advance once per frame while Body exists. A destroyed body stops them.
  if(Body){DeltaEffects.AdvanceSlashTimeline(Body);DeltaCombatAudio.AdvanceAnimationTimeline(Body);}
 }
}
}
