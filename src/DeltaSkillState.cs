/*
 * A base skill state that ties each skill to its animation. It plays clips through the controller
 * and rig, turns the clip's sampled root-motion deltas into motor root motion, and buffers primary
 * presses. It also fires server-side melee hits and sends an animation snapshot, so remote copies
 * resume at the authority's clip time and state age.
 */
using System;
using EntityStates;using RoR2;using UnityEngine;using UnityEngine.Networking;
namespace FendaVel{
/// <summary>
/// Tags each hit for crit bonuses, impact effects and the controller's damage scope.
/// </summary>
public enum DeltaSourceKind{Normal,Frenzy,Charge,Counter,PerfectCounter,Weapon,None}
public abstract class DeltaSkillState:BaseSkillState{
 protected DeltaController delta;int animationOwner;DeltaRig motionRig;string motionKey;float motionRate;float motionStartAge;float motionOffset;float motionDuration;DeltaSkillAnimationSnapshot receivedAnimation;bool hasReceivedAnimation;float receivedStateAge;Vector3 previousMotion;bool hasMotion;bool primaryReleased,bufferedPrimaryPress,ownsAimMode;float aimUntil;
 protected float PresentationAge{get{return fixedAge+receivedStateAge;}}
 protected string PresentationMotionKey{get{return motionKey;}}
 internal float RemainingOwnedAim{get{return ownsAimMode?Mathf.Max(0,aimUntil-Time.time):0;}}
 protected void StartOwnedAimMode(float duration){ownsAimMode=true;aimUntil=Time.time+duration;StartAimMode(duration,false);}
 protected bool ConsumePrimaryPress(){bool value=bufferedPrimaryPress;bufferedPrimaryPress=false;return value;}
 /// <summary>
 /// Clip time is the start offset plus the scaled time since start: offset 0.2, rate 1.5 and 0.4
 /// seconds give 0.8.
 /// </summary>
 protected float SourceClipTime{get{return motionOffset+Mathf.Max(0,fixedAge-motionStartAge)*motionRate;}}
 /// <summary>
 /// Uses the rig's real clip time when the rig is playing this same clip.
 /// </summary>
 protected float AnimatedSourceClipTime{get{return motionRig&&motionRig.CurrentMotionKey==motionKey?motionRig.CurrentClipTime:SourceClipTime;}}
 /// <summary>
 /// Subtracts the clip time already played, converted to seconds: 1.0 seconds with offset 0.3 and
 /// rate 1.5 gives 0.8. The result is floored at 0.02.
 /// </summary>
 protected float RemainingSeconds(float seconds){return Mathf.Max(.02f,seconds-motionOffset/Mathf.Max(.05f,motionRate));}
 /// <summary>
 /// primaryReleased starts true only when the button is up, so the press that started the skill is
 /// never buffered. The authority ignores snapshots, and remote copies take their age from one.
 /// </summary>
 public override void OnEnter(){base.OnEnter();delta=GetComponent<DeltaController>();primaryReleased=inputBank&&!inputBank.skill1.down;if(isAuthority){hasReceivedAnimation=false;receivedStateAge=0;}else{receivedStateAge=hasReceivedAnimation?receivedAnimation.StateAge:0;}DeltaIdlePresentation.Interrupt(characterBody);}
 /// <summary>
 /// Runs only on the server and otherwise returns 0. The blast is a sphere of the configured range,
 /// and the filter keeps only other bodies inside the forward cone, or the full circle. Crit adds
 /// the passive bonus for this kind beyond the Normal bonus.
 /// </summary>
 protected int Blade(float coefficient,float rangeMultiplier,float force,bool frenzyScaling,DeltaSourceKind kind,bool fullCircle=false){if(!NetworkServer.active||!characterBody||!characterBody.healthComponent.alive){return 0;}Vector3 origin=characterBody.corePosition;Vector3 forward=inputBank.aimDirection;forward.y=0;if(forward.sqrMagnitude<.01f){forward=characterDirection?characterDirection.forward:Vector3.forward;}forward.Normalize();float range=CorePlugin.Positive(CorePlugin.MeleeRange,.5f)*rangeMultiplier;float cosine=Mathf.Cos(Mathf.Clamp(CorePlugin.MeleeAngle.Value,10,180)*Mathf.Deg2Rad);var passives=GetComponent<DeltaPassives>();float passiveCrit=passives?passives.CriticalChanceBonus(kind)-passives.CriticalChanceBonus(DeltaSourceKind.Normal):0;BlastAttack attack=new BlastAttack{attacker=gameObject,inflictor=gameObject,teamIndex=GetTeam(),attackerFiltering=AttackerFiltering.NeverHitSelf,position=origin,radius=range,baseDamage=damageStat*coefficient,baseForce=force,bonusForce=Vector3.zero,crit=Util.CheckRoll(characterBody.crit+passiveCrit,characterBody.master),procCoefficient=1f,damageType=GetSkillDamageSource(),falloffModel=BlastAttack.FalloffModel.None};attack.filterCallback=(BlastAttack.BlastAttackFilterStruct hit)=>hit.healthComponent&&hit.healthComponent.body&&hit.healthComponent!=characterBody.healthComponent&&DeltaMeleeGeometry.Intersects(hit.healthComponent,origin,forward,range,cosine,fullCircle);using(DeltaImpactEffects.BeginStrike(characterBody,kind)){if(delta){using(delta.BeginSourceDamage(kind)){return attack.Fire().hitCount;}}return attack.Fire().hitCount;}}
 /// <summary>
 /// A received snapshot overrides the clip, rate, duration and start time, and is then used up. The
 /// rate and offset come from the rig, so later samples follow what actually plays.
 /// </summary>
 protected void Animate(string clip,float rate,float duration){float startSourceTime=-1;if(hasReceivedAnimation){clip=receivedAnimation.Key;rate=receivedAnimation.Rate;duration=receivedAnimation.Remaining;startSourceTime=receivedAnimation.SourceTime;hasReceivedAnimation=false;}if(delta){animationOwner=delta.PlayAnimation(clip,rate,duration,startSourceTime);}motionDuration=duration;var locator=gameObject.GetComponent<ModelLocator>();motionRig=locator&&locator.modelTransform?locator.modelTransform.GetComponent<DeltaRig>():gameObject.GetComponentInChildren<DeltaRig>(true);motionKey=clip;motionRate=motionRig?motionRig.CurrentPlayRate:rate;motionStartAge=fixedAge;motionOffset=motionRig?motionRig.CurrentClipTime:0;hasMotion=motionRig&&motionRig.GetMotion(clip,motionOffset,out previousMotion,out _);}
 /// <summary>
 /// Each tick, the change in the sampled root position becomes motor root motion on the authority.
 /// Motion stops for good once sampling fails.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();if(!inputBank.skill1.down){primaryReleased=true;}else if(primaryReleased&&inputBank.skill1.justPressed){bufferedPrimaryPress=true;}if(!hasMotion||!motionRig){return;}Vector3 current;Quaternion _;if(!motionRig.GetMotion(motionKey,SourceClipTime,out current,out _)){hasMotion=false;return;}if(isAuthority&&characterMotor){characterMotor.rootMotion+=ReorientMotion(motionRig.SourceMotionDeltaToWorld(current-previousMotion));}previousMotion=current;}
 /// <summary>
 /// A default snapshot is written when the controller gave no animation owner.
 /// </summary>
 public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);var animation=new DeltaSkillAnimationSnapshot();if(animationOwner!=0){animation.Key=motionKey;animation.Rate=motionRate;animation.Remaining=Mathf.Max(0,motionDuration-(fixedAge-motionStartAge));animation.SourceTime=SourceClipTime;animation.StateAge=PresentationAge;}animation.Write(writer);}
 public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);receivedAnimation=DeltaSkillAnimationSnapshot.Read(reader);hasReceivedAnimation=receivedAnimation.Valid;}
 protected virtual Vector3 ReorientMotion(Vector3 worldDelta){return worldDelta;}
 protected void AnimateAction(string key,float speed,float busySeconds){Animate(key,DeltaAssets.Action(key).speed*speed,busySeconds);}
 /// <summary>
 /// Releases aim and ends the animation only if this state still owns them.
 /// </summary>
 public override void OnExit(){if(ownsAimMode){ownsAimMode=false;DeltaFacing.ReleaseSkillAim(characterBody,this);}if(delta&&animationOwner!=0){delta.EndSkillAnimation(animationOwner);}base.OnExit();}
 public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Skill;}
}
}
