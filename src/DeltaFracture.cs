/*
 * Slows eligible enemy bodies by scaling their entity-state time, state age, skill cooldowns and
 * animator speeds while a timed buff is on them; a second buff is only tracked and queried here.
 * Install stores both buffs and adds three hooks, and Apply or ApplyImmobilize grant the buffs on
 * the server. Each hook runs the original code and then scales that body's time by
 * LocalTimeScaleAdaptation. Every slowed body gets a tracker component that rewrites its animator
 * speeds each frame and restores them when the buff ends. The static sets of trackers and buffed
 * bodies let Uninstall remove hooks, buffs and speed changes in one pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;

namespace FendaVel {
public static class DeltaFracture {
    /// <summary>
    /// Factor for all slowed time on a body: a 0.02 s fixed step counts as 0.004 s, so the body
    /// runs at one fifth of real speed.
    /// </summary>
    public const float LocalTimeScaleAdaptation = 0.2f;
    /// <summary>
    /// Private field behind EntityState's age, found by reflection; Install throws if it is
    /// missing, so the age hook never runs without it.
    /// </summary>
    private static readonly FieldInfo ageField = typeof(EntityState).GetField("<age>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly HashSet<DeltaFractureAnimatorTracker> trackers = new HashSet<DeltaFractureAnimatorTracker>();
    private static readonly HashSet<CharacterBody> appliedBodies = new HashSet<CharacterBody>();
    private static BuffDef fractureBuff;
    private static BuffDef immobilizeBuff;
    private static bool installed;

    /// <summary>
    /// Repeat calls are allowed with the same fracture buff and may set the immobilize buff; a
    /// different fracture buff throws, and the hooks are added only on the first call.
    /// </summary>
    public static void Install(BuffDef ownBuff, BuffDef ownImmobilizeBuff = null) {
        if (!ownBuff) throw new ArgumentNullException("ownBuff");
        if (installed) {
            if (fractureBuff != ownBuff) throw new InvalidOperationException("Delta fracture already installed with a different buff.");
            if (ownImmobilizeBuff) immobilizeBuff = ownImmobilizeBuff;
            return;
        }
        if (ageField == null) throw new MissingFieldException("Installed RoR2 EntityState age backing field changed.");
        fractureBuff = ownBuff;
        immobilizeBuff = ownImmobilizeBuff;
        On.EntityStates.EntityState.GetDeltaTime += SlowStateFixedTime;
        On.EntityStates.EntityState.Update += SlowStateAge;
        On.RoR2.GenericSkill.ManagedFixedUpdate += SlowSkillTime;
        installed = true;
    }

    public static bool IsAffected(CharacterBody body) {
        return installed && fractureBuff && CanAffectTarget(body) && body.HasBuff(fractureBuff);
    }

    public static bool IsImmobilized(CharacterBody body) {
        return installed && immobilizeBuff && CanAffectTarget(body) && body.HasBuff(immobilizeBuff);
    }

    /// <summary>
    /// Only non-player-controlled bodies with a team component on a team other than Player, None or
    /// Neutral can be slowed or pinned.
    /// </summary>
    private static bool CanAffectTarget(CharacterBody body) {
        if (!body || body.isPlayerControlled || !body.teamComponent) return false;
        TeamIndex team = body.teamComponent.teamIndex;
        return team != TeamIndex.Player && team != TeamIndex.None && team != TeamIndex.Neutral;
    }

    /// <summary>
    /// Server only: returns false without changes for an ineligible or dead target or a
    /// non-positive duration, and throws if Install has not set the buff.
    /// </summary>
    public static bool Apply(CharacterBody target, float seconds) {
        if (!installed || !fractureBuff) throw new InvalidOperationException("Install DeltaFracture after registering its owned buff.");
        if (!UnityEngine.Networking.NetworkServer.active || !CanAffectTarget(target) || seconds <= 0f ||
            !target.healthComponent || !target.healthComponent.alive) return false;
        target.AddTimedBuff(fractureBuff, seconds);
        RememberAppliedBody(target);
        // The tracker is made at once, so animators slow in the same frame instead of waiting for
        // the first hooked state update.
        EnsureAnimatorTracker(target);
        return true;
    }

    /// <summary>
    /// Grants only the immobilize buff; the time hooks check the fracture buff alone, so this buff
    /// does not slow the body's clock.
    /// </summary>
    public static bool ApplyImmobilize(CharacterBody target, float seconds) {
        if (!installed || !immobilizeBuff) throw new InvalidOperationException("Install DeltaFracture with its separate immobilize buff.");
        if (!UnityEngine.Networking.NetworkServer.active || !CanAffectTarget(target) || seconds <= 0f ||
            !target.healthComponent || !target.healthComponent.alive) return false;
        target.AddTimedBuff(immobilizeBuff, seconds);
        RememberAppliedBody(target);
        return true;
    }

    /// <summary>
    /// Before adding, drops destroyed bodies and bodies carrying neither buff, so the set holds
    /// only bodies that may still need clearing.
    /// </summary>
    private static void RememberAppliedBody(CharacterBody body) {
        appliedBodies.RemoveWhere(delegate(CharacterBody existing) {
            return !existing || ((!fractureBuff || !existing.HasBuff(fractureBuff)) &&
                (!immobilizeBuff || !existing.HasBuff(immobilizeBuff)));
        });
        appliedBodies.Add(body);
    }

    /// <summary>
    /// Hooks go first so no new scaling or trackers start; buffs are cleared on the server, then
    /// each tracker restores its animators and is destroyed, and finally both buffs are forgotten.
    /// </summary>
    public static void Uninstall() {
        if (installed) {
            On.EntityStates.EntityState.GetDeltaTime -= SlowStateFixedTime;
            On.EntityStates.EntityState.Update -= SlowStateAge;
            On.RoR2.GenericSkill.ManagedFixedUpdate -= SlowSkillTime;
            installed = false;
        }
        if (UnityEngine.Networking.NetworkServer.active) {
            foreach (CharacterBody body in appliedBodies) {
                if (body) {
                    if (fractureBuff) body.ClearTimedBuffs(fractureBuff);
                    if (immobilizeBuff) body.ClearTimedBuffs(immobilizeBuff);
                }
            }
        }
        appliedBodies.Clear();
        // A copy is walked because destroyed trackers call Forget, which removes them from the
        // live set.
        DeltaFractureAnimatorTracker[] snapshot = new DeltaFractureAnimatorTracker[trackers.Count];
        trackers.CopyTo(snapshot);
        foreach (DeltaFractureAnimatorTracker tracker in snapshot) {
            if (tracker) {
                // Also clears bodies that carry a tracker but were not recorded in appliedBodies.
                if (UnityEngine.Networking.NetworkServer.active && fractureBuff && tracker.Body)
                    tracker.Body.ClearTimedBuffs(fractureBuff);
                tracker.RestoreAndStop();
                UnityEngine.Object.Destroy(tracker);
            }
        }
        trackers.Clear();
        fractureBuff = null;
        immobilizeBuff = null;
    }

    /// <summary>
    /// A state machine may sit on the body or on its master; for the master, the body it controls
    /// is used.
    /// </summary>
    private static CharacterBody BodyForState(EntityState state) {
        if (state == null || !state.outer) return null;
        CharacterBody body = state.outer.GetComponent<CharacterBody>();
        if (body) return body;
        CharacterMaster master = state.outer.GetComponent<CharacterMaster>();
        return master ? master.GetBody() : null;
    }

    /// <summary>
    /// Scales the delta handed to the state, so its fixed-time logic advances at one fifth of the
    /// real rate.
    /// </summary>
    private static float SlowStateFixedTime(On.EntityStates.EntityState.orig_GetDeltaTime orig, EntityState state) {
        float delta = orig(state);
        CharacterBody body = BodyForState(state);
        if (!IsAffected(body)) return delta;
        EnsureAnimatorTracker(body);
        return delta * LocalTimeScaleAdaptation;
    }

    /// <summary>
    /// The original Update advances age; only the gain is scaled. Example: before 1.00, after 1.10,
    /// stored 1.00 + 0.10 × 0.2 = 1.02.
    /// </summary>
    private static void SlowStateAge(On.EntityStates.EntityState.orig_Update orig, EntityState state) {
        CharacterBody body = BodyForState(state);
        bool affected = IsAffected(body);
        float before = affected ? (float)ageField.GetValue(state) : 0f;
        orig(state);
        if (!affected) return;
        float after = (float)ageField.GetValue(state);
        // If age went down, as on a reset, the value is left as the original set it.
        if (after >= before) {
            ageField.SetValue(state, before + (after - before) * LocalTimeScaleAdaptation);
        }
        EnsureAnimatorTracker(body);
    }

    /// <summary>
    /// Example: a 0.02 s step becomes 0.004 s, so a 5 s cooldown takes 25 s of real time.
    /// </summary>
    private static void SlowSkillTime(On.RoR2.GenericSkill.orig_ManagedFixedUpdate orig, GenericSkill skill, float delta) {
        CharacterBody body = skill ? skill.characterBody : null;
        if (IsAffected(body)) {
            EnsureAnimatorTracker(body);
            // This updates every cooldown/stock timer once at this gameplay owner's real
            // FixedUpdate point, independent of how many child states the skill contains.
            delta *= LocalTimeScaleAdaptation;
        }
        orig(skill, delta);
    }

    /// <summary>
    /// Keeps one live tracker per body; a tracker that has already restored its animators and is
    /// stopping is replaced by a fresh one.
    /// </summary>
    private static void EnsureAnimatorTracker(CharacterBody body) {
        if (!body) return;
        DeltaFractureAnimatorTracker tracker = body.GetComponent<DeltaFractureAnimatorTracker>();
        if (!tracker || tracker.Stopping) {
            tracker = body.gameObject.AddComponent<DeltaFractureAnimatorTracker>();
            trackers.Add(tracker);
            tracker.Configure(body);
        }
    }

    internal static void Forget(DeltaFractureAnimatorTracker tracker) { trackers.Remove(tracker); }
}

/// <summary>
/// Per-body component that slows every animator under the body and restores the speeds it changed.
/// </summary>
internal sealed class DeltaFractureAnimatorTracker : MonoBehaviour {
    /// <summary>
    /// Baseline is the speed to restore and to scale from; Assigned is the speed this tracker last
    /// wrote.
    /// </summary>
    private sealed class SpeedRecord {
        public float Baseline;
        public float Assigned;
        public bool HasAssigned;
    }

    private readonly Dictionary<Animator, SpeedRecord> speeds = new Dictionary<Animator, SpeedRecord>();
    private CharacterBody body;
    private float rescanAt;
    public CharacterBody Body { get { return body; } }
    public bool Stopping { get; private set; }

    public void Configure(CharacterBody target) {
        body = target;
        RefreshAnimators(); ApplySpeeds();
    }

    /// <summary>
    /// Removes itself as soon as the body is no longer affected, and rescans children every 0.25 s
    /// of unscaled time to catch animators added later.
    /// </summary>
    private void FixedUpdate() {
        if (!DeltaFracture.IsAffected(body)) { RestoreAndStop(); Destroy(this); return; }
        if (Time.unscaledTime >= rescanAt) RefreshAnimators();
    }

    /// <summary>
    /// Runs every frame after other updates, so speeds are rewritten even when other code changed
    /// them.
    /// </summary>
    private void LateUpdate() { if (!Stopping && DeltaFracture.IsAffected(body)) ApplySpeeds(); }

    private void RefreshAnimators() {
        if (!body || Stopping) return;
        rescanAt = Time.unscaledTime + 0.25f;
        foreach (Animator animator in body.GetComponentsInChildren<Animator>(true)) {
            if (animator && !speeds.ContainsKey(animator)) speeds.Add(animator, new SpeedRecord { Baseline = animator.speed });
        }
    }

    /// <summary>
    /// A speed that differs from Assigned was set by other code and becomes the new baseline.
    /// Example: baseline 1, assigned 0.2, game sets 1.5, giving baseline 1.5 and assigned 0.3.
    /// </summary>
    private void ApplySpeeds() {
        foreach (KeyValuePair<Animator, SpeedRecord> pair in speeds) {
            Animator animator = pair.Key;
            if (!animator) continue;
            SpeedRecord record = pair.Value;
            if (!record.HasAssigned || Math.Abs(animator.speed - record.Assigned) > 0.00001f)
                record.Baseline = animator.speed;
            record.Assigned = record.Baseline * DeltaFracture.LocalTimeScaleAdaptation;
            record.HasAssigned = true;
            animator.speed = record.Assigned;
        }
    }

    /// <summary>
    /// Restores only animators still at the speed this tracker wrote, so a speed set since by other
    /// code is kept.
    /// </summary>
    public void RestoreAndStop() {
        Stopping = true;
        foreach (KeyValuePair<Animator, SpeedRecord> pair in speeds) {
            if (pair.Key && pair.Value.HasAssigned && Math.Abs(pair.Key.speed - pair.Value.Assigned) <= 0.00001f)
                pair.Key.speed = pair.Value.Baseline;
        }
        speeds.Clear();
    }

    private void OnDisable() { RestoreAndStop(); }
    /// <summary>
    /// A tracker disabled with its object takes up its animators again when the object returns.
    /// </summary>
    private void OnEnable() { Stopping = false; RefreshAnimators(); }
    /// <summary>
    /// Removing itself from the static set keeps Uninstall from handling a destroyed tracker.
    /// </summary>
    private void OnDestroy() { RestoreAndStop(); DeltaFracture.Forget(this); }
}
}
