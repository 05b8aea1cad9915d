/*
 * Drives a character's jump, fall and landing animation by loading clip and state-transition data
 * from two JSON files and writing straight into private fields of DeltaRig through reflection.
 * Callers invoke TryUpdate each frame, which attaches this component on first use; a
 * CharacterBody.OnJump handler queues a jump, and each update enters a stage, follows the first
 * passing transition, or hands control back to ground animation by returning false. Clip data is
 * loaded once into static dictionaries shared by every instance and merged into each rig's clip
 * tables the first time that rig is used. ApplyGroundExit later replays the blend recorded at that
 * handoff.
 */
namespace FendaVel
{
    using Newtonsoft.Json.Linq;
    using RoR2;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using UnityEngine;

    public sealed class DeltaAirbornePresentation : MonoBehaviour
    {
        /// <summary>
        /// One airborne stage. State is the last dot-separated segment of the source state path,
        /// and Phase is the phases.json entry of that name whose transitions decide where the stage
        /// goes next.
        /// </summary>
        private sealed class SourceClip
        {
            internal string Key;
            internal string State;
            internal bool Loop;
            internal float Rate;
            internal DeltaAnimationData Animation;
            internal DeltaHumanClip Human;
            internal JObject Phase;
        }
        /// <summary>
        /// Field throws MissingFieldException when a DeltaRig field is absent, so a renamed field
        /// makes this type's static initialization fail. HumanClips and Sample are looked up
        /// directly and can be null; EnsureRig checks them before use.
        /// </summary>
        private static readonly BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo RigClips = Field("clips");
        private static readonly FieldInfo RigHumanoid = Field("humanoid");
        private static readonly FieldInfo Nodes = Field("nodes");
        private static readonly FieldInfo FromPositions = Field("fromPositions");
        private static readonly FieldInfo FromRotations = Field("fromRotations");
        private static readonly FieldInfo FromScales = Field("fromScales");
        private static readonly FieldInfo Current = Field("current");
        private static readonly FieldInfo CurrentKey = Field("currentKey");
        private static readonly FieldInfo ClipTime = Field("clipTime");
        private static readonly FieldInfo StartOffset = Field("startClipOffset");
        private static readonly FieldInfo PlayRate = Field("playRate");
        private static readonly FieldInfo BlendTime = Field("blendTime");
        private static readonly FieldInfo BlendDuration = Field("blendDuration");
        private static readonly FieldInfo Looping = Field("looping");
        private static readonly FieldInfo LastFrenzy = Field("lastFrenzy");
        private static readonly FieldInfo HumanClips = typeof(DeltaHumanoid).GetField("clips", privateInstance);
        private static readonly MethodInfo Sample = typeof(DeltaRig).GetMethod("Sample", privateInstance);

        private static FieldInfo Field(string name)
        {
            FieldInfo field = typeof(DeltaRig).GetField(name, privateInstance);
            if (field == null)
            {
                throw new MissingFieldException(typeof(DeltaRig).FullName, name);
            }
            return field;
        }

        /// <summary>
        /// sourceClips is keyed by clip key and sourceStates by state name. Load fills both and
        /// assigns them only after every clip validates, so a failed load leaves sourceClips null
        /// and the next call tries again.
        /// </summary>
        private static Dictionary<string, SourceClip> sourceClips;
        private static Dictionary<string, SourceClip> sourceStates;

        private CharacterBody body;
        private CharacterMotor motor;
        private DeltaRig rig;
        /// <summary>
        /// Null whenever this component is not driving the rig; each caller that gives the rig back
        /// clears it.
        /// </summary>
        private SourceClip stage;
        private bool subscribed;
        private bool pendingJump;
        private bool pendingMoving;
        private bool hasGroundExit;
        private float groundExitBlend;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        /// <summary>
        /// The subscribed flag keeps repeated enable cycles from adding OnNativeJump to OnJump more
        /// than once.
        /// </summary>
        private void OnEnable()
        {
            if (!body)
            {
                body = GetComponent<CharacterBody>();
            }
            if (!motor)
            {
                motor = GetComponent<CharacterMotor>();
            }
            if (body && !subscribed)
            {
                body.OnJump += OnNativeJump;
                subscribed = true;
            }
        }

        /// <summary>
        /// Clearing the stage here means a re-enabled component starts from no stage rather than
        /// resuming an old one.
        /// </summary>
        private void OnDisable()
        {
            if (body && subscribed)
            {
                body.OnJump -= OnNativeJump;
            }
            subscribed = false;
            ResetPresentation();
        }

        /// <summary>
        /// Adds the component when missing, so TryUpdate attaches it on first use; Interrupt and
        /// ApplyGroundExit only look it up and do nothing on bodies that lack it.
        /// </summary>
        private static DeltaAirbornePresentation Get(CharacterBody target)
        {
            if (!target)
            {
                return null;
            }
            DeltaAirbornePresentation result = target.GetComponent<DeltaAirbornePresentation>();
            return result ? result : target.gameObject.AddComponent<DeltaAirbornePresentation>();
        }

        /// <summary>
        /// True when this component drove the rig this frame or a skill state owns animation; false
        /// when no airborne stage applies, including right after a ground exit.
        /// </summary>
        public static bool TryUpdate(CharacterBody target)
        {
            DeltaAirbornePresentation presentation = Get(target);
            return presentation && presentation.UpdatePresentation();
        }

        public static void Interrupt(CharacterBody target)
        {
            if (!target)
            {
                return;
            }
            DeltaAirbornePresentation presentation = target.GetComponent<DeltaAirbornePresentation>();
            if (presentation)
            {
                presentation.ResetPresentation();
            }
        }

        /// <summary>
        /// One-shot: hasGroundExit is cleared before anything else, so a second call does nothing.
        /// Restarts the rig's blend with the duration recorded in UpdatePresentation and resamples
        /// at the current clip time, passing 0 as the second argument while a blend is pending and
        /// 1 when the blend is zero.
        /// </summary>
        public static void ApplyGroundExit(CharacterBody target)
        {
            if (!target)
            {
                return;
            }
            DeltaAirbornePresentation presentation = target.GetComponent<DeltaAirbornePresentation>();
            if (!presentation || !presentation.hasGroundExit)
            {
                return;
            }
            presentation.hasGroundExit = false;
            if (!presentation.rig)
            {
                return;
            }
            BlendDuration.SetValue(presentation.rig, presentation.groundExitBlend);
            BlendTime.SetValue(presentation.rig, 0f);
            Sample.Invoke(presentation.rig, new object[] { presentation.rig.CurrentClipTime, presentation.groundExitBlend > 0f ? 0f : 1f });
        }

        private void ResetPresentation()
        {
            stage = null;
            pendingJump = false;
            hasGroundExit = false;
        }

        /// <summary>
        /// Checks every EntityStateMachine on the body; any current DeltaSkillState counts.
        /// </summary>
        private bool SkillOwnsAnimation()
        {
            if (!body)
            {
                return false;
            }
            EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>();
            for (int index = 0; index < machines.Length; index += 1)
            {
                if (machines[index].state is DeltaSkillState)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the input bank's move vector and falls back to the motor. The 0.01 limit is on
        /// squared length, so (0.05, 0.05) gives 0.005 and counts as still.
        /// </summary>
        private bool Moving()
        {
            if (body && body.inputBank)
            {
                return body.inputBank.moveVector.sqrMagnitude > 0.01f;
            }
            return motor && motor.moveDirection.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// A jump during a skill drops the pending stage. Otherwise the moving flag is captured
        /// now, so jumpMove or jumpLocal follows the input at jump time, and any unreplayed ground
        /// exit is discarded.
        /// </summary>
        private void OnNativeJump()
        {
            if (SkillOwnsAnimation())
            {
                ResetPresentation();
                return;
            }
            pendingJump = true;
            pendingMoving = Moving();
            hasGroundExit = false;
        }

        /// <summary>
        /// Reuses the rig while it is unchanged. For a new rig, calls
        /// GetSourceAttachment("RootNode") and discards the result, loads the clips, and writes
        /// each into the rig's and the humanoid's clip dictionaries under its name, replacing
        /// entries of the same name. The stage is cleared because it was sampled on the previous
        /// rig.
        /// </summary>
        private bool EnsureRig()
        {
            DeltaRig target = DeltaEffects.GetBodyRig(body);
            if (!target)
            {
                return false;
            }
            if (rig == target)
            {
                return true;
            }
            target.GetSourceAttachment("RootNode");
            Load();
            Dictionary<string, DeltaAnimationData> rigClips = (Dictionary<string, DeltaAnimationData>)RigClips.GetValue(target);
            DeltaHumanoid humanoid = (DeltaHumanoid)RigHumanoid.GetValue(target);
            if (humanoid == null || HumanClips == null || Sample == null)
            {
                throw new InvalidDataException("Original airborne sampler is unavailable.");
            }
            Dictionary<string, DeltaHumanClip> humanClips = (Dictionary<string, DeltaHumanClip>)HumanClips.GetValue(humanoid);
            foreach (SourceClip source in sourceClips.Values)
            {
                rigClips[source.Animation.name] = source.Animation;
                humanClips[source.Human.name] = source.Human;
            }
            rig = target;
            stage = null;
            return true;
        }

        private static void Load()
        {
            if (sourceClips != null)
            {
                return;
            }
            // Files sit under Assets/Locomotion/Jump next to the assembly holding CorePlugin; read
            // and parse errors propagate to the caller.
            string directory = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Locomotion", "Jump");
            JObject clipDocument = JObject.Parse(File.ReadAllText(Path.Combine(directory, "jump.json")));
            JObject phaseDocument = JObject.Parse(File.ReadAllText(Path.Combine(directory, "phases.json")));
            // The header must carry schemaVersion 1 and exactly this status string, or nothing is
            // loaded.
            if ((int)clipDocument["schemaVersion"] != 1 || (string)clipDocument["status"] != "ORIGINAL_TWINS_CONTROLLER_JUMP_CLIPS_RECOVERED")
            {
                throw new InvalidDataException("Original Twins jump clip evidence is missing.");
            }
            // Phases are keyed by name with ordinal comparison; a later entry of the same name
            // replaces an earlier one.
            Dictionary<string, JObject> phases = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject phase in phaseDocument["states"])
            {
                phases[(string)phase["name"]] = phase;
            }
            Dictionary<string, SourceClip> clips = new Dictionary<string, SourceClip>(StringComparer.Ordinal);
            Dictionary<string, SourceClip> states = new Dictionary<string, SourceClip>(StringComparer.Ordinal);
            foreach (JObject item in clipDocument["clips"])
            {
                SourceClip clip = new SourceClip();
                clip.Key = (string)item["key"];
                clip.Animation = item["animation"].ToObject<DeltaAnimationData>();
                clip.Human = item["human"].ToObject<DeltaHumanClip>();
                clip.Loop = (bool)item["loop"];
                clip.Rate = (float)item["sourceRate"];
                string source = (string)item["source"]["state"];
                // Keeps the text after the last dot, so "Layer.Fall" gives "Fall"; with no dot
                // LastIndexOf returns -1 and the whole string is kept.
                clip.State = source.Substring(source.LastIndexOf('.') + 1);
                // Array lengths must be exact multiples of the sample count: 10 times needs 950
                // muscles, 30 motionPositions and 40 motionRotations. The names must match because
                // EnsureRig stores each half under its own name.
                if (!phases.TryGetValue(clip.State, out clip.Phase)
                    || clip.Rate <= 0f
                    || clip.Animation == null
                    || clip.Human == null
                    || clip.Animation.name != clip.Human.name
                    || clip.Animation.duration <= 0f
                    || !clip.Human.enabled
                    || clip.Human.times == null
                    || clip.Human.muscles == null
                    || clip.Human.muscles.Length != clip.Human.times.Length * 95
                    || clip.Human.motionPositions == null
                    || clip.Human.motionPositions.Length != clip.Human.times.Length * 3
                    || clip.Human.motionRotations == null
                    || clip.Human.motionRotations.Length != clip.Human.times.Length * 4)
                {
                    throw new InvalidDataException("Incomplete original airborne clip: " + clip.Key);
                }
                // Add throws on a repeated key or state name, so each state maps to exactly one
                // clip.
                clips.Add(clip.Key, clip);
                states.Add(clip.State, clip);
            }
            // These keys are looked up directly in UpdatePresentation and FindJumpEntrance, so
            // each must exist.
            foreach (string key in new[] { "jumpLocal", "jumpMove", "fall", "landIdle", "landMove" })
            {
                if (!clips.ContainsKey(key))
                {
                    throw new InvalidDataException("Missing original airborne stage: " + key);
                }
            }
            sourceStates = states;
            sourceClips = clips;
        }

        /// <summary>
        /// Order matters: a dead or incomplete body resets and returns false; a skill state resets
        /// and returns true; a grounded body with no stage and no pending jump returns false
        /// without touching the rig. A pending jump is handled before any transition scan.
        /// </summary>
        private bool UpdatePresentation()
        {
            if (!body || !motor || !body.healthComponent || !body.healthComponent.alive)
            {
                ResetPresentation();
                return false;
            }
            if (SkillOwnsAnimation())
            {
                ResetPresentation();
                return true;
            }

            bool grounded = motor.isGrounded;
            bool moving = Moving();
            if (stage == null && !pendingJump && grounded)
            {
                return false;
            }
            if (!EnsureRig())
            {
                return false;
            }
            DeltaController controller = body.GetComponent<DeltaController>();
            // Refreshed every update so the rig follows frenzy changes in the middle of a stage.
            LastFrenzy.SetValue(rig, controller && controller.IsFrenzy);

            if (pendingJump)
            {
                pendingJump = false;
                SourceClip jump = sourceClips[pendingMoving ? "jumpMove" : "jumpLocal"];
                JObject transition = FindJumpEntrance(jump.State);
                Enter(jump, transition);
                return true;
            }
            // Airborne with no stage, such as walking off a ledge, starts in fall.
            if (stage == null)
            {
                Enter(sourceClips["fall"], null);
                return true;
            }
            // Leaving the ground during a landing stage goes back to fall without checking
            // transitions.
            if (!grounded && (stage.Key == "landIdle" || stage.Key == "landMove"))
            {
                Enter(sourceClips["fall"], null);
                return true;
            }

            // Progress through the stage as a fraction: a clip time of 0.3 in a 0.6 second clip
            // gives 0.5.
            float normalized = rig.CurrentClipTime / stage.Animation.duration;
            foreach (JObject transition in stage.Phase["transitions"])
            {
                string destination = (string)transition["destination"];
                string user = (string)transition["user"];
                bool hasClip = sourceStates.TryGetValue(destination, out SourceClip next);
                // These destinations return control to ground animation instead of another
                // airborne clip.
                bool groundExit = destination == "StandBy"
                    || destination == "Run"
                    || destination == "RunAS"
                    || user == "To-StandBy"
                    || user == "To-Run";
                // Skips destinations that are neither a loaded clip nor a ground exit, transitions
                // into the jump clips, which are entered only through pendingJump, and transitions
                // whose conditions fail. Transitions are tried in JSON order and the first that
                // passes wins.
                if ((!hasClip && !groundExit)
                    || (hasClip && (next.Key == "jumpLocal" || next.Key == "jumpMove"))
                    || !Conditions(transition, normalized, grounded, moving, false))
                {
                    continue;
                }
                if (hasClip)
                {
                    Enter(next, transition);
                    return true;
                }
                // Records the blend for ApplyGroundExit and returns false so the caller takes over
                // the rig.
                groundExitBlend = TransitionBlend(transition, stage);
                hasGroundExit = true;
                stage = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks first for a passing transition from the current stage into the jump state with the
        /// jump trigger set, then falls back to landIdle's transitions at time 0. A null result
        /// makes Enter start at offset 0 with no blend.
        /// </summary>
        private JObject FindJumpEntrance(string destination)
        {
            if (stage != null)
            {
                foreach (JObject transition in stage.Phase["transitions"])
                {
                    if ((string)transition["destination"] == destination
                        && Conditions(transition, rig.CurrentClipTime / stage.Animation.duration, motor.isGrounded, pendingMoving, true))
                    {
                        return transition;
                    }
                }
            }
            foreach (JObject transition in sourceClips["landIdle"].Phase["transitions"])
            {
                if ((string)transition["destination"] == destination
                    && Conditions(transition, 0f, motor.isGrounded, pendingMoving, true))
                {
                    return transition;
                }
            }
            return null;
        }

        /// <summary>
        /// Passes only when every condition holds; an empty condition list passes once the exit
        /// time is reached. With exitTime 0.8, a normalized time of 0.75 fails. NormalizedTime
        /// supports mode 3 (greater than) and mode 4 (less than); flags need mode 1 for true or
        /// mode 2 for false. Any other mode or unknown name fails, and JumpNewBS and IsDead always
        /// read false.
        /// </summary>
        private static bool Conditions(JObject transition, float normalized, bool grounded, bool moving, bool jump)
        {
            if ((bool)transition["hasExitTime"] && normalized < (float)transition["exitTime"])
            {
                return false;
            }
            foreach (JObject condition in transition["conditions"])
            {
                string name = (string)condition["name"];
                int mode = (int)condition["mode"];
                float threshold = (float)condition["threshold"];
                bool result;
                if (name == "NormalizedTime")
                {
                    if (mode == 3 && !(normalized > threshold)) return false;
                    if (mode == 4 && !(normalized < threshold)) return false;
                    if (mode == 3 || mode == 4) continue;
                    return false;
                }
                if (name == "IsOnGround") result = grounded;
                else if (name == "IsMove") result = moving;
                else if (name == "JumpNewTrigger") result = jump;
                else if (name == "JumpNewBS" || name == "IsDead") result = false;
                else return false;
                if ((mode == 1 && !result) || (mode == 2 && result) || (mode != 1 && mode != 2))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fixed durations are returned as they are; otherwise the duration is a fraction of the
        /// previous clip's playback length. A duration of 0.25, a previous clip of 0.6 seconds and
        /// rate 1.5 give 0.25 × 0.6 / 1.5 = 0.1. With no previous stage the raw value is used.
        /// </summary>
        private static float TransitionBlend(JObject transition, SourceClip previous)
        {
            if (transition == null)
            {
                return 0f;
            }
            float duration = (float)transition["duration"];
            return !(bool)transition["hasFixedDuration"] && previous != null
                ? duration * previous.Animation.duration / previous.Rate
                : duration;
        }

        private void Enter(SourceClip next, JObject transition)
        {
            // The current pose is copied into the rig's from arrays before the clip changes, so
            // the blend starts from what is on screen now.
            Transform[] nodes = (Transform[])Nodes.GetValue(rig);
            Vector3[] fromPositions = (Vector3[])FromPositions.GetValue(rig);
            Vector3[] fromScales = (Vector3[])FromScales.GetValue(rig);
            Quaternion[] fromRotations = (Quaternion[])FromRotations.GetValue(rig);
            for (int index = 0; index < nodes.Length; index += 1)
            {
                fromPositions[index] = nodes[index].localPosition;
                fromRotations[index] = nodes[index].localRotation;
                fromScales[index] = nodes[index].localScale;
            }

            // Computed before stage is replaced, because TransitionBlend uses the outgoing stage's
            // duration and rate.
            float blend = TransitionBlend(transition, stage);
            // The offset is a fraction of the new clip: 0.2 into a 0.5 second clip starts at 0.1
            // seconds.
            float offset = transition == null ? 0f : (float)transition["offset"] * next.Animation.duration;
            Current.SetValue(rig, next.Animation);
            CurrentKey.SetValue(rig, "run");
            ClipTime.SetValue(rig, offset);
            StartOffset.SetValue(rig, offset);
            PlayRate.SetValue(rig, next.Rate);
            BlendTime.SetValue(rig, 0f);
            BlendDuration.SetValue(rig, blend);
            Looping.SetValue(rig, next.Loop);
            DeltaController controller = body.GetComponent<DeltaController>();
            LastFrenzy.SetValue(rig, controller && controller.IsFrenzy);
            stage = next;
            hasGroundExit = false;
            // Samples at once so the new stage shows this frame, passing 0 while a blend is
            // pending and 1 when there is none.
            Sample.Invoke(rig, new object[] { offset, blend > 0f ? 0f : 1f });
        }
    }
}
