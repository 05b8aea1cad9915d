/*
 * Tracks a survivor's combat passives and turns them into damage, critical and healing numbers.
 * DeltaPassiveRules holds the fixed constants and the damage formula. A DeltaPassives component is
 * bound to one CharacterBody through Configure. Registered hits build a timed combo and refresh a
 * critical-hit buff, and OnUltimateStarted opens a timed ultimate window. The query methods read
 * that state when a hit's damage is computed. FixedUpdate expires timers, asks the body to
 * recalculate stats when a buff turns on or off, and heals the body on the server while an enemy
 * is close.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel {
    public static class DeltaPassiveRules {
        public const float BaseCritChance = 15f;
        public const float BaseCritDamage = 0.15f;
        public const float CritTriggeredDamage = 0.15f;
        public const float CritTriggeredSeconds = 5f;
        public const float UltimateCritChance = 15f;
        public const float UltimatePhysicalDamage = 0.15f;
        public const float UltimateSeconds = 9f;
        public const float PerfectCounterCritChance = 30f;
        public const float PerfectCounterCritDamage = 0.20f;
        public const float VulnerableEnemyTotalDamage = 0.40f;
        public const float BiologicalTotalDamage = 0.50f;
        public const float FrenzyIndependentPhysical = 0.18f;
        public const float Normal4To6Incoming = 0.60f;
        public const float NearEnemyHealingPerSecond = 15f;
        /// <summary>
        /// Combo tiers: up to 10 hits add nothing, 11 to 30 add 0.20, and above 30 add 0.50,
        /// reusing the values of two other constants.
        /// </summary>
        public static float ComboTotalDamageBonus(int combo) { return combo <= 10 ? 0f : combo <= 30 ? PerfectCounterCritDamage : BiologicalTotalDamage; }
        public static bool HasBiologicalSkill(DeltaSourceKind kind) { return kind == DeltaSourceKind.Frenzy || kind == DeltaSourceKind.Counter || kind == DeltaSourceKind.PerfectCounter; }
        /// <summary>
        /// Combo, weak or time-slow, and biological bonuses are summed before the ultimate and
        /// frenzy factors multiply. For example, combo 15 gives 0.2, weak gives 0.4 and biological
        /// with frenzy gives 0.5, for a base of 2.1; the ultimate and frenzy factors then give 2.1
        /// × 1.15 × 1.18 ≈ 2.85.
        /// </summary>
        public static float DamageMultiplier(int combo, bool weakOrTimeSlowed, bool biologicalAdaptation, bool frenzyPhysical, bool ultimateBuff, DeltaSourceKind kind) {
            float total = ComboTotalDamageBonus(combo) + (weakOrTimeSlowed ? VulnerableEnemyTotalDamage : 0f) + (biologicalAdaptation && (frenzyPhysical || HasBiologicalSkill(kind)) ? BiologicalTotalDamage : 0f);
            return (1f + total) * (ultimateBuff ? 1f + UltimatePhysicalDamage : 1f) * (frenzyPhysical ? 1f + FrenzyIndependentPhysical : 1f);
        }
    }
    public sealed class DeltaPassives : MonoBehaviour {
        /// <summary>
        /// HasNearbyEnemy uses this value as a 15-unit search radius.
        /// </summary>
        public const float NearEnemyRadiusAdaptation = DeltaPassiveRules.NearEnemyHealingPerSecond;
        /// <summary>
        /// A combo survives 5 seconds after each registered hit.
        /// </summary>
        public const float ComboTimeoutAdaptation = DeltaPassiveRules.CritTriggeredSeconds;
        private CharacterBody body;
        private int combo;
        private float comboUntil, critUntil, ultimateUntil;
        private bool frenzyActive, registering, priorCritBuff, priorUltimateBuff;
        private float healingAccumulator;
        public CharacterBody Body { get { return body; } }
        /// <summary>
        /// When the component is disabled or unbound, every getter below returns its neutral value.
        /// </summary>
        public bool PassivesActive { get { return enabled && body; } }
        public int ComboCount { get { return PassivesActive ? combo : 0; } }
        public bool CritTriggeredBuffActive { get { return PassivesActive && critUntil > Time.fixedTime; } }
        public bool UltimateBuffActive { get { return PassivesActive && ultimateUntil > Time.fixedTime; } }
        public float CritTriggeredRemaining { get { return PassivesActive ? Math.Max(0f, critUntil - Time.fixedTime) : 0f; } }
        public float UltimateRemaining { get { return PassivesActive ? Math.Max(0f, ultimateUntil - Time.fixedTime) : 0f; } }
        public bool FrenzyActive { get { return PassivesActive && frenzyActive; } }
        public void Configure(CharacterBody characterBody) {
            // When the body is unchanged, only a stat refresh is requested and the combo and buffs
            // are kept.
            if (body == characterBody) { MarkStatsDirty(); return; }
            CharacterBody priorBody = body;
            body = characterBody;
            ResetState();
            // The previous body is also marked dirty, so it recalculates its stats after losing
            // this component.
            if (priorBody) priorBody.MarkAllStatsDirty();
            MarkStatsDirty();
        }
        public void SetFrenzyState(bool active) { if (PassivesActive) frenzyActive = active; }
        public void OnUltimateStarted() {
            if (!PassivesActive) return;
            ultimateUntil = Time.fixedTime + DeltaPassiveRules.UltimateSeconds;
            MarkStatsDirty();
        }
        public void OnRegisteredHit(CharacterBody target, bool crit, bool isFrenzyAttack) {
            // The registering flag blocks re-entrant registration while a hit is already being
            // counted.
            if (!PassivesActive || registering || !IsEnemyTarget(target)) return;
            registering = true;
            try {
                if (Time.fixedTime > comboUntil) combo = 0;
                // The combo count stops at int.MaxValue instead of overflowing.
                if (combo < int.MaxValue) combo++;
                comboUntil = Time.fixedTime + ComboTimeoutAdaptation;
                // A crit restarts the 5-second buff window, but stats are marked dirty only when
                // the buff goes from off to on.
                if (crit) { bool prior = CritTriggeredBuffActive; critUntil = Time.fixedTime + DeltaPassiveRules.CritTriggeredSeconds; if (!prior) MarkStatsDirty(); }
            } finally { registering = false; }
        }
        public bool TryRegisterHit(CharacterBody target, DamageInfo damageInfo, bool isFrenzyAttack) {
            // A hit counts only if it was not rejected, has positive damage and proc coefficient,
            // came from this body, and struck an enemy.
            if (!PassivesActive || damageInfo == null || damageInfo.rejected || damageInfo.damage <= 0f || damageInfo.procCoefficient <= 0f || damageInfo.attacker != body.gameObject || !IsEnemyTarget(target)) return false;
            if (registering) return false;
            OnRegisteredHit(target, damageInfo.crit, isFrenzyAttack);
            return true;
        }
        public void ResetCombo() { combo = 0; comboUntil = 0f; }
        public float IncomingMultiplier(bool normal4To6) { return PassivesActive && normal4To6 ? DeltaPassiveRules.Normal4To6Incoming : 1f; }
        public float SourceDamageMultiplier(CharacterBody target, DeltaSourceKind kind) {
            if (!PassivesActive || !IsEnemyTarget(target)) return 1f;
            // An expired combo counts as zero here even before FixedUpdate clears it.
            int effectiveCombo = Time.fixedTime > comboUntil ? 0 : combo;
            bool weakOrTimeSlowed = HasWeakOrTimeSlowAdaptation(target);
            bool biological = IsBiologicalAdaptation(target);
            bool isFrenzyPhysical = frenzyActive || kind == DeltaSourceKind.Frenzy;
            return DeltaPassiveRules.DamageMultiplier(effectiveCombo, weakOrTimeSlowed, biological, isFrenzyPhysical, UltimateBuffActive, kind);
        }
        /// <summary>
        /// The chance adds up to 60: 15 base, 15 more during the ultimate, and 30 more for a
        /// perfect counter.
        /// </summary>
        public float CriticalChanceBonus(DeltaSourceKind kind) { if (!PassivesActive) return 0f; float bonus = DeltaPassiveRules.BaseCritChance; if (UltimateBuffActive) bonus += DeltaPassiveRules.UltimateCritChance; if (kind == DeltaSourceKind.PerfectCounter) bonus += DeltaPassiveRules.PerfectCounterCritChance; return bonus; }
        /// <summary>
        /// The damage bonus adds up to 0.50: 0.15 base, 0.15 more while the crit buff is active,
        /// and 0.20 more for a perfect counter.
        /// </summary>
        public float CriticalDamageBonus(DeltaSourceKind kind) { if (!PassivesActive) return 0f; float bonus = DeltaPassiveRules.BaseCritDamage; if (CritTriggeredBuffActive) bonus += DeltaPassiveRules.CritTriggeredDamage; if (kind == DeltaSourceKind.PerfectCounter) bonus += DeltaPassiveRules.PerfectCounterCritDamage; return bonus; }
        public static bool IsBiologicalAdaptation(CharacterBody target) { return target && (target.bodyFlags & CharacterBody.BodyFlags.Mechanical) == 0; }
        public static bool HasWeakOrTimeSlowAdaptation(CharacterBody target) { return target && ((RoR2Content.Buffs.Weak && target.HasBuff(RoR2Content.Buffs.Weak)) || DeltaFracture.IsAffected(target)); }
        private bool IsEnemyTarget(CharacterBody target) {
            // The target is not an enemy if it is missing, is this body, or either body lacks a
            // team component.
            if (!target || target == body || !body || !body.teamComponent || !target.teamComponent) return false;
            TeamIndex team = target.teamComponent.teamIndex;
            return team != body.teamComponent.teamIndex && team != TeamIndex.None && team != TeamIndex.Neutral;
        }
        private bool HasNearbyEnemy() {
            if (!body || !body.teamComponent) return false;
            // The radius is squared so distances can be compared without a square root; 15 becomes
            // 225.
            float radiusSqr = NearEnemyRadiusAdaptation * NearEnemyRadiusAdaptation;
            // Team indices 0 through 5 are scanned, skipping this body's own team, None and
            // Neutral.
            for (int index = 0; index < 6; index++) {
                TeamIndex team = (TeamIndex)index;
                if (team == body.teamComponent.teamIndex || team == TeamIndex.None || team == TeamIndex.Neutral) continue;
                foreach (TeamComponent component in TeamComponent.GetTeamMembers(team)) {
                    CharacterBody candidate = component ? component.GetComponent<CharacterBody>() : null;
                    if (candidate && candidate.healthComponent && candidate.healthComponent.alive && (candidate.corePosition - body.corePosition).sqrMagnitude <= radiusSqr) return true;
                }
            }
            return false;
        }
        private void FixedUpdate() {
            if (!PassivesActive) return;
            bool currentCrit = CritTriggeredBuffActive;
            bool currentUltimate = UltimateBuffActive;
            // Buff expiry happens without a call, so on/off changes are detected here to trigger a
            // stat recalculation.
            if (currentCrit != priorCritBuff || currentUltimate != priorUltimateBuff) MarkStatsDirty();
            priorCritBuff = currentCrit;
            priorUltimateBuff = currentUltimate;
            if (Time.fixedTime > comboUntil) ResetCombo();
            // Healing runs only on the server and while the body is alive; otherwise partial
            // progress toward the next heal is discarded.
            if (!NetworkServer.active || !body.healthComponent || !body.healthComponent.alive) { healingAccumulator = 0f; return; }
            if (!HasNearbyEnemy()) { healingAccumulator = 0f; return; }
            // Fixed-step time is accumulated and 15 health is healed for each whole second. At
            // 0.02 s steps, a heal fires every 50 steps.
            healingAccumulator += Time.fixedDeltaTime;
            while (healingAccumulator >= 1f) { healingAccumulator -= 1f; body.healthComponent.Heal(DeltaPassiveRules.NearEnemyHealingPerSecond, default(ProcChainMask), false); }
        }
        private void OnEnable() { MarkStatsDirty(); }
        /// <summary>
        /// Disabling clears the combo, buffs and frenzy state, so re-enabling starts fresh.
        /// </summary>
        private void OnDisable() { ResetState(); MarkStatsDirty(); }
        private void ResetState() { combo = 0; comboUntil = critUntil = ultimateUntil = healingAccumulator = 0f; frenzyActive = registering = priorCritBuff = priorUltimateBuff = false; }
        private void MarkStatsDirty() { if (body) body.MarkAllStatsDirty(); }
    }
}
