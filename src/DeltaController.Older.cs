/*
 * Runs each character's combat resources on a networked component. The server owns the
 * DeltaMeters, the combo indexes, and the dodge, parry, barrier and fracture timers; it changes
 * them in response to skill-state calls and damage checks, and sends a snapshot to clients
 * whenever Dirty sets the dirty bit. FixedUpdate drives the timed work: the scheduled Dream blast,
 * SP regeneration, frenzy drain, barrier expiry, a 0.2-second copy of the meters into buff stacks,
 * held-input charge entry, and locomotion clips while no skill animation owns the rig. Skill
 * states receive a generation number from PlayAnimation and pass it back to EndSkillAnimation, so
 * a stale state cannot end a newer animation. DeltaDisplayIdlePresentation alternates a shortened
 * standby clip with a one-shot idle flourish on the selection display.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;

namespace FendaVel
{
    public sealed class DeltaController : NetworkBehaviour
    {
        private const DamageTypeExtended DreamSelfHitFlag = (DamageTypeExtended)262144;

        public readonly DeltaMeters Meters = new DeltaMeters();
        private CharacterBody body;
        private CharacterMotor motor;
        private DeltaPassives passives;
        private DeltaSourceKind sourceKind;
        private bool normal4To6Active;
        /// <summary>
        /// Fixed time carried over between ticks, so frenzy drains once per configured interval
        /// however long each tick is.
        /// </summary>
        private float drainAccumulator;
        private float syncTimer;
        private float comboUntil;
        private float dodgeStarted;
        private float dodgeUntil;
        private float perfectReadyAt;
        private float parryStarted;
        private float parryUntil;
        /// <summary>
        /// Set one second past the end of the parry window, which gives CompleteCounter that much
        /// grace to still find the paid parry.
        /// </summary>
        private float paidParryUntil;
        private float fractureUntil;
        private float barrierUntil;
        /// <summary>
        /// barrierGranted is the amount a perfect dodge actually added, and barrierBefore is the
        /// barrier just before that grant. On expiry they let only what remains of the grant be
        /// removed.
        /// </summary>
        private float barrierGranted;
        private float barrierBefore;
        /// <summary>
        /// Measured in Time.time, while the other timers here use Time.fixedTime.
        /// </summary>
        private float animationBusyUntil;
        private int animationGeneration;
        private string locomotionClip;
        private int normalNext;
        private int frenzyNext;
        /// <summary>
        /// The last normal swing index. BeginDodge uses it to choose the follow-up swing.
        /// </summary>
        private int lastNormal;
        private bool parryHit;
        private bool parryPerfect;
        private bool parryActive;
        private bool paidParry;
        private float chargeHoldTimer;
        private float dreamDue;
        private float dreamActiveUntil;
        private float dreamBonusReady;
        private float dreamFrenzySpReady;
        private bool dreamScheduled;
        private bool firingDreamBonus;
        private float dreamVisualDue;
        private bool dreamVisualScheduled;
        private bool previousOwnBarrierActive;

        public bool CanCharge { get { return Meters.ChargeReady(CorePlugin.Positive(CorePlugin.MeterMax, 1)); } }
        public bool IsFrenzy { get { return Meters.Frenzy; } }
        public bool ParryPerfect { get { return parryPerfect; } }
        public bool ParryHit { get { return parryHit; } }
        /// <summary>
        /// True from a paid BeginParry until one second after its window ends, unless
        /// CompleteCounter consumes it first.
        /// </summary>
        public bool HasPaidParry { get { return paidParry && Time.fixedTime <= paidParryUntil; } }
        public bool Normal4To6Active { get { return normal4To6Active; } }

        public bool OwnBarrierActive
        {
            get
            {
                // True while a perfect-dodge grant has not expired and the body still has some
                // barrier, whatever its source.
                return body && body.healthComponent && barrierGranted > 0 && Time.fixedTime < barrierUntil && body.healthComponent.barrier > 0;
            }
        }

        public DeltaSourceKind CurrentSourceKind { get { return sourceKind; } }

        public void SetNormal4To6(bool active)
        {
            normal4To6Active = active;
        }

        /// <summary>
        /// Sets CurrentSourceKind for as long as the returned scope lives, and restores the
        /// previous kind on Dispose, so nested using blocks unwind in order.
        /// </summary>
        public IDisposable BeginSourceDamage(DeltaSourceKind kind)
        {
            return new SourceDamageScope(this, kind);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            passives = GetComponent<DeltaPassives>();
            if (passives) passives.Configure(body);
        }

        private void Start()
        {
            if (NetworkServer.active)
            {
                // The server seeds SP from configuration, clamped to 0..200 to match the cap in
                // AddSp.
                Meters.Sp = Math.Max(0, Math.Min(200, CorePlugin.InitialSp.Value));
                Dirty();
            }
        }

        private void FixedUpdate()
        {
            // A missing or dead body cancels pending Dream work, clears its effects, and skips all
            // timers and animation selection.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                dreamScheduled = false;
                dreamVisualScheduled = false;
                dreamActiveUntil = 0f;
                DeltaEffects.Clear(body);
                return;
            }
            // The attack visual runs on every peer on its own schedule. The damage it matches is
            // fired below, on the server only.
            if (dreamVisualScheduled && Time.fixedTime >= dreamVisualDue)
            {
                dreamVisualScheduled = false;
                DeltaEffects.TryPlay(body, "dreamAttack");
            }
            if (passives) passives.SetFrenzyState(Meters.Frenzy);
            if (NetworkServer.active)
            {
                var dt = Time.fixedDeltaTime;
                if (dreamScheduled && Time.fixedTime >= dreamDue)
                {
                    dreamScheduled = false;
                    FireDreamWeapon();
                }
                Meters.AddSp(Math.Max(0, CorePlugin.SpRegen.Value) * dt);
                // Frenzy energy does not drain while fractureUntil is still ahead, and the
                // accumulator resets so no drain builds up for later. With an interval of 0.1 and
                // 0.02 s steps, Drain runs every fifth tick; the loop catches up when one step
                // spans several intervals and stops once frenzy ends.
                if (Meters.Frenzy && Time.fixedTime >= fractureUntil)
                {
                    drainAccumulator += dt;
                    var interval = CorePlugin.Positive(CorePlugin.FrenzyInterval, 0.02f);
                    while (drainAccumulator >= interval && Meters.Frenzy)
                    {
                        drainAccumulator -= interval;
                        Meters.Drain(CorePlugin.Positive(CorePlugin.FrenzyDrain, 0));
                    }
                }
                else
                {
                    drainAccumulator = 0;
                }
                // On expiry, removes at most the amount granted, and only the part still above the
                // pre-grant barrier. Example: before 10, granted 50, barrier now 30 gives a
                // residual of min(50, 20) = 20, leaving 10.
                if (barrierGranted > 0 && Time.fixedTime >= barrierUntil)
                {
                    var residual = Math.Min(barrierGranted, Math.Max(0, body.healthComponent.barrier - barrierBefore));
                    body.healthComponent.Networkbarrier = Math.Max(0, body.healthComponent.barrier - residual);
                    barrierGranted = 0;
                    body.MarkAllStatsDirty();
                }
                // Stats are recalculated only when OwnBarrierActive changes value, not on every
                // tick.
                var ownBarrierActive = OwnBarrierActive;
                if (ownBarrierActive != previousOwnBarrierActive)
                {
                    previousOwnBarrierActive = ownBarrierActive;
                    body.MarkAllStatsDirty();
                }
                // Every 0.2 s the server mirrors the meters into buff stacks and marks the state
                // dirty, so clients get a snapshot at least that often.
                syncTimer += dt;
                if (syncTimer >= 0.2f)
                {
                    syncTimer = 0;
                    SyncNativeResources();
                    Dirty();
                }
            }
            UpdatePassiveCharge();
            // While a skill animation is running, the airborne presentation and locomotion are
            // left alone.
            if (Time.time < animationBusyUntil) return;
            if (DeltaAirbornePresentation.TryUpdate(body)) { locomotionClip = null; return; }
            // Squared horizontal speed above 0.4 (about 0.63 units per second) counts as moving.
            // Vertical velocity is ignored.
            var moving = motor && new Vector2(motor.velocity.x, motor.velocity.z).sqrMagnitude > 0.4f;
            var desired = moving ? "run" : "idle";
            var preservePhase = DeltaLocomotion.Select(body, desired == "run");
            preservePhase |= DeltaIdlePresentation.Select(body, desired == "run");
            if (desired != locomotionClip || preservePhase)
            {
                locomotionClip = desired;
                DeltaLocomotion.Play(body, desired, 1);
                DeltaAirbornePresentation.ApplyGroundExit(body);
            }
        }

        /// <summary>
        /// The hold timer runs only on the peer with effective authority, while primary is held and
        /// both bars are full. A dodge that cannot be cancelled, or a charge, parry or counter on
        /// the Weapon machine, resets it. The timer scales with attack speed floored at 0.1, so at
        /// attack speed 2 a 0.5 s threshold is met after 0.25 s.
        /// </summary>
        private void UpdatePassiveCharge()
        {
            if (!body.hasEffectiveAuthority || !body.inputBank || !body.inputBank.skill1.down || !CanCharge)
            {
                chargeHoldTimer = 0;
                return;
            }
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            var bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            var dodge = bodyMachine ? bodyMachine.state as DeltaDodge : null;
            if (!weapon || (dodge != null && !dodge.CanCancelForSkill) || weapon.state is DeltaCharge || weapon.state is DeltaParry || weapon.state is DeltaCounter)
            {
                chargeHoldTimer = 0;
                return;
            }
            chargeHoldTimer += Time.fixedDeltaTime * Mathf.Max(0.1f, this.body.attackSpeed);
            if (chargeHoldTimer >= CorePlugin.Positive(CorePlugin.ChargeHold, 0.05f))
            {
                var rig = DeltaChargePlayback.GetRig(gameObject);
                // If the rig is not at a point where the charge may begin, the timer stays full
                // and entry is tried again on the next tick.
                if (!rig || !DeltaChargePlayback.CanEnterAt(rig.CurrentMotionKey, rig.CurrentClipTime)) return;
                chargeHoldTimer = 0;
                weapon.SetNextState(new DeltaCharge());
            }
        }

        /// <summary>
        /// Every peer plays the hint and schedules the attack visual. Only the server schedules the
        /// real blast, using the same configured delay.
        /// </summary>
        public void ScheduleDreamWeapon()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            DeltaEffects.TryPlay(body, "dreamHint");
            DeltaEffects.TryPlay(body, "dreamBuff");
            dreamVisualDue = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDelay, 0);
            dreamVisualScheduled = true;
            if (!NetworkServer.active) return;
            dreamDue = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDelay, 0);
            dreamScheduled = true;
        }

        /// <summary>
        /// Applies non-lethal, armor-bypassing self-damage with no proc, but first passes it
        /// through the block check, so an active dodge or parry rejects it. It then fires a blast
        /// around the body and opens the window in which TryDreamBonus may fire.
        /// </summary>
        private void FireDreamWeapon()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            DamageTypeCombo combo = DamageType.NonLethal | DamageType.BypassArmor;
            combo.damageTypeExtended |= DreamSelfHitFlag;
            var selfDamage = new DamageInfo
            {
                attacker = gameObject,
                inflictor = gameObject,
                damage = CorePlugin.Positive(CorePlugin.DreamSelfDamage, 0),
                position = body.corePosition,
                procCoefficient = 0,
                damageType = combo
            };
            if (!TryBlockDamageInternal(selfDamage, true)) body.healthComponent.TakeDamage(selfDamage);
            DreamBlast(body.corePosition, CorePlugin.Positive(CorePlugin.DreamRange, 0.5f), CorePlugin.Positive(CorePlugin.DreamDamage, 0), 1f);
            dreamActiveUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDuration, 0);
            // Setting the bonus ready time to now lets the first bonus fire straight away.
            dreamBonusReady = Time.fixedTime;
        }

        /// <summary>
        /// Works only on the server while the Dream window is open, with the next bonus spaced by
        /// DreamInterval. firingDreamBonus blocks re-entry while the bonus blast fires, and the
        /// finally block clears it even if the blast throws.
        /// </summary>
        public void TryDreamBonus(Vector3 target)
        {
            if (!NetworkServer.active || firingDreamBonus || Time.fixedTime >= dreamActiveUntil || Time.fixedTime < dreamBonusReady || !body || !body.healthComponent.alive) return;
            dreamBonusReady = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamInterval, 0.05f);
            firingDreamBonus = true;
            try
            {
                DreamBlast(target, CorePlugin.Positive(CorePlugin.DreamExplosionRange, 0.5f), CorePlugin.Positive(CorePlugin.DreamBonus, 0), 0);
                DeltaEffects.SpawnDreamBonus(body, target);
            }
            finally { firingDreamBonus = false; }
        }

        private void OnDestroy()
        {
            DeltaEffects.Clear(body);
        }

        /// <summary>
        /// The blast fires inside a Weapon source scope, so CurrentSourceKind reads Weapon while
        /// its damage is handled. Damage is body.damage × coefficient, with no falloff and a fresh
        /// crit roll.
        /// </summary>
        private void DreamBlast(Vector3 position, float radius, float coefficient, float proc)
        {
            using (BeginSourceDamage(DeltaSourceKind.Weapon))
            {
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = body.teamComponent.teamIndex,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    position = position,
                    radius = radius,
                    baseDamage = body.damage * coefficient,
                    baseForce = 30,
                    crit = body.RollCrit(),
                    procCoefficient = proc,
                    damageType = DamageType.Generic,
                    falloffModel = BlastAttack.FalloffModel.None
                }.Fire();
            }
        }

        /// <summary>
        /// Marks the rig busy for duration seconds, clears the locomotion clip so locomotion
        /// restarts afterwards, and plays the clip with its effects, audio and voice. A
        /// chargeRelease that enters from a motion with a normal entrance applies that entrance.
        /// Otherwise, a chargeRelease or any clip that follows a charge maps the blend to the
        /// source clock, using the current rate or the previous rate respectively. Returns the new
        /// generation for EndSkillAnimation.
        /// </summary>
        public int PlayAnimation(string clip, float rate, float duration)
        {
            DeltaAirbornePresentation.Interrupt(body);
            animationBusyUntil = Time.time + duration;
            locomotionClip = null;
            var entrance = new DeltaChargePlayback.Entrance();
            var rig = DeltaChargePlayback.GetRig(gameObject);
            // The rig's motion key and rate are read before the new clip replaces them.
            var readySkippingRise = clip == "chargeRelease" && rig && DeltaChargePlayback.TryGetNormalEntrance(rig.CurrentMotionKey, out entrance);
            var previousCharge = rig && (rig.CurrentMotionKey == "charge" || rig.CurrentMotionKey == "chargeRelease");
            var previousRate = rig ? rig.CurrentPlayRate : 1f;
            DeltaAssets.PlayAnimation(gameObject, clip, rate, duration);
            if (readySkippingRise) DeltaChargePlayback.ApplyReadyEntrance(rig, entrance);
            else if (rig && clip == "chargeRelease") DeltaChargePlayback.MapBlendToSourceClock(rig, rig.CurrentPlayRate);
            else if (previousCharge) DeltaChargePlayback.MapBlendToSourceClock(rig, previousRate);
            DeltaEffects.TryPlay(body, clip, rate);
            DeltaCombatAudio.BeginAnimationTimeline(body, clip);
            DeltaVoice.TryPlay(body, clip);
            return ++animationGeneration;
        }

        /// <summary>
        /// Does nothing unless the caller holds the newest generation, so an older state that is
        /// exiting cannot cut off a newer clip's timelines.
        /// </summary>
        public void EndSkillAnimation(int ownerGeneration)
        {
            if (ownerGeneration != animationGeneration) return;
            animationBusyUntil = 0;
            locomotionClip = null;
            DeltaEffects.CancelSlashTimeline(body);
            DeltaCombatAudio.CancelAnimationTimeline(body);
        }

        /// <summary>
        /// Blue and pink become whole percentages of MeterMax and show 0 during frenzy. SP is its
        /// rounded raw value, and frenzy energy is a percentage of FrenzyMax only while in frenzy.
        /// Example: Blue 600 of 1200 gives 50 stacks.
        /// </summary>
        private void SyncNativeResources()
        {
            if (!DeltaContent.BlueMeterBuff || !body) return;
            body.SetBuffCount(DeltaContent.BlueMeterBuff.buffIndex, Meters.Frenzy ? 0 : Mathf.RoundToInt((Meters.Blue / CorePlugin.Positive(CorePlugin.MeterMax, 1)) * 100));
            body.SetBuffCount(DeltaContent.PinkMeterBuff.buffIndex, Meters.Frenzy ? 0 : Mathf.RoundToInt((Meters.Pink / CorePlugin.Positive(CorePlugin.MeterMax, 1)) * 100));
            body.SetBuffCount(DeltaContent.SpMeterBuff.buffIndex, Mathf.RoundToInt(Meters.Sp));
            body.SetBuffCount(DeltaContent.FrenzyMeterBuff.buffIndex, Meters.Frenzy ? Mathf.RoundToInt((Meters.Energy / CorePlugin.Positive(CorePlugin.FrenzyMax, 1)) * 100) : 0);
        }

        /// <summary>
        /// After the combo timeout both chains restart at 0. The selected index is marked straight
        /// away, which advances its chain and extends the timeout.
        /// </summary>
        public int ChooseCombo(bool frenzy)
        {
            if (Time.fixedTime > comboUntil)
            {
                normalNext = 0;
                frenzyNext = 0;
            }
            var selected = frenzy ? frenzyNext : normalNext;
            MarkSwing(selected, frenzy);
            return selected;
        }

        public void MarkSwing(int index, bool frenzy)
        {
            comboUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.ComboTimeout, 0.2f);
            // Frenzy cycles through 0, 1, 2, and normal cycles through 0 to 5, so index 5 wraps to
            // 0.
            if (frenzy) frenzyNext = (index + 1) % 3;
            else
            {
                lastNormal = index;
                normalNext = (index + 1) % 6;
            }
        }

        public void BeginNormalSwing(int index, bool frenzy)
        {
            MarkSwing(index, frenzy);
            if (NetworkServer.active && !frenzy)
            {
                Meters.AddBlue(CorePlugin.Positive(CorePlugin.NormalBlue, 0), CorePlugin.Positive(CorePlugin.MeterMax, 1));
                Dirty();
            }
        }

        public void RecordNormalHit(int index, int hits, bool frenzy)
        {
            // Only normal swings from index 3 on (the fourth to sixth hits) that connect award 1
            // SP.
            if (NetworkServer.active && !frenzy && index >= 3 && hits > 0)
            {
                Meters.AddSp(1);
                Dirty();
            }
        }

        /// <summary>
        /// A charge always starts frenzy without saving the bars, so blue and pink stay at 0 after
        /// frenzy ends. The Dream SP bonus is granted only when frenzy was not already active.
        /// </summary>
        public bool BeginCharge()
        {
            if (!NetworkServer.active || !CanCharge) return false;
            var enterFrenzy = !Meters.Frenzy;
            Meters.BeginFrenzy(CorePlugin.Positive(CorePlugin.FrenzyInitial, 1), CorePlugin.Positive(CorePlugin.FrenzyMax, 1), false);
            if (passives) passives.SetFrenzyState(Meters.Frenzy);
            if (enterFrenzy) ApplyDreamFrenzyEntry();
            drainAccumulator = 0;
            Dirty();
            return true;
        }

        /// <summary>
        /// Has its own cooldown, so frenzy entries within DreamFrenzySpCooldown of each other grant
        /// SP only once.
        /// </summary>
        private void ApplyDreamFrenzyEntry()
        {
            if (Time.fixedTime < dreamFrenzySpReady) return;
            Meters.AddSp(CorePlugin.Positive(CorePlugin.DreamFrenzySp, 0));
            dreamFrenzySpReady = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamFrenzySpCooldown, 0);
        }

        /// <summary>
        /// Within the combo window and outside frenzy, a dodge moves the next normal swing. After
        /// swing 0, 1 or 2 it becomes the following swing; after 3 to 5 it becomes 3. Example:
        /// lastNormal 4 gives normalNext 3. Clients update the combo too, but only the server opens
        /// the dodge window and adds pink.
        /// </summary>
        public void BeginDodge(float remainingDuration = -1)
        {
            if (Time.fixedTime <= comboUntil && !Meters.Frenzy)
            {
                normalNext = lastNormal <= 2 ? lastNormal + 1 : 3;
            }
            comboUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.ComboTimeout, 0.2f);
            if (!NetworkServer.active) return;
            dodgeStarted = Time.fixedTime;
            // A non-negative remainingDuration, floored at 0.02 s, replaces the configured dodge
            // duration.
            dodgeUntil = Time.fixedTime + (remainingDuration >= 0 ? Mathf.Max(0.02f, remainingDuration) : CorePlugin.Positive(CorePlugin.DodgeDuration, 0.05f));
            Meters.AddPink(CorePlugin.Positive(CorePlugin.DodgePink, 0), CorePlugin.Positive(CorePlugin.MeterMax, 1));
            Dirty();
        }

        /// <summary>
        /// Clients return true without spending anything. On the server the SP cost must be paid,
        /// or the parry fails with its flags already cleared. The window runs from now for the
        /// prelude plus the configured duration.
        /// </summary>
        public bool BeginParry(float prelude)
        {
            parryHit = false;
            parryPerfect = false;
            if (!NetworkServer.active) return true;
            paidParry = false;
            parryActive = false;
            parryUntil = 0;
            if (!Meters.SpendSp(CorePlugin.Positive(CorePlugin.SpecialSp, 0))) return false;
            if (passives) passives.OnUltimateStarted();
            parryStarted = Time.fixedTime;
            parryUntil = parryStarted + Math.Max(0, prelude) + CorePlugin.Positive(CorePlugin.ParryDuration, 0.05f);
            paidParry = true;
            paidParryUntil = parryUntil + 1;
            parryActive = true;
            Dirty();
            return true;
        }

        /// <summary>
        /// Consumes the paid parry once and enters frenzy, saving the current bars to restore
        /// later. A perfect parry also fractures nearby enemies. Clients just return their synced
        /// parryPerfect.
        /// </summary>
        public bool CompleteCounter()
        {
            var perfect = parryPerfect;
            if (NetworkServer.active)
            {
                if (!HasPaidParry) return false;
                paidParry = false;
                parryActive = false;
                parryUntil = 0;
                var enterFrenzy = !Meters.Frenzy;
                Meters.BeginFrenzy(CorePlugin.Positive(CorePlugin.FrenzyInitial, 1), CorePlugin.Positive(CorePlugin.FrenzyMax, 1), true);
                if (passives) passives.SetFrenzyState(Meters.Frenzy);
                if (enterFrenzy) ApplyDreamFrenzyEntry();
                drainAccumulator = 0;
                if (perfect) Fracture(CorePlugin.Positive(CorePlugin.PerfectParryFracture, 0));
                Dirty();
            }
            return perfect;
        }

        public void EndParryWindow()
        {
            if (!NetworkServer.active) return;
            parryActive = false;
            parryUntil = 0;
        }

        public bool TryBlockDamage(DamageInfo info)
        {
            return TryBlockDamageInternal(info, false);
        }

        private bool TryBlockDamageInternal(DamageInfo info, bool weaponSelfHit)
        {
            // A self-hit is accepted only on the weapon self-damage path. Otherwise, hits with no
            // attacker, from this body, or from its own team are never blocked.
            if (!NetworkServer.active || info.rejected || info.damage <= 0 || (!weaponSelfHit && (!info.attacker || info.attacker == gameObject))) return false;
            var attackerTeam = info.attacker ? info.attacker.GetComponent<TeamComponent>() : null;
            if (!weaponSelfHit && attackerTeam && body.teamComponent && attackerTeam.teamIndex == body.teamComponent.teamIndex) return false;
            var dodging = Time.fixedTime < dodgeUntil;
            var parrying = parryActive && Time.fixedTime >= parryStarted && Time.fixedTime < parryUntil;
            if (!dodging && !parrying) return false;
            // The blocked hit is rejected and zeroed on the same DamageInfo the caller passed in.
            info.rejected = true;
            info.damage = 0;
            // Only the first hit during a parry decides whether it is perfect, by landing within
            // ParryPerfectWindow of the start. That hit also queues the counter on the running
            // DeltaParry state.
            if (parrying && !parryHit)
            {
                parryHit = true;
                parryPerfect = Time.fixedTime - parryStarted <= CorePlugin.Positive(CorePlugin.ParryPerfectWindow, 0);
                var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                var parryState = weapon ? weapon.state as DeltaParry : null;
                if (parryState != null) parryState.QueueCounterFromHit();
            }
            // A perfect dodge needs the hit within DodgePerfectWindow of the dodge start and the
            // perfect cooldown to have elapsed. It adds pink, fractures and immobilizes nearby
            // enemies, and grants a barrier of BarrierFraction (clamped to 0..1) times full
            // health, recording how much was actually added.
            if (dodging && Time.fixedTime - dodgeStarted <= CorePlugin.Positive(CorePlugin.DodgePerfectWindow, 0) && Time.fixedTime >= perfectReadyAt)
            {
                perfectReadyAt = Time.fixedTime + CorePlugin.Positive(CorePlugin.PerfectCooldown, 0.1f);
                Meters.AddPink(CorePlugin.Positive(CorePlugin.PerfectPink, 0), CorePlugin.Positive(CorePlugin.MeterMax, 1));
                Fracture(CorePlugin.Positive(CorePlugin.FractureDuration, 0), true);
                barrierBefore = body.healthComponent.barrier;
                var amount = body.healthComponent.fullHealth * Math.Max(0, Math.Min(1, CorePlugin.BarrierFraction.Value));
                body.healthComponent.AddBarrier(amount);
                barrierGranted = Math.Max(0, body.healthComponent.barrier - barrierBefore);
                barrierUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.BarrierDuration, 0.1f);
                body.MarkAllStatsDirty();
            }
            Dirty();
            return true;
        }

        /// <summary>
        /// Extends fractureUntil and never shortens it, which also pauses frenzy drain. It scans
        /// team indexes 0 to 5, skipping its own team and neutral, and affects bodies whose core is
        /// within the radius, comparing squared distances.
        /// </summary>
        private void Fracture(float duration, bool immobilize = false)
        {
            fractureUntil = Math.Max(fractureUntil, Time.fixedTime + duration);
            if (!NetworkServer.active || !body.teamComponent) return;
            var radius = CorePlugin.Positive(CorePlugin.FractureRadius, 1);
            for (var teamIndex = 0; teamIndex < 6; teamIndex++)
            {
                if (teamIndex == (int)body.teamComponent.teamIndex || teamIndex == (int)TeamIndex.Neutral) continue;
                foreach (var member in TeamComponent.GetTeamMembers((TeamIndex)teamIndex))
                {
                    var target = member ? member.GetComponent<CharacterBody>() : null;
                    if (!target || (target.corePosition - body.corePosition).sqrMagnitude > radius * radius) continue;
                    DeltaFracture.Apply(target, duration);
                    if (immobilize) DeltaFracture.ApplyImmobilize(target, 4);
                }
            }
        }

        private void Dirty()
        {
            SetDirtyBit(1u);
        }

        /// <summary>
        /// After the initial state, each write starts with the dirty bits and stops there when they
        /// are clean. Timers are sent as remaining seconds and rebuilt on read against the local
        /// fixedTime, so the peers' clocks do not need to match. The field order must match
        /// OnDeserialize exactly.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) writer.Write(syncVarDirtyBits);
            if (!initialState && syncVarDirtyBits == 0) return false;
            writer.Write(Meters.Blue);
            writer.Write(Meters.Pink);
            writer.Write(Meters.Sp);
            writer.Write(Meters.Energy);
            writer.Write(Meters.Frenzy);
            writer.Write(Meters.SavedBlue);
            writer.Write(Meters.SavedPink);
            writer.Write(normalNext);
            writer.Write(frenzyNext);
            writer.Write(lastNormal);
            writer.Write(Math.Max(0, comboUntil - Time.fixedTime));
            writer.Write(parryHit);
            writer.Write(parryPerfect);
            writer.Write(Math.Max(0, fractureUntil - Time.fixedTime));
            writer.Write(Math.Max(0, perfectReadyAt - Time.fixedTime));
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // A zero dirty word means nothing more was written, so reading stops here.
            if (!initialState && reader.ReadUInt32() == 0) return;
            Meters.Blue = reader.ReadSingle();
            Meters.Pink = reader.ReadSingle();
            Meters.Sp = reader.ReadSingle();
            Meters.Energy = reader.ReadSingle();
            Meters.Frenzy = reader.ReadBoolean();
            Meters.SavedBlue = reader.ReadSingle();
            Meters.SavedPink = reader.ReadSingle();
            normalNext = reader.ReadInt32();
            frenzyNext = reader.ReadInt32();
            lastNormal = reader.ReadInt32();
            comboUntil = Time.fixedTime + reader.ReadSingle();
            parryHit = reader.ReadBoolean();
            parryPerfect = reader.ReadBoolean();
            fractureUntil = Time.fixedTime + reader.ReadSingle();
            perfectReadyAt = Time.fixedTime + reader.ReadSingle();
        }

        /// <summary>
        /// Remembers the kind it replaced. Dispose restores it once and then detaches, so a second
        /// Dispose does nothing.
        /// </summary>
        private sealed class SourceDamageScope : IDisposable
        {
            private DeltaController owner;
            private readonly DeltaSourceKind previous;

            public SourceDamageScope(DeltaController target, DeltaSourceKind kind)
            {
                owner = target;
                previous = target.sourceKind;
                target.sourceKind = kind;
            }

            public void Dispose()
            {
                if (owner)
                {
                    owner.sourceKind = previous;
                    owner = null;
                }
            }
        }
    }

    /// <summary>
    /// An execution order of 1200 makes this LateUpdate run after scripts with a lower order.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class DeltaDisplayIdlePresentation : MonoBehaviour
    {
        private const float IdleDelay = 7f;
        private const float StandbyDuration = 2f;
        private const float FlourishDuration = 6.033334f;
        private const string Standby = "Avatar_Twins_C2_Ani_AF01_Standby";
        private const string Flourish = "Avatar_Twins_C2_Ani_AF01_Idle";
        /// <summary>
        /// The three reflected DeltaRig fields are private, and Init checks their types before
        /// anything uses them.
        /// </summary>
        private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo AliasesField = typeof(DeltaRig).GetField("aliases", Fields);
        private static readonly FieldInfo ClipsField = typeof(DeltaRig).GetField("clips", Fields);
        private static readonly FieldInfo LoopingField = typeof(DeltaRig).GetField("looping", Fields);
        private DeltaRig rig;
        private DeltaAnimationAliases aliases;
        private float idleSeconds;
        private bool pendingStart;
        private bool playingFlourish;

        /// <summary>
        /// Fails early when the rig's fields are missing or have other types, or when the display
        /// has no rig. The component is added only once.
        /// </summary>
        public static void Init(GameObject display)
        {
            if (!display) throw new ArgumentNullException("display");
            if (AliasesField == null || AliasesField.FieldType != typeof(DeltaAnimationAliases)
                || ClipsField == null || ClipsField.FieldType != typeof(Dictionary<string, DeltaAnimationData>)
                || LoopingField == null || LoopingField.FieldType != typeof(bool))
                throw new InvalidOperationException("Delta display idle playback fields are unavailable.");

            var rig = display.GetComponentInChildren<DeltaRig>(true);
            if (!rig) throw new InvalidOperationException("Delta character-selection display rig is missing.");
            if (!rig.GetComponent<DeltaDisplayIdlePresentation>())
                rig.gameObject.AddComponent<DeltaDisplayIdlePresentation>();
        }

        private void Awake()
        {
            rig = GetComponent<DeltaRig>();
        }

        private void OnEnable()
        {
            Reset();
            pendingStart = true;
        }

        private void OnDisable()
        {
            Reset();
            pendingStart = false;
        }

        private void Reset()
        {
            idleSeconds = 0f;
            playingFlourish = false;
            UseClip(Standby);
        }

        /// <summary>
        /// Runs every frame. On the first bind, or after the rig swaps its alias object, it copies
        /// the public alias fields into a new object installed on the rig, so UseClip edits that
        /// copy. It also replaces the two clip entries with fixed 2 s and 6.033334 s durations.
        /// Returns false until the rig has aliases and clips.
        /// </summary>
        private bool Bind()
        {
            if (!rig) rig = GetComponent<DeltaRig>();
            if (!rig) return false;
            var current = (DeltaAnimationAliases)AliasesField.GetValue(rig);
            var clips = (Dictionary<string, DeltaAnimationData>)ClipsField.GetValue(rig);
            if (current == null || clips == null || clips.Count == 0) return false;
            if (aliases != null && ReferenceEquals(aliases, current)) return true;

            DeltaAnimationData standby, flourish;
            if (!clips.TryGetValue(Standby, out standby) || !clips.TryGetValue(Flourish, out flourish))
                throw new InvalidOperationException("Original Delta display standby and idle clips are required.");

            aliases = new DeltaAnimationAliases();
            foreach (var field in typeof(DeltaAnimationAliases).GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(aliases, field.GetValue(current));
            AliasesField.SetValue(rig, aliases);
            clips[Standby] = new DeltaAnimationData { name = standby.name, sampleRate = standby.sampleRate, duration = StandbyDuration, tracks = standby.tracks };
            clips[Flourish] = new DeltaAnimationData { name = flourish.name, sampleRate = flourish.sampleRate, duration = FlourishDuration, tracks = flourish.tracks };
            UseClip(Standby);
            pendingStart = true;
            return true;
        }

        private void UseClip(string clip)
        {
            if (aliases == null) return;
            // Idle and frenzy idle both point at the chosen clip, so the rig plays it whichever
            // state it is in.
            aliases.idle = clip;
            aliases.frenzyIdle = clip;
        }

        /// <summary>
        /// After binding, restarts idle once. If the rig leaves idle, the cycle resets. After 7 s
        /// of standby the flourish plays once, and standby resumes when the clip time reaches
        /// FlourishDuration.
        /// </summary>
        private void LateUpdate()
        {
            if (!Bind()) return;
            if (pendingStart)
            {
                pendingStart = false;
                Reset();
                rig.Play("idle", 1f, 0f);
                return;
            }
            if (rig.CurrentMotionKey != "idle")
            {
                Reset();
                return;
            }
            if (playingFlourish)
            {
                if (rig.CurrentClipTime < FlourishDuration) return;
                Reset();
                rig.Play("idle", 1f, 0f);
                return;
            }
            idleSeconds += Time.deltaTime;
            if (idleSeconds < IdleDelay) return;
            idleSeconds = 0f;
            playingFlourish = true;
            UseClip(Flourish);
            rig.Play("idle", 1f, 0f);
            // Looping is turned off after Play so the flourish does not repeat and its clip time
            // can reach FlourishDuration.
            LoopingField.SetValue(rig, false);
        }
    }
}
