/*
 * Defines the skill entity states for one character: a combo attack, a charged release, a dodge, a
 * short dream-weapon trigger, and a parry with its counter, each built on DeltaSkillState. Each
 * state looks up an action's timing by string id from DeltaAssets and, for attacks, a hit plan
 * from DeltaCombatData. It plays the animation and turns its timing points into remaining seconds.
 * In FixedUpdate it calls Blade for each hit event once the clip time passes that event. Only the
 * authority side changes state: it chains into a new DeltaPrimary on a primary press after the
 * chain point, or returns to main after recovery or on movement input after the move point. A
 * parry queues a DeltaCounter either when it is hit or when its window runs out.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    /// <summary>
    /// Tags where each Blade hit came from; each attacking state passes the kind that matches its
    /// attack.
    /// </summary>
    public enum DeltaSourceKind { Normal, Frenzy, Charge, Counter, PerfectCounter, Weapon }

    public sealed class DeltaPrimary : DeltaSkillState
    {
        /// <summary>
        /// index is the zero-based combo step; nextHit is the cursor into plan.events and never
        /// rewinds, so each event fires once; spRecorded limits RecordNormalHit to one call per
        /// swing.
        /// </summary>
        private int index, nextHit; private bool frenzy, spRecorded;
        private DeltaHitPlan plan; private float duration, chainAt, moveAt, playbackSpeed, coefficientScale;
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority chooses frenzy and the combo step; other peers receive both
            // through OnDeserialize.
            if(isAuthority && delta) { frenzy = delta.IsFrenzy; index = delta.ChooseCombo(frenzy); }
            // Frenzy has three steps (0 to 2) and the normal combo six (0 to 5), so an index of 7
            // becomes 5 normally or 2 in frenzy.
            index = Math.Max(0, Math.Min(frenzy ? 2 : 5, index));
            // Steps four to six of the normal combo are indices 3 to 5; frenzy never sets this
            // flag.
            if(delta) delta.SetNormal4To6(!frenzy && index >= 3);
            if(delta) delta.BeginNormalSwing(index, frenzy);
            // Attack speed is floored at 0.1, and the id uses the one-based step, so frenzy index
            // 1 gives "frenzy2" and normal index 5 gives "attack6".
            float speed = Math.Max(.1f, attackSpeedStat); string id = (frenzy ? "frenzy" : "attack") + (index + 1);
            DeltaActionData action = DeltaAssets.Action(id);
            // duration ends at the recovery fraction of the full clip; after chainAt, a primary
            // press starts the next swing.
            duration = action.FullSeconds(speed) * action.recoveryNormalized; chainAt = action.ChainSeconds(speed);
            moveAt = action.FullSeconds(speed) * action.moveNormalized;
            plan = DeltaCombatData.Plan(id);
            playbackSpeed = action.speed * speed;
            // Rescales the plan so its events add up to the total that CorePlugin.Sequence returns
            // for this step. Example: a plan total of 2.0 with events 0.5 and 1.5 and a returned
            // total of 3.0 gives a scale of 1.5, so the hits deal 0.75 and 2.25.
            coefficientScale = CorePlugin.Sequence(frenzy ? CorePlugin.FrenzyDamage : CorePlugin.NormalDamage, index, plan.totalDamageCoefficient) / plan.totalDamageCoefficient;
            // The three timing points are converted with RemainingSeconds only after AnimateAction
            // has started the clip.
            AnimateAction(id, speed, duration); duration = RemainingSeconds(duration); chainAt = RemainingSeconds(chainAt); moveAt = RemainingSeconds(moveAt);
            // Aim mode outlasts the swing by 0.2 s.
            StartOwnedAimMode(duration + .2f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A while loop, so that every event the clip passed during one tick fires in order.
            while(nextHit < plan.events.Length && SourceClipTime >= plan.events[nextHit].clipSeconds)
            {
                var hit = plan.events[nextHit++];
                int count = Blade(hit.Coefficient * coefficientScale, 1, 30, frenzy, frenzy ? DeltaSourceKind.Frenzy : DeltaSourceKind.Normal);
                // Only the first hit that lands on anything is recorded; later events in the same
                // swing skip it.
                if(delta && !spRecorded && count > 0) { delta.RecordNormalHit(index, count, frenzy); spRecorded = true; }
            }
            if(isAuthority)
            {
                // Chaining is checked first, and the return keeps the end-of-state check below
                // from overriding the new swing.
                if(fixedAge >= chainAt && ConsumePrimaryPress()) { outer.SetNextState(new DeltaPrimary()); return; }
                // Ends at duration, or earlier after moveAt once the move input's squared length
                // exceeds 0.01 (a length of 0.1).
                if(fixedAge >= duration || (fixedAge >= moveAt && inputBank.moveVector.sqrMagnitude > .01f)) outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// OnDeserialize reads index then frenzy, the same order they are written here, so peers
        /// replay the same step.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer){ base.OnSerialize(writer); writer.Write(index); writer.Write(frenzy); }
        public override void OnDeserialize(NetworkReader reader){ base.OnDeserialize(reader); index=reader.ReadInt32(); frenzy=reader.ReadBoolean(); }
        /// <summary>
        /// The step-four-to-six flag is cleared on every exit; a chained DeltaPrimary sets it again
        /// in its OnEnter.
        /// </summary>
        public override void OnExit(){ if(delta) delta.SetNormal4To6(false); base.OnExit(); }
    }

    public sealed class DeltaCharge : DeltaSkillState
    {
        /// <summary>
        /// valid false makes the state leave on its next tick; mainHit records whether the release
        /// hit has fired.
        /// </summary>
        private bool valid, mainHit;
        private float releaseDuration, speed;
        /// <summary>
        /// These are raw clip seconds compared with AnimatedSourceClipTime, so unlike duration they
        /// are not scaled by attack speed.
        /// </summary>
        private float sourceRecoveryAt, sourceChainAt, sourceMoveAt;
        private DeltaHitPlan plan;
        public override void OnEnter()
        {
            // Clients always start valid; on the server the charge must be allowed by CanCharge.
            base.OnEnter(); valid = !NetworkServer.active || (delta && delta.CanCharge);
            speed = Math.Max(.1f, attackSpeedStat);
            var release = DeltaAssets.Action("chargeRelease");
            plan = DeltaCombatData.Plan("chargeRelease");
            releaseDuration = release.FullSeconds(speed) * release.recoveryNormalized;
            sourceRecoveryAt = release.rawDuration * release.recoveryNormalized;
            sourceChainAt = release.rawDuration * release.chainNormalized;
            sourceMoveAt = release.rawDuration * release.moveNormalized;
            // An invalid charge plays no animation, and FixedUpdate returns it to main on the
            // authority.
            if(!valid) return;
            AnimateAction("chargeRelease", speed, releaseDuration); releaseDuration = RemainingSeconds(releaseDuration); StartOwnedAimMode(releaseDuration);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if(!valid){ if(isAuthority) outer.SetNextStateToMain(); return; }
            float clip = AnimatedSourceClipTime;
            // Only the first plan event is used, as the single release hit.
            if(!mainHit && clip >= plan.events[0].clipSeconds)
            {
                // On the server BeginCharge must succeed at the moment of the hit; if it fails,
                // the state leaves without dealing damage.
                if(NetworkServer.active && (!delta || !delta.BeginCharge())) { valid=false; if(isAuthority) outer.SetNextStateToMain(); return; }
                // Damage is the sum of two configured values, each floored at 0, and ignores the
                // plan's coefficients.
                mainHit = true; Blade(CorePlugin.Positive(CorePlugin.ChargeDamage,0)+CorePlugin.Positive(CorePlugin.ChargeExtraDamage,0),1.3f,150,false,DeltaSourceKind.Charge);
            }
            if(isAuthority)
            {
                // Chaining and move-cancel both need the hit to have fired; reaching the recovery
                // point ends the state either way.
                if(mainHit && clip >= sourceChainAt && ConsumePrimaryPress()) outer.SetNextState(new DeltaPrimary());
                else if(clip >= sourceRecoveryAt || (mainHit && clip >= sourceMoveAt && inputBank.moveVector.sqrMagnitude > .01f)) outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public sealed class DeltaDodge : DeltaSkillState
    {
        private Vector3 direction;
        private Vector3 sourceDirection;
        /// <summary>
        /// motionScale is the body's current move speed relative to its base speed, and scales the
        /// dodge's root motion in ReorientMotion.
        /// </summary>
        private float duration, moveAt, motionScale = 1;
        /// <summary>
        /// Starts at infinity so CanCancelForSkill stays false until OnEnter sets the real time.
        /// </summary>
        private float skillCancelAt = float.PositiveInfinity;
        public bool CanCancelForSkill => fixedAge >= skillCancelAt;

        public override void OnEnter()
        {
            // held is the configured dodge duration, floored at 0.05 s, and is the lower bound for
            // every timing point below.
            base.OnEnter(); float held = CorePlugin.Positive(CorePlugin.DodgeDuration, .05f);
            if(isAuthority && characterBody)
            {
                float baseSpeed=characterBody.baseMoveSpeed;
                // A base speed that is NaN, infinite or not positive falls back to 7; with a move
                // speed of 10.5 the scale is then 1.5.
                if(float.IsNaN(baseSpeed) || float.IsInfinity(baseSpeed) || baseSpeed<=0) baseSpeed=7;
                float relative=characterBody.moveSpeed/baseSpeed;
                motionScale=float.IsNaN(relative)||float.IsInfinity(relative)?1:Mathf.Max(0,relative);
            }
            // Uses move input, falling back to aim when input is near zero (squared length under
            // 0.1), flattened to the ground plane.
            if(isAuthority) { direction = inputBank.moveVector; if(direction.sqrMagnitude < .1f) direction = inputBank.aimDirection; direction.y = 0; direction.Normalize(); }
            // A zero direction becomes world forward, so the comparisons below always get a unit
            // vector.
            if(direction.sqrMagnitude < .01f) direction = Vector3.forward;
            Vector3 sourceForward = characterDirection ? characterDirection.forward : inputBank.aimDirection; sourceForward.y=0; sourceForward.Normalize(); if(sourceForward.sqrMagnitude<.01f) sourceForward=Vector3.forward;
            // Backward means more than about 104 degrees from facing, where the dot product is
            // below -0.25.
            bool backward = Vector3.Dot(direction,sourceForward)< -.25f;
            // sourceDirection is the direction the chosen clip itself travels, which
            // ReorientMotion rotates onto the dodge direction.
            sourceDirection = backward ? -sourceForward : sourceForward;
            string id = backward ? "dodgeBackward" : "dodge"; DeltaActionData action = DeltaAssets.Action(id);
            duration = Mathf.Max(held, action.FullSeconds(1) * action.recoveryNormalized);
            moveAt = Mathf.Max(held, action.FullSeconds(1) * action.moveNormalized);
            // Past this point a skill on the Weapon machine may cut the dodge short.
            skillCancelAt = Mathf.Max(held, action.ChainSeconds(1));
            AnimateAction(id, 1, duration); duration=RemainingSeconds(duration); moveAt=RemainingSeconds(moveAt); skillCancelAt=RemainingSeconds(skillCancelAt);
            // The dodge window passed to BeginDodge is held, converted to remaining seconds.
            if(delta) delta.BeginDodge(RemainingSeconds(held));
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // Entering a dodge resets the Weapon machine to its main state on the authority.
            if(isAuthority && weapon) weapon.SetNextStateToMain();
        }
        public override void FixedUpdate()
        {
            // Checked before base.FixedUpdate: once a DeltaSkillState runs on the Weapon machine
            // after the cancel point, the dodge ends this tick.
            if(isAuthority && CanCancelForSkill)
            {
                var weapon=EntityStateMachine.FindByCustomName(gameObject,"Weapon");
                if(weapon && weapon.state is DeltaSkillState)
                {
                    outer.SetNextStateToMain(); return;
                }
            }
            base.FixedUpdate();
            // Horizontal velocity is zeroed every tick and only the vertical part kept.
            if(isAuthority && characterMotor) characterMotor.velocity = Vector3.up*characterMotor.velocity.y;
            // After moveAt, either move input or a jump press ends the dodge early.
            if(isAuthority && (fixedAge>=duration || (fixedAge>=moveAt && (inputBank.moveVector.sqrMagnitude>.01f || inputBank.jump.down)))) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Only direction is sent, since it comes from the authority's input.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer){ base.OnSerialize(writer); writer.Write(direction); }
        public override void OnDeserialize(NetworkReader reader){ base.OnDeserialize(reader); direction=reader.ReadVector3(); }
        protected override Vector3 ReorientMotion(Vector3 worldDelta)
        {
            float vertical=worldDelta.y; worldDelta.y=0;
            // Rotates the clip's flat motion from its own direction onto the dodge direction and
            // scales it by motionScale, leaving vertical motion unscaled; with sourceDirection
            // forward and direction right, each step turns 90 degrees about up.
            return Quaternion.FromToRotation(sourceDirection,direction)*worldDelta*motionScale+Vector3.up*vertical;
        }
        /// <summary>
        /// Any interrupt is accepted once the skill-cancel point is reached.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return CanCancelForSkill ? InterruptPriority.Any : InterruptPriority.PrioritySkill; }
    }

    public sealed class DeltaDreamWeapon : DeltaSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // The state only schedules the weapon through delta, then ends after 0.06 s.
            if(delta) delta.ScheduleDreamWeapon();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if(isAuthority && fixedAge >= .06f) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Uses the lower Skill priority, where the other states here use PrioritySkill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    public sealed class DeltaParry : DeltaSkillState
    {
        /// <summary>
        /// paid is the result of BeginParry; defending marks that the looping parry clip has
        /// started; counterQueued ensures only one DeltaCounter is queued.
        /// </summary>
        private bool paid, defending, counterQueued;
        private float duration, prelude;
        public override void OnEnter()
        {
            base.OnEnter();
            prelude=DeltaAssets.Action("parryStart").FullSeconds(1);
            // Every peer calls BeginParry; if it returns false, the parry ends at once without
            // animating.
            paid = delta && delta.BeginParry(prelude);
            // The window is the startup clip plus the configured parry time, floored at 0.05 s.
            duration = prelude+CorePlugin.Positive(CorePlugin.ParryDuration,.05f);
            if(!paid) { if(isAuthority) outer.SetNextStateToMain(); return; }
            AnimateAction("parryStart",1,prelude);
            StartOwnedAimMode(duration);
        }
        public void QueueCounterFromHit()
        {
            // Ignored unless this is the authority, the parry was paid, no counter is queued yet,
            // and this state is still current with no pending state.
            if(!isAuthority || !paid || counterQueued || outer.state != this || outer.HasPendingState()) return;
            counterQueued=true;
            outer.SetNextState(new DeltaCounter());
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if(!paid || counterQueued) return;
            // A hit is also picked up by polling ParryHit, in case QueueCounterFromHit was not
            // called.
            if(delta && delta.ParryHit) { QueueCounterFromHit(); return; }
            if(!defending && fixedAge>=prelude)
            {
                defending=true;
                // After the startup clip, the looping clip plays for the rest of the window.
                AnimateAction("parry",1,duration-prelude);
            }
            // When the window expires, DeltaCounter is still queued; there CompleteCounter decides
            // between the perfect and automatic versions.
            if(isAuthority && fixedAge >= duration && !outer.HasPendingState()) { counterQueued=true; outer.SetNextState(new DeltaCounter()); }
        }
        /// <summary>
        /// The parry window is closed on every exit, including exits from interrupts.
        /// </summary>
        public override void OnExit(){ if(delta) delta.EndParryWindow(); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public sealed class DeltaCounter : DeltaSkillState
    {
        private bool perfect, valid;
        private int nextHit;
        private DeltaHitPlan plan; private float duration, chainAt, moveAt, playbackSpeed, coefficientScale;
        public override void OnEnter()
        {
            // On the server a counter needs a paid parry; clients always start valid.
            base.OnEnter(); valid = !NetworkServer.active || (delta && delta.HasPaidParry);
            // A perfect counter needs valid and a true result from CompleteCounter, and selects
            // the "counter" clip over "counterAuto".
            perfect = valid && delta && delta.CompleteCounter();
            float speed=Math.Max(.1f,attackSpeedStat); string id = perfect ? "counter" : "counterAuto";
            DeltaActionData action=DeltaAssets.Action(id); plan=DeltaCombatData.Plan(id); playbackSpeed=action.speed*speed;
            // Rescales the plan to the configured counter total, floored at 0; a configured 4.0
            // over a plan total of 2.0 doubles each event.
            coefficientScale = CorePlugin.Positive(perfect ? CorePlugin.PerfectCounterDamage : CorePlugin.CounterDamage,0) / plan.totalDamageCoefficient;
            duration=action.FullSeconds(speed)*action.recoveryNormalized; chainAt=action.ChainSeconds(speed); moveAt=action.FullSeconds(speed)*action.moveNormalized;
            AnimateAction(id,speed,duration); StartOwnedAimMode(duration); duration=RemainingSeconds(duration); chainAt=RemainingSeconds(chainAt); moveAt=RemainingSeconds(moveAt);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // An invalid counter fires no hits but still plays out its timing.
            while(valid && nextHit<plan.events.Length && SourceClipTime>=plan.events[nextHit].clipSeconds)
            {
                var hit=plan.events[nextHit++];
                Blade(hit.Coefficient*coefficientScale,1.5f,200,false,perfect?DeltaSourceKind.PerfectCounter:DeltaSourceKind.Counter);
            }
            if(isAuthority)
            {
                // Chaining and move-cancel wait until every hit has fired; an invalid counter
                // never advances nextHit, so for a plan with events only the duration ends it.
                if(nextHit==plan.events.Length && fixedAge>=chainAt && ConsumePrimaryPress()) outer.SetNextState(new DeltaPrimary());
                else if(fixedAge>=duration || (nextHit==plan.events.Length && fixedAge>=moveAt && inputBank.moveVector.sqrMagnitude>.01f)) outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
