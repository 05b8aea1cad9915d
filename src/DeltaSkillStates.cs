/*
 * Five player skill states share one pattern: turn an animation action's timing fractions into
 * thresholds on the state's age, fire hits as the clip's source time passes each planned hit
 * event, and let only the authority pick the next state. The combo swing and the charged strike
 * can chain back into the combo swing on a buffered primary press. The parry always moves on to a
 * counter, either when it is hit or when its window runs out, and the counter can also chain into
 * the combo swing. The dodge turns the clip's root motion toward the chosen direction and gives
 * back any horizontal airborne momentum it held.
 */
using System;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace FendaVel{
public sealed class DeltaPrimary:DeltaSkillState{
 int index;bool frenzy,spRecorded;int nextHit;DeltaHitPlan plan;float duration,chainAt,moveAt,playbackSpeed,coefficientScale;
 /// <summary>
 /// When no activator slot is set, the state was entered without going through the skill system, so
 /// it falls back to the primary slot and, on authority only, raises the skill-activated event
 /// itself. Remote copies take index and frenzy from deserialization. The clamp keeps index within
 /// 0..2 in frenzy and 0..5 otherwise.
 /// </summary>
 public override void OnEnter(){base.OnEnter();bool missingSlot=!activatorSkillSlot;if(missingSlot&&base.characterBody&&base.characterBody.skillLocator){activatorSkillSlot=base.characterBody.skillLocator.primary;}if(missingSlot&&isAuthority&&base.characterBody&&activatorSkillSlot&&activatorSkillSlot.skillDef&&!activatorSkillSlot.skillDef.suppressSkillActivation){base.characterBody.OnSkillActivated(activatorSkillSlot);}if(isAuthority&&delta){frenzy=delta.IsFrenzy;index=delta.ChooseCombo(frenzy);}index=Math.Max(0,Math.Min(frenzy?2:5,index));if(delta){delta.SetNormal4To6(!frenzy&&index>=3);}if(delta){delta.BeginNormalSwing(index,frenzy);}
  // The scale makes the plan's hits add up to the configured sequence value: if the plan totals 2
  // and the sequence gives 3, each hit is multiplied by 1.5. Each threshold is computed at full
  // clip length and then cut by the part of the clip already played.
  float speed=Math.Max(.1f,attackSpeedStat);var clip=(frenzy?"frenzy":"attack")+(index+1);var action=DeltaAssets.Action(clip);duration=action.FullSeconds(speed)*action.recoveryNormalized;chainAt=action.ChainSeconds(speed);moveAt=action.FullSeconds(speed)*action.moveNormalized;plan=DeltaCombatData.Plan(clip);playbackSpeed=action.speed*speed;coefficientScale=CorePlugin.Sequence(frenzy?CorePlugin.FrenzyDamage:CorePlugin.NormalDamage,index,plan.totalDamageCoefficient)/plan.totalDamageCoefficient;AnimateAction(clip,speed,duration);duration=RemainingSeconds(duration);chainAt=RemainingSeconds(chainAt);moveAt=RemainingSeconds(moveAt);StartOwnedAimMode(duration+.2f);}
 /// <summary>
 /// The while loop can fire several events in one tick if the clip time passes more than one.
 /// Normal swings 4 and 5 (index 3 and 4) strike a full circle. A swing records at most one landed
 /// hit. Chaining needs a press that was buffered after a release, and movement input only cancels
 /// the swing after moveAt.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();while(nextHit<plan.events.Length&&SourceClipTime>=plan.events[nextHit].clipSeconds){var hit=plan.events[nextHit++];bool fullCircle=!frenzy&&(index==3||index==4);int count=Blade(hit.Coefficient*coefficientScale,1,30,frenzy,frenzy?DeltaSourceKind.Frenzy:DeltaSourceKind.Normal,fullCircle);if(delta&&!spRecorded&&count>0){delta.RecordNormalHit(index,count,frenzy);spRecorded=true;}}if(!isAuthority){return;}if(fixedAge>=chainAt&&ConsumePrimaryPress()){outer.SetNextState(new DeltaPrimary());return;}if(fixedAge>=duration||(fixedAge>=moveAt&&inputBank.moveVector.sqrMagnitude>.01f)){outer.SetNextStateToMain();}}
 /// <summary>
 /// Index and frenzy are sent so remote copies play the same clip and hit plan that the authority
 /// chose.
 /// </summary>
 public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(index);writer.Write(frenzy);} public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);index=reader.ReadInt32();frenzy=reader.ReadBoolean();}
 /// <summary>
 /// Clears the flag that OnEnter set for normal swings 4 to 6.
 /// </summary>
 public override void OnExit(){if(delta){delta.SetNormal4To6(false);}base.OnExit();}
}
public sealed class DeltaCharge:DeltaSkillState{
 bool valid,mainHit;float releaseDuration,speed;float sourceRecoveryAt,sourceChainAt,sourceMoveAt;DeltaHitPlan plan;
 /// <summary>
 /// Clients always treat the strike as valid, while the server also needs CanCharge. The source
 /// thresholds stay in unscaled clip seconds because FixedUpdate compares them with clip time, not
 /// state age, so attack speed is already applied through the play rate. An invalid strike skips
 /// the animation and leaves on its first FixedUpdate.
 /// </summary>
 public override void OnEnter(){base.OnEnter();valid=!NetworkServer.active||(delta&&delta.CanCharge);if(!activatorSkillSlot&&base.characterBody&&base.characterBody.skillLocator){activatorSkillSlot=base.characterBody.skillLocator.primary;}speed=Math.Max(.1f,attackSpeedStat);var action=DeltaAssets.Action("chargeRelease");plan=DeltaCombatData.Plan("chargeRelease");releaseDuration=action.FullSeconds(speed)*action.recoveryNormalized;sourceRecoveryAt=action.rawDuration*action.recoveryNormalized;sourceChainAt=action.rawDuration*action.chainNormalized;sourceMoveAt=action.rawDuration*action.moveNormalized;if(!valid){return;}AnimateAction("chargeRelease",speed,releaseDuration);releaseDuration=RemainingSeconds(releaseDuration);StartOwnedAimMode(releaseDuration);}
 /// <summary>
 /// At the first plan event the server must succeed at BeginCharge, or the strike is cancelled
 /// before any damage. The damage is the sum of the two configured values, each floored at 0.
 /// Chaining and movement cancel are both gated on the main hit having fired.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();if(!valid){if(isAuthority){outer.SetNextStateToMain();}return;}float source=AnimatedSourceClipTime;if(!mainHit&&source>=plan.events[0].clipSeconds){if(NetworkServer.active){if(!delta||!delta.BeginCharge()){valid=false;if(isAuthority){outer.SetNextStateToMain();}return;}}mainHit=true;Blade(CorePlugin.Positive(CorePlugin.ChargeDamage,0)+CorePlugin.Positive(CorePlugin.ChargeExtraDamage,0),1.3f,150,false,DeltaSourceKind.Charge);}if(!isAuthority){return;}if(mainHit&&source>=sourceChainAt&&ConsumePrimaryPress()){outer.SetNextState(new DeltaPrimary());return;}if(source>=sourceRecoveryAt||(mainHit&&source>=sourceMoveAt&&inputBank.moveVector.sqrMagnitude>.01f)){outer.SetNextStateToMain();}}
 public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.PrioritySkill;}
}
public sealed class DeltaDodge:DeltaSkillState{
 /// <summary>
 /// skillCancelAt stays infinite until OnEnter sets it, so CanCancelForSkill is false before that.
 /// </summary>
 Vector3 direction,sourceDirection,airborneMomentum;bool canRestoreMomentum,momentumRestored,listeningForCollision,inheritedMomentum,endingEffectPlayed;float duration,moveAt,motionScale=1f,skillCancelAt=float.PositiveInfinity;
 public bool CanCancelForSkill{get{return fixedAge>=skillCancelAt;}}
 /// <summary>
 /// Airborne horizontal velocity is captured unless a previous dodge handed it over. Values that
 /// are NaN, infinite or below about 0.01 in speed turn restoration off. The collision listener
 /// trims the stored momentum against walls.
 /// </summary>
 public override void OnEnter(){base.OnEnter();if(isAuthority&&base.characterMotor&&!base.characterMotor.isGrounded){if(!inheritedMomentum){airborneMomentum=base.characterMotor.velocity;airborneMomentum.y=0f;}canRestoreMomentum=!float.IsNaN(airborneMomentum.x)&&!float.IsInfinity(airborneMomentum.x)&&!float.IsNaN(airborneMomentum.z)&&!float.IsInfinity(airborneMomentum.z)&&airborneMomentum.sqrMagnitude>.0001f;if(canRestoreMomentum){base.characterMotor.onMovementHit+=OnMovementHit;listeningForCollision=true;}}
  // motionScale is moveSpeed over baseMoveSpeed, so 10.5 over 7 gives 1.5. An invalid base falls
  // back to 7. The direction comes from move input, or from aim when the input is weak, and is
  // flattened. Remote copies use the deserialized direction.
  float held=CorePlugin.Positive(CorePlugin.DodgeDuration,.05f);if(isAuthority&&base.characterBody){float sourceSpeed=base.characterBody.baseMoveSpeed;if(float.IsNaN(sourceSpeed)||float.IsInfinity(sourceSpeed)||sourceSpeed<=0){sourceSpeed=7;}float ratio=base.characterBody.moveSpeed/sourceSpeed;motionScale=float.IsNaN(ratio)||float.IsInfinity(ratio)?1:Mathf.Max(0,ratio);}if(isAuthority){direction=inputBank.moveVector;if(direction.sqrMagnitude<.1f){direction=inputBank.aimDirection;}direction.y=0;direction.Normalize();}if(direction.sqrMagnitude<.01f){direction=Vector3.forward;}
  // A direction more than about 104 degrees from facing (dot below -0.25) picks the backward clip.
  // sourceDirection is then the way that clip moves. Timings use speed 1, so attack speed does not
  // affect the dodge, and each is floored at the configured held time. The Weapon machine is reset
  // to main.
  Vector3 sourceForward=base.characterDirection?base.characterDirection.forward:inputBank.aimDirection;sourceForward.y=0f;sourceForward.Normalize();if(sourceForward.sqrMagnitude<.01f){sourceForward=Vector3.forward;}bool backward=Vector3.Dot(direction,sourceForward)<-.25f;sourceDirection=backward?-sourceForward:sourceForward;string key=backward?"dodgeBackward":"dodge";var action=DeltaAssets.Action(key);duration=Mathf.Max(held,action.FullSeconds(1)*action.recoveryNormalized);moveAt=Mathf.Max(held,action.FullSeconds(1)*action.moveNormalized);skillCancelAt=Mathf.Max(held,action.ChainSeconds(1));AnimateAction(key,1,duration);duration=RemainingSeconds(duration);moveAt=RemainingSeconds(moveAt);skillCancelAt=RemainingSeconds(skillCancelAt);if(delta){delta.BeginDodge(RemainingSeconds(held));}var weapon=EntityStateMachine.FindByCustomName(base.gameObject,"Weapon");if(isAuthority&&weapon){weapon.SetNextStateToMain();}}
 /// <summary>
 /// Touching ground cancels any pending restore. Past the cancel point, a Delta skill in the Weapon
 /// machine ends the dodge. Until the momentum is restored, horizontal velocity is zeroed every
 /// tick and vertical velocity is kept, so root motion alone moves the body.
 /// </summary>
 public override void FixedUpdate(){if(isAuthority&&base.characterMotor&&base.characterMotor.isGrounded){canRestoreMomentum=false;momentumRestored=false;}if(isAuthority&&outer.HasPendingState()){return;}if(isAuthority&&CanCancelForSkill){var weapon=EntityStateMachine.FindByCustomName(base.gameObject,"Weapon");if(weapon&&weapon.state is DeltaSkillState){outer.SetNextStateToMain();return;}}base.FixedUpdate();if(!endingEffectPlayed&&fixedAge>=moveAt){PlayEndingEffect();}if(isAuthority&&base.characterMotor){if(canRestoreMomentum&&!momentumRestored&&fixedAge>=moveAt&&!base.characterMotor.isGrounded&&base.characterBody&&base.characterBody.healthComponent&&base.characterBody.healthComponent.alive){base.characterMotor.velocity=new Vector3(airborneMomentum.x,base.characterMotor.velocity.y,airborneMomentum.z);momentumRestored=true;}if(!momentumRestored){base.characterMotor.velocity=Vector3.up*base.characterMotor.velocity.y;}}if(isAuthority&&(fixedAge>=duration||(fixedAge>=moveAt&&(inputBank.moveVector.sqrMagnitude>.01f||inputBank.jump.down)))){outer.SetNextStateToMain();}}
 /// <summary>
 /// Floors (normal y at or above the cosine of the stable slope) and ceilings are ignored. For a
 /// wall, the part of the momentum that points into it is removed. Momentum (10,0,0) against normal
 /// (-1,0,0) gives a dot of -10, which leaves (0,0,0).
 /// </summary>
 void OnMovementHit(ref CharacterMotor.MovementHitInfo hit){if(!canRestoreMomentum||momentumRestored){return;}float maxSlope=base.characterMotor&&((BaseCharacterController)base.characterMotor).Motor?((BaseCharacterController)base.characterMotor).Motor.MaxStableSlopeAngle:60;float walkableNormalY=Mathf.Cos(Mathf.Clamp(maxSlope,0,89)*Mathf.Deg2Rad);if(hit.hitNormal.y<-.01f||hit.hitNormal.y>=walkableNormalY){return;}Vector3 normal=hit.hitNormal;normal.y=0;if(normal.sqrMagnitude<.0001f){return;}normal.Normalize();float intoWall=Vector3.Dot(airborneMomentum,normal);if(intoWall<0){airborneMomentum-=normal*intoWall;}}
 /// <summary>
 /// Hands momentum that was never restored to a chained dodge, so that dodge's OnEnter does not
 /// capture the already zeroed velocity.
 /// </summary>
 public override void ModifyNextState(EntityState nextState){base.ModifyNextState(nextState);if(isAuthority&&nextState is DeltaDodge next&&canRestoreMomentum&&!momentumRestored&&base.characterMotor&&!base.characterMotor.isGrounded){next.airborneMomentum=airborneMomentum;next.inheritedMomentum=true;}}
 /// <summary>
 /// Plays the ending effect when the dodge is left after its cancel point but before moveAt
 /// triggered it.
 /// </summary>
 public override void OnExit(){if(listeningForCollision&&base.characterMotor){base.characterMotor.onMovementHit-=OnMovementHit;}listeningForCollision=false;if(!endingEffectPlayed&&fixedAge>=skillCancelAt){PlayEndingEffect();}base.OnExit();}
 void PlayEndingEffect(){endingEffectPlayed=true;if(base.characterBody&&base.characterBody.healthComponent&&base.characterBody.healthComponent.alive){DeltaEffects.TryPlay(base.characterBody,"dodgeEnd",1);}}
 /// <summary>
 /// The direction is sent so remote copies turn the root motion the same way.
 /// </summary>
 public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(direction);}public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);direction=reader.ReadVector3();}
 /// <summary>
 /// Turns horizontal clip motion from the clip's own direction to the chosen one and scales it by
 /// the move speed ratio, while vertical motion passes through unchanged.
 /// </summary>
 protected override Vector3 ReorientMotion(Vector3 worldDelta){float y=worldDelta.y;worldDelta.y=0;return Quaternion.FromToRotation(sourceDirection,direction)*worldDelta*motionScale+Vector3.up*y;}
 public override InterruptPriority GetMinimumInterruptPriority(){return CanCancelForSkill?InterruptPriority.Any:InterruptPriority.PrioritySkill;}
}
/// <summary>
/// Schedules the dream weapon through the controller, and the authority returns to main after 0.06
/// seconds.
/// </summary>
public sealed class DeltaDreamWeapon:DeltaSkillState{public override void OnEnter(){base.OnEnter();if(delta){delta.ScheduleDreamWeapon();}}public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&fixedAge>=.06f){outer.SetNextStateToMain();}}public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.Skill;}}
public sealed class DeltaParry:DeltaSkillState{
 bool paid;float duration,prelude;bool defending,counterQueued;
 /// <summary>
 /// The parry only runs if BeginParry succeeds. Its total length is the parryStart clip at speed 1
 /// plus the configured window, floored at 0.05. defending starts true when a received snapshot
 /// already put the "parry" clip in play.
 /// </summary>
 public override void OnEnter(){base.OnEnter();prelude=DeltaAssets.Action("parryStart").FullSeconds(1);paid=delta&&delta.BeginParry(prelude);duration=prelude+CorePlugin.Positive(CorePlugin.ParryDuration,.05f);if(!paid){if(isAuthority){outer.SetNextStateToMain();}return;}AnimateAction("parryStart",1,prelude);StartOwnedAimMode(duration);defending=PresentationMotionKey=="parry";}
 /// <summary>
 /// The guards stop a second counter from being queued, and stop one being queued when this state
 /// is no longer current or another state is pending.
 /// </summary>
 public void QueueCounterFromHit(){if(!isAuthority||!paid||counterQueued||outer.state!=this||outer.HasPendingState()){return;}counterQueued=true;outer.SetNextState(new DeltaCounter());}
 /// <summary>
 /// After the prelude, measured with the authority's state age on remote copies, the loop clip
 /// fills the rest of the window. A timeout also leads into the counter.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();if(!paid||counterQueued){return;}if(delta&&delta.ParryHit){QueueCounterFromHit();return;}if(!defending&&PresentationAge>=prelude){defending=true;AnimateAction("parry",1,duration-prelude);}if(isAuthority&&fixedAge>=duration&&!outer.HasPendingState()){counterQueued=true;outer.SetNextState(new DeltaCounter());}}
 /// <summary>
 /// Runs on every exit, including an early exit from an unpaid parry.
 /// </summary>
 public override void OnExit(){if(delta){delta.EndParryWindow();}base.OnExit();}
 public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.PrioritySkill;}
}
public sealed class DeltaCounter:DeltaSkillState{
 bool perfect,valid;int nextHit;DeltaHitPlan plan;float duration,chainAt,moveAt,playbackSpeed,coefficientScale;
 /// <summary>
 /// The server requires a paid parry. CompleteCounter decides perfect, which picks both the clip
 /// and the configured damage. The scale makes the plan's hits add up to that configured value. The
 /// aim mode uses the full duration because it starts before the remaining-time trim.
 /// </summary>
 public override void OnEnter(){base.OnEnter();valid=!NetworkServer.active||(delta&&delta.HasPaidParry);perfect=valid&&delta&&delta.CompleteCounter();float speed=Math.Max(.1f,attackSpeedStat);string key=perfect?"counter":"counterAuto";var action=DeltaAssets.Action(key);plan=DeltaCombatData.Plan(key);playbackSpeed=action.speed*speed;coefficientScale=CorePlugin.Positive(perfect?CorePlugin.PerfectCounterDamage:CorePlugin.CounterDamage,0)/plan.totalDamageCoefficient;duration=action.FullSeconds(speed)*action.recoveryNormalized;chainAt=action.ChainSeconds(speed);moveAt=action.FullSeconds(speed)*action.moveNormalized;AnimateAction(key,speed,duration);StartOwnedAimMode(duration);duration=RemainingSeconds(duration);chainAt=RemainingSeconds(chainAt);moveAt=RemainingSeconds(moveAt);}
 /// <summary>
 /// An invalid counter fires no hits. Chaining and movement cancel wait until every planned hit has
 /// fired.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();while(valid&&nextHit<plan.events.Length&&SourceClipTime>=plan.events[nextHit].clipSeconds){var hit=plan.events[nextHit++];Blade(hit.Coefficient*coefficientScale,1.5f,200,false,perfect?DeltaSourceKind.PerfectCounter:DeltaSourceKind.Counter);}if(!isAuthority){return;}if(nextHit==plan.events.Length&&fixedAge>=chainAt&&ConsumePrimaryPress()){outer.SetNextState(new DeltaPrimary());return;}if(fixedAge>=duration||(nextHit==plan.events.Length&&fixedAge>=moveAt&&inputBank.moveVector.sqrMagnitude>.01f)){outer.SetNextStateToMain();}}
 public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.PrioritySkill;}
}
}
