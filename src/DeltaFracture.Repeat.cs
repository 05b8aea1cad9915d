/*
 * Slows non-player enemies that carry a timed buff by scaling their entity-state delta time, state
 * age, skill update time and animator speeds by one fixed factor. Install hooks three game methods
 * once, and Apply and ApplyImmobilize add timed buffs on the server and record the bodies they
 * touched. The hooks check IsAffected on every call, so slowing ends as soon as the buff is gone.
 * A per-body tracker component, created by Apply or by any hook that sees an affected body, holds
 * animator speeds down and restores them when it stops. Uninstall unhooks, clears both buffs from
 * recorded bodies and destroys every tracker.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    public static class DeltaFracture
    {
        /// <summary>
        /// Timers driven by the scaled values run at one fifth speed: a 0.1 s step counts as 0.02
        /// s.
        /// </summary>
        public const float LocalTimeScaleAdaptation = 0.2f;

        /// <summary>
        /// Handle to the storage behind EntityState's age, so SlowStateAge can rewrite the age
        /// after the original Update has advanced it; Install refuses to hook if it is null.
        /// </summary>
        private static readonly FieldInfo ageField = typeof(EntityState)
            .GetField("<age>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Trackers created by EnsureAnimatorTracker; each removes itself through Forget when
        /// destroyed.
        /// </summary>
        private static readonly HashSet<DeltaFractureAnimatorTracker> trackers = new HashSet<DeltaFractureAnimatorTracker>();
        /// <summary>
        /// Bodies given either buff, kept so Uninstall can clear the buffs; pruned on every add.
        /// </summary>
        private static readonly HashSet<CharacterBody> appliedBodies = new HashSet<CharacterBody>();
        private static BuffDef fractureBuff;
        private static BuffDef immobilizeBuff;
        private static bool installed;

        /// <summary>
        /// A repeat call with the same buff hooks nothing again and only replaces the immobilize
        /// buff when a non-null one is passed; a different main buff throws.
        /// </summary>
        public static void Install(BuffDef ownBuff, BuffDef ownImmobilizeBuff = null)
        {
            if (!ownBuff)
            {
                throw new ArgumentNullException("ownBuff");
            }

            if (installed)
            {
                if (fractureBuff != ownBuff)
                {
                    throw new InvalidOperationException("Delta fracture already installed with a different buff.");
                }

                if (ownImmobilizeBuff)
                {
                    immobilizeBuff = ownImmobilizeBuff;
                }

                return;
            }

            // Checked before any state is stored, so a failed install leaves nothing hooked.
            if (ageField == null)
            {
                throw new MissingFieldException("Installed RoR2 EntityState age backing field changed.");
            }

            fractureBuff = ownBuff;
            immobilizeBuff = ownImmobilizeBuff;
            On.EntityStates.EntityState.GetDeltaTime += SlowStateFixedTime;
            On.EntityStates.EntityState.Update += SlowStateAge;
            On.RoR2.GenericSkill.ManagedFixedUpdate += SlowSkillTime;
            installed = true;
        }

        /// <summary>
        /// Called by the hooks for every state and skill update, so it is false for null, player
        /// and ally bodies and whenever nothing is installed.
        /// </summary>
        public static bool IsAffected(CharacterBody body)
        {
            return installed && fractureBuff && CanAffectTarget(body) && body.HasBuff(fractureBuff);
        }

        public static bool IsImmobilized(CharacterBody body)
        {
            return installed && immobilizeBuff && CanAffectTarget(body) && body.HasBuff(immobilizeBuff);
        }

        /// <summary>
        /// A body qualifies only if it is not player controlled, has a team component and is on a
        /// team other than Player, None or Neutral.
        /// </summary>
        private static bool CanAffectTarget(CharacterBody body)
        {
            if (!body || body.isPlayerControlled || !body.teamComponent)
            {
                return false;
            }

            TeamIndex team = body.teamComponent.teamIndex;
            return team != TeamIndex.Player && team != TeamIndex.None && team != TeamIndex.Neutral;
        }

        /// <summary>
        /// Throws when not installed, but returns false for ineligible or dead targets and
        /// non-positive durations. On success the tracker is made at once so animators slow before
        /// any hook runs.
        /// </summary>
        public static bool Apply(CharacterBody target, float seconds)
        {
            if (!installed || !fractureBuff)
            {
                throw new InvalidOperationException("Install DeltaFracture after registering its owned buff.");
            }

            if (!NetworkServer.active || !CanAffectTarget(target) || seconds <= 0f || !target.healthComponent || !target.healthComponent.alive)
            {
                return false;
            }

            target.AddTimedBuff(fractureBuff, seconds);
            RememberAppliedBody(target);
            EnsureAnimatorTracker(target);
            return true;
        }

        /// <summary>
        /// Creates no tracker: only the fracture buff drives slowing, and this buff is only
        /// reported through IsImmobilized.
        /// </summary>
        public static bool ApplyImmobilize(CharacterBody target, float seconds)
        {
            if (!installed || !immobilizeBuff)
            {
                throw new InvalidOperationException("Install DeltaFracture with its separate immobilize buff.");
            }

            if (!NetworkServer.active || !CanAffectTarget(target) || seconds <= 0f || !target.healthComponent || !target.healthComponent.alive)
            {
                return false;
            }

            target.AddTimedBuff(immobilizeBuff, seconds);
            RememberAppliedBody(target);
            return true;
        }

        private static void RememberAppliedBody(CharacterBody body)
        {
            // Drops destroyed bodies and bodies holding neither buff, a null buff counting as not
            // held, so the set does not grow with every target ever hit.
            appliedBodies.RemoveWhere(existing => !existing || (!fractureBuff || !existing.HasBuff(fractureBuff)) && (!immobilizeBuff || !existing.HasBuff(immobilizeBuff)));
            appliedBodies.Add(body);
        }

        /// <summary>
        /// Its cleanup still runs when not installed, clearing any remembered bodies and trackers.
        /// </summary>
        public static void Uninstall()
        {
            if (installed)
            {
                On.EntityStates.EntityState.GetDeltaTime -= SlowStateFixedTime;
                On.EntityStates.EntityState.Update -= SlowStateAge;
                On.RoR2.GenericSkill.ManagedFixedUpdate -= SlowSkillTime;
                installed = false;
            }

            // Buffs are only removed on the server; clients just drop their records.
            if (NetworkServer.active)
            {
                foreach (CharacterBody body in appliedBodies)
                {
                    if (body)
                    {
                        if (fractureBuff)
                        {
                            body.ClearTimedBuffs(fractureBuff);
                        }
                        if (immobilizeBuff)
                        {
                            body.ClearTimedBuffs(immobilizeBuff);
                        }
                    }
                }
            }

            appliedBodies.Clear();

            // Iterates a copy, since each destroyed tracker's OnDestroy calls Forget on this set.
            DeltaFractureAnimatorTracker[] snapshot = new DeltaFractureAnimatorTracker[trackers.Count];
            trackers.CopyTo(snapshot);
            foreach (DeltaFractureAnimatorTracker tracker in snapshot)
            {
                if (tracker)
                {
                    // The hooks make trackers for any body holding the fracture buff, even one
                    // that never went through Apply, so the buff is cleared here too.
                    if (NetworkServer.active && fractureBuff && tracker.Body)
                    {
                        tracker.Body.ClearTimedBuffs(fractureBuff);
                    }
                    // Speeds are restored right away, before the component is destroyed.
                    tracker.RestoreAndStop();
                    UnityEngine.Object.Destroy(tracker);
                }
            }

            trackers.Clear();
            fractureBuff = null;
            immobilizeBuff = null;
        }

        /// <summary>
        /// The state machine's object may carry the body itself or a master, from which the current
        /// body is taken; otherwise null.
        /// </summary>
        private static CharacterBody BodyForState(EntityState state)
        {
            if (state == null || !state.outer)
            {
                return null;
            }

            CharacterBody body = state.outer.GetComponent<CharacterBody>();
            if (body)
            {
                return body;
            }

            CharacterMaster master = state.outer.GetComponent<CharacterMaster>();
            return master ? master.GetBody() : null;
        }

        /// <summary>
        /// Scales the delta a state reads for affected bodies, e.g. 0.02 s becomes 0.004 s.
        /// </summary>
        private static float SlowStateFixedTime(On.EntityStates.EntityState.orig_GetDeltaTime orig, EntityState state)
        {
            float seconds = orig(state);
            CharacterBody body = BodyForState(state);
            if (!IsAffected(body))
            {
                return seconds;
            }

            EnsureAnimatorTracker(body);
            return seconds * LocalTimeScaleAdaptation;
        }

        /// <summary>
        /// Keeps only a fifth of the age increase made by the original Update: age 1.0 advanced to
        /// 1.1 is set to 1.02. A decrease, as when the age is reset, is left untouched.
        /// </summary>
        private static void SlowStateAge(On.EntityStates.EntityState.orig_Update orig, EntityState state)
        {
            CharacterBody body = BodyForState(state);
            bool affected = IsAffected(body);
            // The age is only read for affected bodies, sparing reflection on every other state.
            float before = affected ? (float)ageField.GetValue(state) : 0f;
            orig(state);
            if (!affected)
            {
                return;
            }

            float advanced = (float)ageField.GetValue(state);
            if (advanced >= before)
            {
                ageField.SetValue(state, before + (advanced - before) * LocalTimeScaleAdaptation);
            }

            EnsureAnimatorTracker(body);
        }

        /// <summary>
        /// Scales the delta handed to the skill's own fixed update, before calling it.
        /// </summary>
        private static void SlowSkillTime(On.RoR2.GenericSkill.orig_ManagedFixedUpdate orig, GenericSkill skill, float delta)
        {
            CharacterBody body = skill ? skill.characterBody : null;
            if (IsAffected(body))
            {
                EnsureAnimatorTracker(body);
                delta *= LocalTimeScaleAdaptation;
            }

            orig(skill, delta);
        }

        private static void EnsureAnimatorTracker(CharacterBody body)
        {
            if (!body)
            {
                return;
            }

            DeltaFractureAnimatorTracker tracker = body.GetComponent<DeltaFractureAnimatorTracker>();
            // A stopping tracker has already restored speeds and is not reused; a fresh component
            // is added instead.
            if (!tracker || tracker.Stopping)
            {
                tracker = body.gameObject.AddComponent<DeltaFractureAnimatorTracker>();
                trackers.Add(tracker);
                tracker.Configure(body);
            }
        }

        internal static void Forget(DeltaFractureAnimatorTracker tracker)
        {
            trackers.Remove(tracker);
        }
    }

    /// <summary>
    /// Per-body component that records each animator's own speed and holds it at a fifth while the
    /// body stays affected.
    /// </summary>
    internal sealed class DeltaFractureAnimatorTracker : MonoBehaviour
    {
        /// <summary>
        /// Each animator maps to its speed record; cleared on stop, so reuse needs a rescan.
        /// </summary>
        private readonly Dictionary<Animator, SpeedRecord> speeds = new Dictionary<Animator, SpeedRecord>();
        private CharacterBody body;
        /// <summary>
        /// Compared with unscaled time, so rescans happen every 0.25 real seconds whatever the game
        /// time scale.
        /// </summary>
        private float rescanAt;

        public CharacterBody Body
        {
            get { return body; }
        }

        public bool Stopping
        {
            get; private set;
        }

        /// <summary>
        /// Must follow AddComponent; it scans and slows at once instead of waiting a frame.
        /// </summary>
        public void Configure(CharacterBody target)
        {
            body = target;
            RefreshAnimators();
            ApplySpeeds();
        }

        /// <summary>
        /// Removes itself, restoring speeds, on the first fixed step where the body is no longer
        /// affected.
        /// </summary>
        private void FixedUpdate()
        {
            if (!DeltaFracture.IsAffected(body))
            {
                RestoreAndStop();
                Destroy(this);
                return;
            }

            if (Time.unscaledTime >= rescanAt)
            {
                RefreshAnimators();
            }
        }

        /// <summary>
        /// Speeds are reapplied every frame, so a speed set elsewhere is caught and slowed again.
        /// </summary>
        private void LateUpdate()
        {
            if (!Stopping && DeltaFracture.IsAffected(body))
            {
                ApplySpeeds();
            }
        }

        private void RefreshAnimators()
        {
            if (!body || Stopping)
            {
                return;
            }

            rescanAt = Time.unscaledTime + 0.25f;
            // Includes inactive children; animators already recorded keep their records.
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
            {
                if (animator != null && !speeds.ContainsKey(animator))
                {
                    speeds.Add(animator, new SpeedRecord { Baseline = animator.speed });
                }
            }
        }

        private void ApplySpeeds()
        {
            foreach (KeyValuePair<Animator, SpeedRecord> pair in speeds)
            {
                Animator animator = pair.Key;
                if (!animator)
                {
                    continue;
                }

                SpeedRecord record = pair.Value;
                // A speed changed since the last write becomes the new baseline: baseline 1,
                // assigned 0.2, then set to 1.5 elsewhere gives baseline 1.5 and assigned 0.3. An
                // unchanged 0.2 keeps baseline 1, so slowing does not compound to 0.04.
                if (!record.HasAssigned || Math.Abs(animator.speed - record.Assigned) > 0.00001f)
                {
                    record.Baseline = animator.speed;
                }

                record.Assigned = record.Baseline * DeltaFracture.LocalTimeScaleAdaptation;
                record.HasAssigned = true;
                animator.speed = record.Assigned;
            }
        }

        public void RestoreAndStop()
        {
            Stopping = true;
            foreach (KeyValuePair<Animator, SpeedRecord> pair in speeds)
            {
                // Only animators still at the value written here are restored; a speed another
                // script set since is left as it is.
                if (pair.Key && pair.Value.HasAssigned && Math.Abs(pair.Key.speed - pair.Value.Assigned) <= 0.00001f)
                {
                    pair.Key.speed = pair.Value.Baseline;
                }
            }

            speeds.Clear();
        }

        private void OnDisable()
        {
            RestoreAndStop();
        }

        /// <summary>
        /// Re-enabling resumes tracking; speeds are reapplied in the next LateUpdate.
        /// </summary>
        private void OnEnable()
        {
            Stopping = false;
            RefreshAnimators();
        }

        private void OnDestroy()
        {
            RestoreAndStop();
            DeltaFracture.Forget(this);
        }

        /// <summary>
        /// A class, not a struct, so edits to a record inside the foreach are stored in the
        /// dictionary entry without reassigning it during enumeration.
        /// </summary>
        private sealed class SpeedRecord
        {
            public float Baseline;
            public float Assigned;
            public bool HasAssigned;
        }
    }
}
