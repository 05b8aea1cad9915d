/*
 * Switches a rig's run and frenzy-run aliases between a normal and a sprint clip named in a JSON
 * file, and keeps the loop phase when one run clip follows another. Select finds or adds this
 * component on the body's rig and returns whether playback should restart. Play wraps
 * DeltaAssets.PlayAnimation, carrying the run phase across and passing charge exits or blends to
 * DeltaChargePlayback. LateUpdate hides an offhand renderer while running or early in a charge
 * release. Both Play and SelectInstance call Load first, because they read the parsed file.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;

namespace FendaVel {
    /// <summary>
    /// Order 1100 makes this LateUpdate run after scripts with a lower execution order in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class DeltaLocomotion : MonoBehaviour {
        private const BindingFlags fields = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Static, so the file is parsed once per process and shared by every instance; it stays
        /// null until Load succeeds.
        /// </summary>
        private static JObject source;
        private DeltaRig rig;
        private DeltaAnimationAliases map;
        private MeshRenderer offhandRenderer;
        private bool selected, previousSprint;

        private static void Load() {
            // If parsing or the checks throw, source stays null and the next call tries again.
            if (source != null) return;
            string path = Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Locomotion", "locomotion.json");
            JObject document = JObject.Parse(File.ReadAllText(path));
            // A mismatch in any of the three fields throws, and the exception leaves Play or
            // SelectInstance.
            if ((int)document["schemaVersion"] != 1 || (string)document["status"] != "SOURCE_CONTROLLER_LOCOMOTION_RECOVERED" || (string)document["parameter"] != "OW_FastRun") throw new InvalidDataException("Original Run/FastRun controller evidence missing.");
            source = document;
        }

        public static bool Select(CharacterBody body, bool moving) {
            if (!body) return false;
            DeltaRig rig = DeltaEffects.GetBodyRig(body);
            if (!rig) return false;
            DeltaLocomotion locomotion = rig.GetComponent<DeltaLocomotion>();
            if (!locomotion) locomotion = rig.gameObject.AddComponent<DeltaLocomotion>();
            return locomotion.SelectInstance(body, moving);
        }

        public static void Play(CharacterBody body, string key, float rate) {
            Load();
            DeltaRig rig = DeltaEffects.GetBodyRig(body);
            float fraction = 0f;
            DeltaAnimationData current = rig ? (DeltaAnimationData)typeof(DeltaRig).GetField("current", fields).GetValue(rig) : null;
            // The phase is kept only when run follows run and the clip playing now is one of the
            // two clips from the file.
            bool loopTransition = rig && key == "run" && rig.CurrentMotionKey == "run" && current != null && (current.name == (string)source["normal"]["clip"] || current.name == (string)source["sprint"]["clip"]);
            bool chargeBlend = rig && (rig.CurrentMotionKey == "charge" || rig.CurrentMotionKey == "chargeRelease");
            float priorRate = rig ? rig.CurrentPlayRate : 1f;
            DeltaChargePlayback.Entrance exitTiming = default(DeltaChargePlayback.Entrance);
            // An exit takes priority over a blend, as the branch after PlayAnimation shows.
            bool chargeExit = rig && DeltaChargePlayback.TryGetExit(rig.CurrentMotionKey, key, out exitTiming);
            // Example: clip time 1.5 over duration 1.0 gives fraction 0.5; a next clip of 0.8
            // seconds then starts at 0.4.
            if (loopTransition) fraction = Mathf.Repeat(rig.CurrentClipTime / current.duration, 1f);
            DeltaAssets.PlayAnimation(body.gameObject, key, rate);
            if (chargeExit) DeltaChargePlayback.ApplyExit(rig, exitTiming, priorRate);
            else if (chargeBlend) DeltaChargePlayback.MapBlendToSourceClock(rig, priorRate);
            if (loopTransition) {
                // Read after PlayAnimation, so this is the newly selected clip, not current.
                DeltaAnimationData next = (DeltaAnimationData)typeof(DeltaRig).GetField("current", fields).GetValue(rig);
                typeof(DeltaRig).GetField("clipTime", fields).SetValue(rig, fraction * next.duration);
                typeof(DeltaRig).GetField("startClipOffset", fields).SetValue(rig, fraction * next.duration);
            }
        }

        private bool SelectInstance(CharacterBody body, bool moving) {
            Load();
            DeltaRig current = DeltaEffects.GetBodyRig(body);
            if (!current) return false;
            // Rebuilt on first use or when the body now has a different rig.
            if (rig != current || map == null) {
                rig = current;
                FieldInfo aliasField = typeof(DeltaRig).GetField("aliases", fields);
                DeltaAnimationAliases original = (DeltaAnimationAliases)aliasField.GetValue(rig);
                map = new DeltaAnimationAliases();
                // Copies every public field into a new aliases object, so edits to run and
                // frenzyRun don't touch the original; array fields still point to the same arrays.
                foreach (FieldInfo field in typeof(DeltaAnimationAliases).GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(map, field.GetValue(original));
                aliasField.SetValue(rig, map);
                var clips = (System.Collections.Generic.Dictionary<string, DeltaAnimationData>)typeof(DeltaRig).GetField("clips", fields).GetValue(rig);
                foreach (string sourceKey in new[] { "normal", "sprint" }) {
                    string clip = (string)source[sourceKey]["clip"];
                    float duration = (float)source[sourceKey]["loopDuration"];
                    DeltaAnimationData existing;
                    if (duration <= 0f || !clips.TryGetValue(clip, out existing)) throw new InvalidDataException("Original locomotion clip unavailable: " + clip);
                    // The entry is replaced with a new record using the file's loopDuration, while
                    // the tracks array is shared with the old one.
                    clips[clip] = new DeltaAnimationData { name = existing.name, sampleRate = existing.sampleRate, duration = duration, tracks = existing.tracks };
                }
                offhandRenderer = null;
                foreach (MeshRenderer renderer in rig.GetComponentsInChildren<MeshRenderer>(true)) if (renderer.name == "DreamSword_Offhand_Part0") { offhandRenderer = renderer; break; }
                if (!offhandRenderer) throw new InvalidDataException("Original AF01 frenzy offhand renderer missing.");
                // Clearing selected makes the next return value report a restart.
                selected = false;
            }
            bool sprint = moving && body.isSprinting;
            // True on the first call after a rebuild or whenever sprint changes.
            bool playbackRestart = !selected || sprint != previousSprint;
            string runClip = (string)source[sprint ? "sprint" : "normal"]["clip"];
            map.run = runClip;
            map.frenzyRun = runClip;
            previousSprint = sprint;
            selected = true;
            return playbackRestart;
        }

        private void LateUpdate() {
            // Without a rig, selection is tried through this object's CharacterModel, with moving
            // false.
            if (!rig) { CharacterModel model = GetComponent<CharacterModel>(); if (model && model.body) SelectInstance(model.body, false); }
            if (!rig) return;
            // True only before the first event time in the chargeRelease plan.
            bool chargePreparation = rig.CurrentMotionKey == "chargeRelease" && rig.CurrentClipTime < DeltaCombatData.Plan("chargeRelease").events[0].clipSeconds;
            if (rig.CurrentMotionKey != "run" && !chargePreparation) return;
            if (offhandRenderer && offhandRenderer.gameObject.activeSelf) offhandRenderer.gameObject.SetActive(false);
        }
    }
}
