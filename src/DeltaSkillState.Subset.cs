/*
 * Skill state bases for the character. DeltaSpawn shortens the generic spawn. DeltaSkillState
 * records on entry whether primary is held and interrupts idle presentation. Animate starts a clip
 * through the controller and rig and records a motion baseline. FixedUpdate buffers fresh primary
 * presses for ConsumePrimaryPress and, on the authority, adds the rig's sampled motion delta to
 * root motion. Blade deals server-side cone damage, and OnExit releases owned aim and animation
 * ownership.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    public sealed class DeltaSpawn : GenericCharacterSpawnState
    {
        /// <summary>
        /// Spawn lasts 0.25 s with an empty sound string.
        /// </summary>
        public override void OnEnter() { duration = 0.25f; spawnSoundString = ""; base.OnEnter(); }
    }
    public abstract class DeltaSkillState : BaseSkillState
    {
        protected DeltaController delta; int animationOwner;
        private DeltaRig motionRig; string motionKey; float motionRate, motionStartAge, motionOffset;
        private Vector3 previousMotion; bool hasMotion;
        private bool primaryReleased, bufferedPrimaryPress, ownsAimMode;
        private float aimUntil;
        /// <summary>
        /// Zero unless this state started aim through StartOwnedAimMode.
        /// </summary>
        internal float RemainingOwnedAim => ownsAimMode ? Mathf.Max(0f, aimUntil - Time.time) : 0f;
        protected void StartOwnedAimMode(float duration) { ownsAimMode = true; aimUntil = Time.time + duration; base.StartAimMode(duration, false); }
        protected bool ConsumePrimaryPress() { var value = bufferedPrimaryPress; bufferedPrimaryPress = false; return value; }
        /// <summary>
        /// Elapsed fixed time scaled by rate, plus the starting offset: offset 0.2, 0.5 s elapsed
        /// and rate 1.5 give 0.95.
        /// </summary>
        protected float SourceClipTime { get { return motionOffset + Mathf.Max(0f, fixedAge - motionStartAge) * motionRate; } }
        protected float AnimatedSourceClipTime
        {
            // Prefers the rig's own clock while the rig is still playing this state's key.
            get { return motionRig && motionRig.CurrentMotionKey == motionKey ? motionRig.CurrentClipTime : SourceClipTime; }
        }
        /// <summary>
        /// Subtracts the start offset converted to real seconds, with a floor of 0.02: 1.0 − 0.2 /
        /// 1.5 ≈ 0.867.
        /// </summary>
        protected float RemainingSeconds(float seconds) { return Mathf.Max(0.02f, seconds - motionOffset / Mathf.Max(0.05f, motionRate)); }
        /// <summary>
        /// primaryReleased starts false while primary is held, so the press that began the skill is
        /// never buffered.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); delta = GetComponent<DeltaController>(); primaryReleased = inputBank && !inputBank.skill1.down; DeltaIdlePresentation.Interrupt(characterBody); }
        /// <summary>
        /// Runs only on the server for a living body and returns the number of hits. Aim is
        /// flattened, falling back to the facing direction. The cone cosine comes from an angle
        /// clamped to 10..180 degrees. The crit bonus is relative to the Normal kind. The filter
        /// excludes self and requires the cone test. The attack fires inside the impact scope and,
        /// when a controller exists, inside its damage scope too.
        /// </summary>
        protected int Blade(float coefficient,float rangeMultiplier,float force,bool frenzyScaling,DeltaSourceKind kind)
        { if(!NetworkServer.active || !characterBody || !characterBody.healthComponent.alive) return 0;
          Vector3 origin=characterBody.corePosition; Vector3 forward=inputBank.aimDirection; forward.y=0f;
          if(forward.sqrMagnitude<.01f) forward=characterDirection? characterDirection.forward:Vector3.forward; forward.Normalize();
          float range=CorePlugin.Positive(CorePlugin.MeleeRange,.5f)*rangeMultiplier;
          float cosine=Mathf.Cos(Mathf.Clamp(CorePlugin.MeleeAngle.Value,10f,180f)*Mathf.Deg2Rad);
          var passives=GetComponent<DeltaPassives>();
          float sourceCritical=passives?passives.CriticalChanceBonus(kind)-passives.CriticalChanceBonus(DeltaSourceKind.Normal):0f;
          BlastAttack attack=new BlastAttack{attacker=gameObject,inflictor=gameObject,teamIndex=GetTeam(),attackerFiltering=AttackerFiltering.NeverHitSelf|AttackerFiltering.AlwaysHit,position=origin,radius=range,baseDamage=damageStat*coefficient,baseForce=force,bonusForce=Vector3.zero,crit=Util.CheckRoll(characterBody.crit+sourceCritical,characterBody.master),procCoefficient=1f,damageType=GetSkillDamageSource(),falloffModel=BlastAttack.FalloffModel.None};
          attack.filterCallback=(BlastAttack.BlastAttackFilterStruct hit)=> hit.healthComponent && hit.healthComponent.body && hit.healthComponent!=characterBody.healthComponent && DeltaMeleeGeometry.Intersects(hit.healthComponent,origin,forward,range,cosine);
          using(DeltaImpactEffects.BeginStrike(characterBody,kind)){ if(delta) using(delta.BeginSourceDamage(kind)) return attack.Fire().hitCount; return attack.Fire().hitCount; }
        }
        /// <summary>
        /// The baseline is sampled at the rig's current clip time, so the first FixedUpdate delta
        /// starts from that pose.
        /// </summary>
        protected void Animate(string clip, float rate, float duration) { if(delta) animationOwner=delta.PlayAnimation(clip,rate,duration); var locator=gameObject.GetComponent<ModelLocator>();motionRig=locator&&locator.modelTransform?locator.modelTransform.GetComponent<DeltaRig>():gameObject.GetComponentInChildren<DeltaRig>(true); motionKey=clip;motionRate=rate;motionStartAge=fixedAge;motionOffset=motionRig?motionRig.CurrentClipTime:0f;hasMotion=motionRig&&motionRig.GetMotion(clip,motionOffset,out previousMotion,out _); }
        /// <summary>
        /// A press counts only after primary was released at some point during this state.
        /// </summary>
        public override void FixedUpdate() { base.FixedUpdate(); if(!inputBank.skill1.down)primaryReleased=true;else if(primaryReleased&&inputBank.skill1.justPressed)bufferedPrimaryPress=true;
            // A failed sample stops root motion for the rest of the state.
            if(!hasMotion||!motionRig)return;Vector3 current;Quaternion q;if(!motionRig.GetMotion(motionKey,SourceClipTime,out current,out q)){hasMotion=false;return;}
            // Only the authority adds root motion, but previousMotion advances everywhere so
            // deltas never accumulate.
            if(isAuthority&&characterMotor)characterMotor.rootMotion+=ReorientMotion(motionRig.SourceMotionDeltaToWorld(current-previousMotion));previousMotion=current;
        }
        protected virtual Vector3 ReorientMotion(Vector3 worldDelta) { return worldDelta; }
        protected void AnimateAction(string key, float speed, float busySeconds) { Animate(key, DeltaAssets.Action(key).speed * speed, busySeconds); }
        /// <summary>
        /// Hands back aim and animation ownership before the base exit.
        /// </summary>
        public override void OnExit() { if(ownsAimMode){ownsAimMode=false;DeltaFacing.ReleaseSkillAim(characterBody,this);} if(delta&&animationOwner!=0)delta.EndSkillAnimation(animationOwner); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
