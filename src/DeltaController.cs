/*
 * Runs one character's combat state on the server and mirrors it to clients: meters, combo
 * position, dodge and parry windows, frenzy drain, a delayed blast that also damages its owner, a
 * temporary barrier, and slowing nearby enemies. Skill states call in to start swings, dodges,
 * parries and charges, and damage handling calls TryBlockDamage to cancel hits that land inside a
 * window. FixedUpdate moves the timers on, drains frenzy, removes expired barrier, writes meters
 * into buff counts every 0.2 s, and then picks an idle or run animation. Most methods that change
 * state return early when not on the server, and Dirty() flags a resend of the whole state.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    public sealed class DeltaController : NetworkBehaviour
    {
        public readonly DeltaMeters Meters = new DeltaMeters();
        public bool CanCharge { get { return Meters.ChargeReady(CorePlugin.Positive(CorePlugin.MeterMax, 1f)); } }
        public bool IsFrenzy { get { return Meters.Frenzy; } }
        private CharacterBody body;
        private CharacterMotor motor;
        private DeltaPassives passives;
        private DeltaSourceKind sourceKind;
        private bool normal4To6Active;
        /// <summary>
        /// All of these are Time.fixedTime timestamps except animationBusyUntil, which is set and
        /// checked against Time.time.
        /// </summary>
        private float drainAccumulator, syncTimer, comboUntil, dodgeStarted, dodgeUntil, perfectReadyAt, parryStarted, parryUntil, paidParryUntil, fractureUntil, barrierUntil, barrierGranted, barrierBefore, animationBusyUntil;
        /// <summary>
        /// Raised by each PlayAnimation call. EndSkillAnimation acts only when given the current
        /// value, so a skill that ends after a newer animation has started cannot cut that newer
        /// animation short.
        /// </summary>
        private int animationGeneration;
        private string locomotionClip;
        private int normalNext, frenzyNext, lastNormal;
        private bool parryHit, parryPerfect, parryActive, paidParry, dodgePerfectTriggered;
        internal float FractureRemaining { get { return Mathf.Max(0f, fractureUntil - Time.fixedTime); } }
        internal uint FractureSequence { get { return fractureSequence; } }
        /// <summary>
        /// Raised on every Fracture call, even when the end time does not move. Zero is skipped on
        /// wraparound, so zero only ever means that no fracture has happened yet.
        /// </summary>
        private uint fractureSequence;
        private float chargeHoldTimer;
        private float dreamDue;
        private float dreamActiveUntil;
        private float dreamBonusReady;
        private float dreamFrenzySpReady;
        private bool dreamScheduled;
        private bool firingDreamBonus;
        private float dreamVisualDue;
        private bool dreamVisualScheduled;
        public bool ParryPerfect { get { return parryPerfect; } }
        public bool ParryHit { get { return parryHit; } }
        /// <summary>
        /// The paid parry stays usable one second past the end of the parry window, so a counter
        /// can still complete just after the window closes.
        /// </summary>
        public bool HasPaidParry { get { return paidParry && Time.fixedTime <= paidParryUntil; } }
        public bool Normal4To6Active { get { return normal4To6Active; } }
        /// <summary>
        /// True only while barrier granted here has not expired and the body still has some barrier
        /// left.
        /// </summary>
        public bool OwnBarrierActive { get { return body && body.healthComponent && barrierGranted > 0f && Time.fixedTime < barrierUntil && body.healthComponent.barrier > 0f; } }
        public DeltaSourceKind CurrentSourceKind { get { return sourceKind; } }
        /// <summary>
        /// Remembers the last OwnBarrierActive value so stats are marked dirty once per change, not
        /// on every tick.
        /// </summary>
        private bool previousOwnBarrierActive;
        public void SetNormal4To6(bool active) { normal4To6Active = active; }
        /// <summary>
        /// Meant for a using block: the scope saves the current kind and restores it on Dispose.
        /// Nested scopes therefore unwind in reverse order, and the kind is restored even if the
        /// guarded code throws.
        /// </summary>
        public IDisposable BeginSourceDamage(DeltaSourceKind kind) { return new SourceDamageScope(this, kind); }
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
                // The Unity bool conversion skips a destroyed controller, and clearing owner makes
                // a second Dispose do nothing.
                if (owner)
                {
                    owner.sourceKind = previous;
                    owner = null;
                }
            }
        }
        private void Awake()
        {
            // DeltaPassives is optional, and every later use checks it for null.
            body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); passives = GetComponent<DeltaPassives>();
            if (passives) passives.Configure(body);
        }
        /// <summary>
        /// Starting SP is clamped to 0..200 and set only on the server. Clients get it through
        /// OnDeserialize.
        /// </summary>
        private void Start() { if (NetworkServer.active) { Meters.Sp = Math.Max(0f, Math.Min(200f, CorePlugin.InitialSp.Value)); Dirty(); } }
        private void FixedUpdate()
        {
            // While the body is missing or dead, pending dream events are dropped and effects are
            // cleared on every tick, and no meters or timers move.
            if (!body || !body.healthComponent || !body.healthComponent.alive) {
                dreamScheduled = false;
                dreamVisualScheduled = false;
                dreamActiveUntil = 0f;
                DeltaEffects.Clear(body);
                return;
            }
            // This visual timer runs on every peer that called ScheduleDreamWeapon, not only on
            // the server.
            if (dreamVisualScheduled && Time.fixedTime >= dreamVisualDue) {
                dreamVisualScheduled = false;
                DeltaEffects.TryPlay(body, "dreamAttack");
            }
            if (passives) passives.SetFrenzyState(Meters.Frenzy);
            if (NetworkServer.active) {
                float delta = Time.fixedDeltaTime;
                if (dreamScheduled && Time.fixedTime >= dreamDue) { dreamScheduled = false; FireDreamWeapon(); }
                Meters.AddSp(Math.Max(0f, CorePlugin.SpRegen.Value) * delta);
                // Drain pauses while a fracture is running. Example: with an interval of 0.1 and a
                // 0.02 step, five ticks fill the accumulator and drain once. With an interval of
                // 0.01, the loop drains twice per tick. The loop stops early if frenzy ends.
                if (Meters.Frenzy && Time.fixedTime >= fractureUntil) {
                    drainAccumulator += delta; float step = CorePlugin.Positive(CorePlugin.FrenzyInterval, .02f);
                    float drain = CorePlugin.Positive(CorePlugin.FrenzyDrain, 0f) * DeltaRedItemRules.FrenzyDrainMultiplier(DeltaRedItem.Count(body));
                    while (drainAccumulator >= step && Meters.Frenzy) { drainAccumulator -= step; Meters.Drain(drain); }
                } else drainAccumulator = 0f;
                if (barrierGranted > 0f && Time.fixedTime >= barrierUntil) {
                    // Remove only this tool's expired partial barrier, never preexisting shield.
                    float added = Math.Min(barrierGranted, Math.Max(0f, body.healthComponent.barrier - barrierBefore));
                    // Example: barrierBefore 10, barrierGranted 30, barrier now 25 after damage
                    // gives added = min(30, 15) = 15, so the barrier drops to 10.
                    body.healthComponent.Networkbarrier = Math.Max(0f, body.healthComponent.barrier - added); barrierGranted = 0f; body.MarkAllStatsDirty();
                }
                bool ownBarrierActive = OwnBarrierActive;
                // Stats are recalculated once per change, so anything computed from
                // OwnBarrierActive is refreshed when the barrier appears or ends.
                if (ownBarrierActive != previousOwnBarrierActive) {
                    previousOwnBarrierActive = ownBarrierActive;
                    body.MarkAllStatsDirty();
                }
                syncTimer += delta;
                // The periodic resend carries SP regeneration and drain to clients even when no
                // other event marks the state dirty.
                if (syncTimer >= .2f) {
                    syncTimer = 0f; SyncNativeResources(); Dirty();
                }
            }
            // Runs on every peer, but it does nothing unless this peer has effective authority
            // over the body.
            UpdatePassiveCharge();
            if (Time.time < animationBusyUntil) return;
            // While the airborne presentation is in control, locomotionClip is cleared so the
            // ground clip replays after landing.
            if (DeltaAirbornePresentation.TryUpdate(body)) {
                locomotionClip = null;
                return;
            }
            bool moving = IsMovingForPresentation();
            string wanted = moving ? "run" : "idle";
            // Both Select calls always run, because |= does not short-circuit. A true result
            // forces a replay even when the clip is the same.
            bool preservePhase = DeltaLocomotion.Select(body, moving);
            preservePhase |= DeltaIdlePresentation.Select(body, moving);
            if (wanted != locomotionClip || preservePhase) {
                locomotionClip = wanted;
                DeltaLocomotion.Play(body, wanted, 1f);
                DeltaAirbornePresentation.ApplyGroundExit(body);
            }
        }
        private bool IsMovingForPresentation()
        {
            // Without authority, the networked input move vector is read instead of motor
            // velocity. The threshold of 0.01 on the squared length means a length of 0.1.
            if (body && !body.hasEffectiveAuthority && body.inputBank)
                return body.inputBank.moveVector.sqrMagnitude > 0.01f;
            if (motor) {
                Vector2 horizontal = new Vector2(motor.velocity.x, motor.velocity.z);
                // A squared speed of 0.4 means a horizontal speed of about 0.63. Vertical motion
                // is ignored.
                return horizontal.sqrMagnitude > 0.4f;
            }
            return false;
        }
        private void UpdatePassiveCharge()
        {
            // Any failed condition resets the timer, so the button has to be held without a break
            // for the charge to start.
            if (!body.hasEffectiveAuthority || !body.inputBank || !body.inputBank.skill1.down || !CanCharge) { chargeHoldTimer = 0f; return; }
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            EntityStateMachine bodyState = EntityStateMachine.FindByCustomName(gameObject, "Body");
            DeltaDodge dodge = bodyState ? bodyState.state as DeltaDodge : null;
            if (!weapon || (dodge != null && !dodge.CanCancelForSkill) || weapon.state is DeltaCharge || weapon.state is DeltaParry || weapon.state is DeltaCounter) {
                chargeHoldTimer = 0f; return;
            }
            // Hold time scales with attack speed, with a floor of 0.1. Example: with ChargeHold
            // 0.5 and attackSpeed 2, the charge starts after 0.25 s of holding.
            chargeHoldTimer += Time.fixedDeltaTime * Mathf.Max(.1f, body.attackSpeed);
            if (chargeHoldTimer >= CorePlugin.Positive(CorePlugin.ChargeHold, .05f)) {
                DeltaRig rig = DeltaChargePlayback.GetRig(gameObject);
                    // This return leaves the timer as it is, so the charge starts on the first
                    // tick at which the rig allows entry.
                    if (!rig || !DeltaChargePlayback.CanEnterAt(rig.CurrentMotionKey, rig.CurrentClipTime)) return;
                chargeHoldTimer = 0f;
                weapon.SetNextState(new DeltaCharge());
            }
        }
        /// <summary>
        /// The hint effects play at once on the calling peer, and the attack visual follows after
        /// DreamDelay. Only the server schedules the real blast, using the same delay.
        /// </summary>
        public void ScheduleDreamWeapon()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            DeltaEffects.TryPlay(body, "dreamHint"); DeltaEffects.TryPlay(body, "dreamBuff");
            dreamVisualDue = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDelay, 0f);
            dreamVisualScheduled = true;
            if (!NetworkServer.active) return;
            dreamDue = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDelay, 0f); dreamScheduled = true;
        }
        private void FireDreamWeapon()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            DamageTypeCombo type = DamageType.NonLethal | DamageType.BypassArmor;
            type.damageTypeExtended |= (DamageTypeExtended)(1 << 18);
            DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = CorePlugin.Positive(CorePlugin.DreamSelfDamage, 0f), position = body.corePosition, procCoefficient = 0f, damageType = type };
            // Passing true lets an open dodge or parry window cancel this self-hit, and it skips
            // the attacker and team checks that would otherwise reject it.
            if (!TryBlockDamageInternal(info, true)) body.healthComponent.TakeDamage(info);
            DreamBlast(body.corePosition, CorePlugin.Positive(CorePlugin.DreamRange, .5f), CorePlugin.Positive(CorePlugin.DreamDamage, 0f), 1f);
            // Setting dreamBonusReady to now makes the first bonus blast available straight away
            // during the active period.
            dreamActiveUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamDuration, 0f); dreamBonusReady = Time.fixedTime;
        }
        public void TryDreamBonus(Vector3 target)
        {
            // firingDreamBonus blocks a nested call while a bonus blast is firing, and the finally
            // clears it even if the blast throws.
            if (!NetworkServer.active || firingDreamBonus || Time.fixedTime >= dreamActiveUntil || Time.fixedTime < dreamBonusReady || !body || !body.healthComponent.alive) return;
            // Bonus blasts are limited to one per DreamInterval.
            dreamBonusReady = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamInterval, .05f);
            firingDreamBonus = true;
            try { DreamBlast(target, CorePlugin.Positive(CorePlugin.DreamExplosionRange, .5f), CorePlugin.Positive(CorePlugin.DreamBonus, 0f), 0f); DeltaEffects.SpawnDreamBonus(body, target); }
            finally { firingDreamBonus = false; }
        }
        private void OnDestroy() { DeltaEffects.Clear(body); }
        private void DreamBlast(Vector3 position, float radius, float coefficient, float proc)
        {
            // Damage dealt during Fire sees CurrentSourceKind set to Weapon. Damage has no
            // falloff: body.damage 12 with coefficient 3 deals 36 across the whole radius.
            using (BeginSourceDamage(DeltaSourceKind.Weapon))
                new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = body.teamComponent.teamIndex, attackerFiltering = AttackerFiltering.NeverHitSelf, position = position, radius = radius, baseDamage = body.damage * coefficient, baseForce = 30f, crit = body.RollCrit(), procCoefficient = proc, damageType = DamageType.Generic, falloffModel = BlastAttack.FalloffModel.None }.Fire();
        }
        public int PlayAnimation(string clip, float rate, float duration, float sourceTime = -1f)
        {
            // Locomotion stays blocked until duration has passed, and clearing locomotionClip
            // makes idle or run replay afterwards.
            DeltaAirbornePresentation.Interrupt(body);
            animationBusyUntil = Time.time + duration;
            locomotionClip = null;
            DeltaChargePlayback.Entrance chargeEntrance = default(DeltaChargePlayback.Entrance);
            DeltaRig rig = DeltaChargePlayback.GetRig(gameObject);
            // The charge rig's motion key and play rate are read before the new clip starts, so
            // the branches below can map from the clip being left.
            bool releaseFromSource = clip == "chargeRelease" && rig
                && DeltaChargePlayback.TryGetNormalEntrance(rig.CurrentMotionKey, out chargeEntrance);
            bool sourceCharge = rig && (rig.CurrentMotionKey == "charge" || rig.CurrentMotionKey == "chargeRelease");
            float sourcePlayRate = rig ? rig.CurrentPlayRate : 1f;
            DeltaAssets.PlayAnimation(gameObject, clip, rate, duration);
            if (releaseFromSource) DeltaChargePlayback.ApplyReadyEntrance(rig, chargeEntrance);
            else if (rig && clip == "chargeRelease") DeltaChargePlayback.MapBlendToSourceClock(rig, rig.CurrentPlayRate);
            else if (sourceCharge) DeltaChargePlayback.MapBlendToSourceClock(rig, sourcePlayRate);
            // A negative sourceTime, the default, skips restoring the source clock.
            if (sourceTime >= 0f && rig) DeltaSkillAnimationSnapshot.RestoreSourceClock(rig, sourceTime, rig.CurrentPlayRate);
            DeltaEffects.TryPlay(body, clip, rate);
            DeltaCombatAudio.BeginAnimationTimeline(body, clip);
            DeltaVoice.TryPlay(body, clip);
            // The caller keeps this token and later passes it to EndSkillAnimation.
            return ++animationGeneration;
        }
        public void EndSkillAnimation(int ownerGeneration)
        {
            if (ownerGeneration == animationGeneration)
            {
                animationBusyUntil = 0f;
                locomotionClip = null;
                DeltaEffects.CancelSlashTimeline(body);
                DeltaCombatAudio.CancelAnimationTimeline(body);
            }
        }
        private void SyncNativeResources()
        {
            if (!DeltaContent.BlueMeterBuff || !body) return;
            // Meters show as percentage stacks: Blue 30 with a MeterMax of 60 gives 50 stacks.
            // Blue and pink show zero during frenzy, and only the blue buff is checked for
            // existence.
            body.SetBuffCount(DeltaContent.BlueMeterBuff.buffIndex, Meters.Frenzy ? 0 : Mathf.RoundToInt(Meters.Blue / CorePlugin.Positive(CorePlugin.MeterMax, 1f) * 100f));
            body.SetBuffCount(DeltaContent.PinkMeterBuff.buffIndex, Meters.Frenzy ? 0 : Mathf.RoundToInt(Meters.Pink / CorePlugin.Positive(CorePlugin.MeterMax, 1f) * 100f));
            body.SetBuffCount(DeltaContent.SpMeterBuff.buffIndex, Mathf.RoundToInt(Meters.Sp));
            // SP shows as its rounded raw value. The frenzy buff shows energy as a percentage of
            // FrenzyMax, and only while frenzy is on.
            body.SetBuffCount(DeltaContent.FrenzyMeterBuff.buffIndex, Meters.Frenzy ? Mathf.RoundToInt(Meters.Energy / CorePlugin.Positive(CorePlugin.FrenzyMax, 1f) * 100f) : 0);
        }
        public int ChooseCombo(bool frenzy)
        {
            // After ComboTimeout with no swing, both chains restart at zero.
            if (Time.fixedTime > comboUntil) { normalNext = 0; frenzyNext = 0; }
            int index = frenzy ? frenzyNext : DeltaRedItemRules.RestrictNormalIndex(normalNext, DeltaRedItem.Count(body));
            MarkSwing(index, frenzy); return index;
        }
        public void MarkSwing(int index, bool frenzy)
        {
            comboUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.ComboTimeout, .2f);
            // The frenzy chain cycles through 0, 1 and 2. Example: index 2 wraps the next swing to
            // 0.
            if (frenzy) { frenzyNext = (index + 1) % 3; return; }
            // The next normal index comes from the red-item rules, so the chain's length and order
            // depend on the item count.
            lastNormal = index; normalNext = DeltaRedItemRules.NextNormalIndex(index, DeltaRedItem.Count(body));
        }
        public void BeginNormalSwing(int index, bool frenzy)
        {
            MarkSwing(index, frenzy);
            // Only normal swings add blue, and only on the server.
            if (NetworkServer.active && !frenzy) { Meters.AddBlue(CorePlugin.Positive(CorePlugin.NormalBlue, 0f), CorePlugin.Positive(CorePlugin.MeterMax, 1f)); Dirty(); }
        }
        /// <summary>
        /// One SP for a normal swing with index 3 or higher that hit at least one target.
        /// </summary>
        public void RecordNormalHit(int index, int hits, bool frenzy) { if (NetworkServer.active && !frenzy && index >= 3 && hits > 0) { Meters.AddSp(1f); Dirty(); } }
        public bool BeginCharge()
        {
            if (!NetworkServer.active || !CanCharge) return false;
            // Noted before BeginFrenzy so the dream SP bonus applies only when frenzy starts, not
            // when it is renewed.
            bool entering = !Meters.Frenzy;
            Meters.BeginFrenzy(CorePlugin.Positive(CorePlugin.FrenzyInitial, 1f), CorePlugin.Positive(CorePlugin.FrenzyMax, 1f), false);
            if (passives) passives.SetFrenzyState(Meters.Frenzy);
            if (entering) ApplyDreamFrenzyEntry();
            // Resetting the accumulator makes the drain timing start fresh.
            drainAccumulator = 0f; Dirty(); return true;
        }
        private void ApplyDreamFrenzyEntry()
        {
            // The SP bonus has its own cooldown, so repeated frenzy entries within
            // DreamFrenzySpCooldown add nothing.
            if (Time.fixedTime < dreamFrenzySpReady) return;
            Meters.AddSp(CorePlugin.Positive(CorePlugin.DreamFrenzySp, 0f));
            dreamFrenzySpReady = Time.fixedTime + CorePlugin.Positive(CorePlugin.DreamFrenzySpCooldown, 0f);
        }
        public void BeginDodge(float remainingDuration = -1f)
        {
            // The next normal index is adjusted on every peer. Whether the combo is still live is
            // decided before comboUntil is extended below.
            if (!Meters.Frenzy) normalNext = DeltaRedItemRules.NormalAfterDodge(normalNext, lastNormal, Time.fixedTime <= comboUntil, DeltaRedItem.Count(body));
            comboUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.ComboTimeout, .2f);
            if (!NetworkServer.active) return;
            // A remainingDuration of zero or more is floored at 0.02 s. A negative value uses the
            // configured DodgeDuration instead.
            dodgePerfectTriggered = false; dodgeStarted = Time.fixedTime; dodgeUntil = Time.fixedTime + (remainingDuration >= 0f ? Mathf.Max(.02f, remainingDuration) : CorePlugin.Positive(CorePlugin.DodgeDuration, .05f));
            Meters.AddPink(CorePlugin.Positive(CorePlugin.DodgePink, 0f), CorePlugin.Positive(CorePlugin.MeterMax, 1f));
            Dirty();
        }
        public bool BeginParry(float prelude)
        {
            // Clients clear the hit flags and return true without spending anything. The server
            // spends SP and returns false if there is not enough.
            parryHit = false; parryPerfect = false;
            if (!NetworkServer.active) return true;
            paidParry = false; parryActive = false; parryUntil = 0f;
            if (!Meters.SpendSp(CorePlugin.Positive(CorePlugin.SpecialSp, 0f))) return false;
            if (passives) passives.OnUltimateStarted();
            // Example: started at 10 with a prelude of 0.1 and ParryDuration 0.3, the window runs
            // until 10.4 and the paid parry lasts until 11.4.
            parryStarted = Time.fixedTime; parryUntil = parryStarted + Math.Max(0f, prelude) + CorePlugin.Positive(CorePlugin.ParryDuration, .05f);
            paidParry = true; paidParryUntil = parryUntil + 1f; parryActive = true; Dirty();
            return true;
        }
        public bool CompleteCounter()
        {
            // Read before any reset, so the result reflects the parry hit that led to this
            // counter.
            bool perfect = parryPerfect;
            if (NetworkServer.active) {
                // The paid parry is used up here, so a second call within the grace period returns
                // false.
                if (!HasPaidParry) return false;
                paidParry = false; parryActive = false; parryUntil = 0f;
                bool entering = !Meters.Frenzy;
                Meters.BeginFrenzy(CorePlugin.Positive(CorePlugin.FrenzyInitial, 1f), CorePlugin.Positive(CorePlugin.FrenzyMax, 1f), true);
                if (passives) passives.SetFrenzyState(Meters.Frenzy);
                if (entering) ApplyDreamFrenzyEntry();
                drainAccumulator = 0f; if (perfect) Fracture(CorePlugin.Positive(CorePlugin.PerfectParryFracture, 0f)); Dirty();
            }
            return perfect;
        }
        /// <summary>
        /// Closes only the block window. The paid parry stays, so a counter can still complete
        /// until paidParryUntil.
        /// </summary>
        public void EndParryWindow()
        {
            if (NetworkServer.active) {
                parryActive = false; parryUntil = 0f;
            }
        }
        public bool TryBlockDamage(DamageInfo info)
        {
            return TryBlockDamageInternal(info, false);
        }
        private bool TryBlockDamageInternal(DamageInfo info, bool weaponSelfHit)
        {
            // Without a self-hit, a hit is never blocked if it has no attacker, comes from this
            // object, or comes from the same team.
            if (!NetworkServer.active || info.rejected || info.damage <= 0f || (!weaponSelfHit && (!info.attacker || info.attacker == gameObject))) return false;
            TeamComponent attackerTeam = info.attacker ? info.attacker.GetComponent<TeamComponent>() : null;
            if (!weaponSelfHit && attackerTeam && body.teamComponent && attackerTeam.teamIndex == body.teamComponent.teamIndex) return false;
            bool dodge = Time.fixedTime < dodgeUntil;
            // The window opens at parryStarted, so the prelude time also blocks hits.
            bool parry = parryActive && Time.fixedTime >= parryStarted && Time.fixedTime < parryUntil;
            if (!dodge && !parry) return false;
            info.rejected = true; info.damage = 0f;
            // Only the first blocked hit per parry counts. It is perfect if it lands within
            // ParryPerfectWindow of the start, prelude included, and it queues a counter on an
            // active DeltaParry.
            if (parry && !parryHit) { parryHit = true; parryPerfect = Time.fixedTime - parryStarted <= CorePlugin.Positive(CorePlugin.ParryPerfectWindow, 0f); DeltaParryEffects.NotifySuccess(body); EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon"); if (weapon && weapon.state is DeltaParry active) active.QueueCounterFromHit(); }
            // The perfect dodge reward fires at most once per dodge, for a hit within
            // DodgePerfectWindow of the dodge start.
            if (dodge && !dodgePerfectTriggered && Time.fixedTime - dodgeStarted <= CorePlugin.Positive(CorePlugin.DodgePerfectWindow, 0f)) {
                dodgePerfectTriggered = true; DeltaDodgeEffects.NotifySuccess(body); Fracture(CorePlugin.Positive(CorePlugin.FractureDuration, 0f), true); perfectReadyAt = Time.fixedTime; Meters.AddPink(CorePlugin.Positive(CorePlugin.PerfectPink, 0f), CorePlugin.Positive(CorePlugin.MeterMax, 1f));
                float previousBarrier = body.healthComponent.barrier;
                float retained = Math.Min(barrierGranted, Math.Max(0f, previousBarrier - barrierBefore));
                // barrierBefore becomes the barrier that excludes whatever earlier grant remains.
                // Example: barrierBefore 10, granted 20, barrier now 25 gives retained 15 and a
                // new barrierBefore of 10.
                barrierBefore = previousBarrier - retained;
                float amount = body.healthComponent.fullHealth * Math.Max(0f, Math.Min(1f, CorePlugin.BarrierFraction.Value));
                body.healthComponent.AddBarrier(amount);  // grants barrier
                // The grant is the barrier's actual rise plus the retained part. Continuing the
                // example, adding 50 to reach 75 gives 65, and at expiry min(65, 75 - 10) removes
                // 65, leaving 10.
                barrierGranted = retained + Math.Max(0f, body.healthComponent.barrier - previousBarrier);
                barrierUntil = Time.fixedTime + CorePlugin.Positive(CorePlugin.BarrierDuration, .1f);
                body.MarkAllStatsDirty();
            }
            Dirty(); return true;
        }

        /// <summary>
        /// Extends the end time but never shortens it. Every body in other non-neutral teams,
        /// indices 0 through 5, within FractureRadius gets DeltaFracture, plus a four-second
        /// immobilize when asked.
        /// </summary>
        private void Fracture(float duration, bool immobilize = false)
        {
            if (!NetworkServer.active || duration <= 0) return;
            fractureUntil = Math.Max(fractureUntil, Time.fixedTime + duration);
            ++fractureSequence;
            if (fractureSequence == 0) fractureSequence = 1;
            Dirty();
            if (!body.teamComponent) return;
            float range = CorePlugin.Positive(CorePlugin.FractureRadius, 1f);
            for (int t = 0; t < 6; t++) if ((TeamIndex)t != body.teamComponent.teamIndex && (TeamIndex)t != TeamIndex.Neutral)
                foreach (TeamComponent member in TeamComponent.GetTeamMembers((TeamIndex)t)) {
                    CharacterBody other = member ? member.GetComponent<CharacterBody>() : null;
                    if (other && (other.corePosition - body.corePosition).sqrMagnitude <= range * range) { DeltaFracture.Apply(other, duration); if (immobilize) DeltaFracture.ApplyImmobilize(other, 4f); }
                }
        }
        /// <summary>
        /// There is only one dirty bit, so any change resends the whole state.
        /// </summary>
        private void Dirty() { SetDirtyBit(1U); }
        /// <summary>
        /// Times are sent as remaining durations because each peer has its own fixedTime. The write
        /// order must match OnDeserialize exactly. An update starts with the dirty bits, so a
        /// clean controller writes only those and its reader reads only those.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) writer.Write(syncVarDirtyBits);
            if (!initialState && syncVarDirtyBits == 0U) return false;
            writer.Write(Meters.Blue); writer.Write(Meters.Pink); writer.Write(Meters.Sp); writer.Write(Meters.Energy); writer.Write(Meters.Frenzy);
            writer.Write(Meters.SavedBlue); writer.Write(Meters.SavedPink); writer.Write(normalNext); writer.Write(frenzyNext); writer.Write(lastNormal);
            writer.Write(Math.Max(0f, comboUntil - Time.fixedTime)); writer.Write(parryHit); writer.Write(parryPerfect); writer.Write(Math.Max(0f, fractureUntil - Time.fixedTime)); writer.Write(Math.Max(0f, perfectReadyAt - Time.fixedTime));
            writer.Write(fractureSequence);
            return true;
        }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState && reader.ReadUInt32() == 0U) return;
            Meters.Blue = reader.ReadSingle(); Meters.Pink = reader.ReadSingle(); Meters.Sp = reader.ReadSingle(); Meters.Energy = reader.ReadSingle(); Meters.Frenzy = reader.ReadBoolean();
            Meters.SavedBlue = reader.ReadSingle(); Meters.SavedPink = reader.ReadSingle(); normalNext = reader.ReadInt32(); frenzyNext = reader.ReadInt32(); lastNormal = reader.ReadInt32();
            // Each remaining duration is added to this peer's own fixedTime to rebuild the local
            // end times.
            comboUntil = Time.fixedTime + reader.ReadSingle(); parryHit = reader.ReadBoolean(); parryPerfect = reader.ReadBoolean(); fractureUntil = Time.fixedTime + reader.ReadSingle(); perfectReadyAt = Time.fixedTime + reader.ReadSingle();
            fractureSequence = reader.ReadUInt32();
        }
    }
}
