/*
 * Picks a character's run clip between normal and sprint entries read once from a JSON file beside
 * the plugin assembly, and keeps the run phase when the clip switches. It hides an off-hand sword
 * renderer while running. It also keeps private copies of character materials, reapplies them
 * before rendering and switches rendering off while cloaked. Finally, it tests a melee cone or
 * circle against a target's hurt boxes. DeltaLocomotion reaches into DeltaRig's private fields
 * ("aliases", "clips", "current", "clipTime", "startClipOffset") by reflection. DeltaMaterialGuard
 * shares one static renderer-to-entry index across every guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.Audio;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace FendaVel {
    /// <summary>
    /// The execution order value makes this LateUpdate run after components with a lower order, so
    /// hiding the off-hand renderer comes after their updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class DeltaLocomotion : MonoBehaviour {
        static readonly System.Reflection.BindingFlags fields = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// The parsed JSON is shared by all instances. It stays null until Load succeeds, so a
        /// failed load is retried on the next call.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject source;
        DeltaRig rig;
        DeltaAnimationAliases map;
        UnityEngine.MeshRenderer offhandRenderer;
        bool selected, previousSprint;
        static void Load() {
            if (source != null) return;
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Locomotion", "locomotion.json");
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            // If any header value does not match, Load throws InvalidDataException before
            // assigning source, and every caller's operation fails with it.
            if ((int)json["schemaVersion"] != 1 || (string)json["status"] != "SOURCE_CONTROLLER_LOCOMOTION_RECOVERED" || (string)json["parameter"] != "OW_FastRun") throw new System.IO.InvalidDataException("Original Run/FastRun controller evidence missing.");
            source = json;
        }
        /// <summary>
        /// Attaches a DeltaLocomotion to the rig's object the first time it is used, then delegates
        /// to it. Returns false when there is no body or no rig, otherwise whether the run choice
        /// changed.
        /// </summary>
        public static bool Select(RoR2.CharacterBody body, bool moving) {
            if (!body) return false;
            DeltaRig rig = DeltaEffects.GetBodyRig(body);
            if (!rig) return false;
            DeltaLocomotion locomotion = rig.GetComponent<DeltaLocomotion>();
            if (!locomotion) locomotion = rig.gameObject.AddComponent<DeltaLocomotion>();
            return locomotion.SelectInstance(body, moving);
        }
        public static void Play(RoR2.CharacterBody body, string key, float rate) {
            Load();
            DeltaRig rig = DeltaEffects.GetBodyRig(body);
            float syncedRun = 0f;
            DeltaAnimationData currentRun = rig
                ? (DeltaAnimationData)typeof(DeltaRig).GetField("current", fields).GetValue(rig)
                : null;
            // A run-to-run blend only applies when the rig is already playing "run" and its
            // current clip is one of the two clips named in the JSON, so the phase can carry over
            // between them.
            bool fastRunBlend = rig && key == "run" && rig.CurrentMotionKey == "run" &&
                currentRun != null && (currentRun.name == (string)source["normal"]["clip"] ||
                currentRun.name == (string)source["sprint"]["clip"]);
            bool chargeBlend = rig && (rig.CurrentMotionKey == "charge" ||
                rig.CurrentMotionKey == "chargeRelease");
            // Read before PlayAnimation, so this is the rate in effect before the switch.
            float sourcePlayRate = rig ? rig.CurrentPlayRate : 1f;
            DeltaChargePlayback.Entrance chargeExit = default;
            // A matching charge exit takes precedence over the generic charge blend at the else
            // branch.
            bool hasChargeExit = rig && DeltaChargePlayback.TryGetExit(
                rig.CurrentMotionKey, key, out chargeExit);
            // Phase is a fraction of one loop. For example, a clip time of 1.5 s on a 1.0 s clip
            // gives Repeat(1.5, 1) = 0.5.
            if (fastRunBlend) syncedRun = Mathf.Repeat(rig.CurrentClipTime / currentRun.duration, 1f);
            DeltaAssets.PlayAnimation(body.gameObject, key, rate);
            if (hasChargeExit) DeltaChargePlayback.ApplyExit(rig, chargeExit, sourcePlayRate);
            else if (chargeBlend) DeltaChargePlayback.MapBlendToSourceClock(
                rig, sourcePlayRate);
            // The clip read here is the newly selected one and may have a different loop duration.
            // A phase of 0.5 on a 0.8 s clip sets both clip time and start offset to 0.4 s.
            if (fastRunBlend) {
                DeltaAnimationData selected = (DeltaAnimationData)typeof(DeltaRig).GetField("current", fields).GetValue(rig);
                typeof(DeltaRig).GetField("clipTime", fields).SetValue(rig, syncedRun * selected.duration);
                typeof(DeltaRig).GetField("startClipOffset", fields).SetValue(rig, syncedRun * selected.duration);
            }
        }
        /// <summary>
        /// Runs the one-time setup whenever the rig changes. It gives the rig its own shallow copy
        /// of the alias table and rebuilds the two run clips with the JSON loop durations. It then
        /// points run and frenzyRun at the normal or sprint clip, and returns true on the first
        /// selection or when sprint state flips.
        /// </summary>
        bool SelectInstance(RoR2.CharacterBody body, bool moving) {
            Load();
            DeltaRig candidate = DeltaEffects.GetBodyRig(body);
            if (!candidate) return false;
            if (rig != candidate || map == null) {
                rig = candidate;
                System.Reflection.FieldInfo aliasField = typeof(DeltaRig).GetField("aliases", fields);
                DeltaAnimationAliases original = (DeltaAnimationAliases)aliasField.GetValue(rig);
                map = new DeltaAnimationAliases();
                // Copies every public instance field, so edits to run and frenzyRun below do not
                // touch the alias object the rig held before.
                foreach (System.Reflection.FieldInfo field in typeof(DeltaAnimationAliases).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) field.SetValue(map, field.GetValue(original));
                aliasField.SetValue(rig, map);
                System.Collections.Generic.Dictionary<string, DeltaAnimationData> clips = (System.Collections.Generic.Dictionary<string, DeltaAnimationData>)typeof(DeltaRig).GetField("clips", fields).GetValue(rig);
                foreach (string sourceKey in new[] { "normal", "sprint" }) {
                    string clipName = (string)source[sourceKey]["clip"];
                    float seconds = (float)source[sourceKey]["loopDuration"];
                    DeltaAnimationData existing;
                    // A non-positive loop duration or a clip missing from the rig's table throws
                    // instead of selecting a broken loop.
                    if (seconds <= 0 || !clips.TryGetValue(clipName, out existing)) throw new System.IO.InvalidDataException("Original locomotion clip unavailable: " + clipName);
                    // The new clip data shares the old tracks and sample rate; only duration
                    // changes, which sets how long one loop lasts.
                    clips[clipName] = new DeltaAnimationData { name = existing.name, sampleRate = existing.sampleRate, duration = seconds, tracks = existing.tracks };
                }
                offhandRenderer = null;
                // Inactive children are searched too, and the first MeshRenderer with this exact
                // name wins.
                foreach (UnityEngine.MeshRenderer renderer in candidate.GetComponentsInChildren<UnityEngine.MeshRenderer>(true)) if (renderer.name == "DreamSword_Offhand_Part0") { offhandRenderer = renderer; break; }
                if (!offhandRenderer) throw new System.IO.InvalidDataException("Original AF01 frenzy offhand renderer missing.");
                // Clearing selected makes the next return value true, so callers replay the run
                // after setup.
                selected = false;
            }
            // Sprint counts only while moving, so a standing sprinting body stays on the normal
            // clip.
            bool sprint = moving && body.isSprinting;
            bool changed = !selected || sprint != previousSprint;
            string key = (string)source[sprint ? "sprint" : "normal"]["clip"];
            map.run = key;
            map.frenzyRun = key;
            previousSprint = sprint;
            selected = true;
            return changed;
        }
        /// <summary>
        /// Sets itself up from the CharacterModel if no rig is known yet, treating the body as not
        /// moving. While running, or during chargeRelease before its first event time, it
        /// deactivates the off-hand renderer. This method never reactivates it.
        /// </summary>
        void LateUpdate() {
            if (!rig) {
                RoR2.CharacterModel model = GetComponent<RoR2.CharacterModel>();
                if (model && model.body) SelectInstance(model.body, false);
            }
            if (!rig) return;
            // The first event time of the chargeRelease plan marks the end of the part where the
            // off-hand stays hidden.
            bool chargeOutro = rig.CurrentMotionKey == "chargeRelease" && rig.CurrentClipTime < DeltaCombatData.Plan("chargeRelease").events[0].clipSeconds;
            if (rig.CurrentMotionKey != "run" && !chargeOutro) return;
            if (offhandRenderer && offhandRenderer.gameObject.activeSelf) offhandRenderer.gameObject.SetActive(false);
        }
    }

    public sealed class DeltaMaterialGuard : MonoBehaviour {
        /// <summary>
        /// Per-renderer state. Baseline is a private copy of the template, and Visible is a copy of
        /// Baseline that is reset from it on every restore. The one-element arrays are reused for
        /// sharedMaterials assignments.
        /// </summary>
        sealed class Entry {
            internal DeltaMaterialGuard Guard;
            internal UnityEngine.Renderer Renderer;
            internal UnityEngine.Material Template;
            internal UnityEngine.Material Baseline;
            internal UnityEngine.Material Visible;
            internal UnityEngine.Material[] VisibleArray;
            internal UnityEngine.Material[] TemplateArray;
            internal int CachedSlotCount;
            internal bool OwnsCloakSuppression;
            internal bool PreviousForceRenderingOff;
        }

        /// <summary>
        /// Shared by all guards. An entry whose guard is gone or disposing is replaced by the next
        /// Protect call for that renderer.
        /// </summary>
        static readonly Dictionary<UnityEngine.Renderer, Entry> index = new Dictionary<UnityEngine.Renderer, Entry>();
        readonly List<Entry> entries = new List<Entry>(11);
        /// <summary>
        /// Reused buffer for GetSharedMaterials. It is cleared after each use so it never holds
        /// materials between calls.
        /// </summary>
        readonly List<UnityEngine.Material> materialScratch = new List<UnityEngine.Material>(8);
        RoR2.CharacterModel owner;
        bool disposing;

        /// <summary>
        /// Returns the template unchanged unless the owner has a DeltaRig, the template's shader
        /// name has the required prefix and the renderer sits under the owner. Otherwise it creates
        /// or reuses the renderer's entry, resets Visible from Baseline, applies cloak state and
        /// returns Visible.
        /// </summary>
        internal static UnityEngine.Material Protect(RoR2.CharacterModel owner,
                                                     UnityEngine.Renderer renderer,
                                                     UnityEngine.Material template) {
            if (!owner || !renderer || !template || !template.shader ||
                !template.shader.name.StartsWith("miHoYo/", StringComparison.Ordinal) ||
                !owner.GetComponent<DeltaRig>()) return template;
            if (!index.TryGetValue(renderer, out Entry entry) ||
                !entry.Guard || entry.Guard.disposing) {
                if (!renderer.transform.IsChildOf(owner.transform)) return template;
                DeltaMaterialGuard guard = owner.GetComponent<DeltaMaterialGuard>();
                if (!guard) guard = owner.gameObject.AddComponent<DeltaMaterialGuard>();
                guard.owner = owner;
                entry = guard.CreateEntry(renderer, template);
                index[renderer] = entry;
            }
            RestoreVisible(entry);
            UpdateCloakSuppression(entry);
            return entry.Visible;
        }

        /// <summary>
        /// Entries are added only after both copies exist; on any failure the partial copies are
        /// destroyed and the exception rethrown. HideAndDontSave copies are not unloaded
        /// automatically, so they are destroyed in OnDestroy.
        /// </summary>
        Entry CreateEntry(UnityEngine.Renderer renderer, UnityEngine.Material template) {
            UnityEngine.Material baseline = null;
            UnityEngine.Material visible = null;
            try {
                baseline = new UnityEngine.Material(template);
                baseline.name = template.name + " (Delta private baseline)";
                baseline.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                baseline.renderQueue = template.renderQueue;
                visible = new UnityEngine.Material(baseline);
                visible.name = template.name + " (Delta locked visible)";
                visible.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                Entry entry = new Entry { Guard = this, Renderer = renderer,
                    Template = template, Baseline = baseline, Visible = visible,
                    VisibleArray = new[] { visible },
                    TemplateArray = new[] { template } };
                entries.Add(entry);
                return entry;
            } catch {
                if (visible) UnityEngine.Object.Destroy(visible);
                if (baseline) UnityEngine.Object.Destroy(baseline);
                throw;
            }
        }

        /// <summary>
        /// Returns false for renderers with no live entry, guard or owner, so the caller can tell
        /// whether the private material was applied.
        /// </summary>
        internal static bool BeforeCamera(UnityEngine.Renderer renderer) {
            if (!renderer || !index.TryGetValue(renderer, out Entry entry) ||
                !entry.Guard || entry.Guard.disposing || !entry.Guard.owner) return false;
            entry.Guard.RestoreAndClear(entry);
            return true;
        }

        /// <summary>
        /// Reapplies every entry of the owner's guard, skips destroyed renderers and asks the
        /// render bridge to refresh each one.
        /// </summary>
        internal static void AfterNativeMaterials(RoR2.CharacterModel owner) {
            if (!owner) return;
            DeltaMaterialGuard guard = owner.GetComponent<DeltaMaterialGuard>();
            if (!guard || guard.disposing) return;
            foreach (Entry entry in guard.entries) {
                if (!entry.Renderer) continue;
                guard.RestoreAndClear(entry);
                DeltaRenderBridge.RefreshInvalidated(entry.Renderer);
            }
        }

        /// <summary>
        /// Clears the whole-renderer property block and the per-slot block for every slot found,
        /// then collapses the renderer to the single Visible slot. A renderer with three slots has
        /// three per-slot blocks cleared and ends with one material. Assignment is skipped when the
        /// renderer already holds exactly Visible.
        /// </summary>
        void RestoreAndClear(Entry entry) {
            UnityEngine.Renderer renderer = entry.Renderer;
            RestoreVisible(entry);
            renderer.GetSharedMaterials(materialScratch);
            entry.CachedSlotCount = materialScratch.Count;
            bool alreadyReplaced = entry.CachedSlotCount == 1 && materialScratch[0] == entry.Visible;
            materialScratch.Clear();
            DeltaRenderBridge.Invalidate(renderer);
            renderer.SetPropertyBlock((UnityEngine.MaterialPropertyBlock)null);
            for (int i = 0; i < entry.CachedSlotCount; i++)
                renderer.SetPropertyBlock((UnityEngine.MaterialPropertyBlock)null, i);
            if (!alreadyReplaced) renderer.sharedMaterials = entry.VisibleArray;
            UpdateCloakSuppression(entry);
        }

        /// <summary>
        /// A destroyed Baseline cannot be recovered, so this throws. A destroyed Visible is
        /// forgotten, rebuilt from Baseline and written back into VisibleArray. Shader, properties
        /// and render queue are then copied every call, overwriting any change made to Visible
        /// since the last restore.
        /// </summary>
        static void RestoreVisible(Entry entry) {
            if (!entry.Baseline)
                throw new InvalidOperationException("Delta private material baseline was destroyed.");
            if (!entry.Visible) {
                UnityEngine.Material stale = entry.Visible;
                DeltaBodyRendering.ForgetSurface(stale);
                entry.Visible = new UnityEngine.Material(entry.Baseline);
                entry.Visible.name = entry.Template.name + " (Delta locked visible)";
                entry.Visible.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                entry.VisibleArray[0] = entry.Visible;
            }
            if (entry.Visible.shader != entry.Baseline.shader)
                entry.Visible.shader = entry.Baseline.shader;
            entry.Visible.CopyPropertiesFromMaterial(entry.Baseline);
            entry.Visible.renderQueue = entry.Baseline.renderQueue;
        }

        /// <summary>
        /// The renderer's own forceRenderingOff is recorded only when cloaking starts, and restored
        /// once it ends. OwnsCloakSuppression keeps a later cloaked call from recording this
        /// method's own true as the value to restore.
        /// </summary>
        static void UpdateCloakSuppression(Entry entry) {
            UnityEngine.Renderer renderer = entry.Renderer;
            if (!renderer || !entry.Guard.owner) return;
            bool cloaked = entry.Guard.owner.visibility == VisibilityLevel.Cloaked;
            if (cloaked) {
                if (!entry.OwnsCloakSuppression) {
                    entry.PreviousForceRenderingOff = renderer.forceRenderingOff;
                    entry.OwnsCloakSuppression = true;
                }
                renderer.forceRenderingOff = true;
                return;
            }
            if (entry.OwnsCloakSuppression) {
                renderer.forceRenderingOff = entry.PreviousForceRenderingOff;
                entry.OwnsCloakSuppression = false;
            }
        }

        /// <summary>
        /// Setting disposing first makes the static entry points ignore this guard from here on.
        /// Index entries are removed only if they still point at this guard's entry.
        /// </summary>
        void OnDestroy() {
            disposing = true;
            foreach (Entry entry in entries) {
                if ((object)entry.Renderer != null &&
                    index.TryGetValue(entry.Renderer, out Entry current) &&
                    ReferenceEquals(current, entry)) index.Remove(entry.Renderer);
                if (entry.Renderer) {
                    DeltaRenderBridge.Invalidate(entry.Renderer);
                    if (entry.OwnsCloakSuppression)
                        entry.Renderer.forceRenderingOff = entry.PreviousForceRenderingOff;
                    // The template is put back only if some slot still holds Visible or Baseline,
                    // so materials assigned by other code are left alone.
                    entry.Renderer.GetSharedMaterials(materialScratch);
                    bool usesDeltaMaterial = false;
                    foreach (UnityEngine.Material material in materialScratch) {
                        if (material == entry.Visible || material == entry.Baseline) {
                            usesDeltaMaterial = true;
                            break;
                        }
                    }
                    materialScratch.Clear();
                    if (usesDeltaMaterial && entry.Template)
                        entry.Renderer.sharedMaterials = entry.TemplateArray;
                }
                // Both private copies are forgotten and destroyed even when the renderer itself is
                // already gone.
                DeltaBodyRendering.ForgetSurface(entry.Visible);
                DeltaBodyRendering.ForgetSurface(entry.Baseline);
                if (entry.Visible) UnityEngine.Object.Destroy(entry.Visible);
                if (entry.Baseline) UnityEngine.Object.Destroy(entry.Baseline);
            }
            entries.Clear();
            materialScratch.Clear();
            owner = null;
        }
    }
    
    public static class DeltaMeleeGeometry {
        /// <summary>
        /// Returns true if any hurt box of a live target is within range and inside the cone. With
        /// a unit forward, cosine is the cosine of the half-angle, so a 90 degree cone passes
        /// 0.707. A non-null but empty hurt-box array yields false rather than falling back to
        /// mainHurtBox.
        /// </summary>
        public static bool Intersects(HealthComponent target, Vector3 origin, Vector3 forward,
                                      float range, float cosine, bool fullCircle = false) {
            if (!target || !target.body || !target.alive) return false;
            HurtBoxGroup group = target.body.hurtBoxGroup;
            if (group && group.hurtBoxes != null) {
                foreach (HurtBox box in group.hurtBoxes)
                    if (IntersectsHurtBox(box, target, origin, forward, range, cosine,
                                          fullCircle)) return true;
                return false;
            }
            return IntersectsHurtBox(target.body.mainHurtBox, target, origin, forward,
                                     range, cosine, fullCircle);
        }
        static bool IntersectsHurtBox(HurtBox hurtBox, HealthComponent target, Vector3 origin,
                                      Vector3 forward, float range, float cosine,
                                      bool fullCircle) {
            // Only hurt boxes that are enabled, active and belong to this target count, so one
            // shared by another health component is ignored.
            if (!hurtBox || !hurtBox.enabled || !hurtBox.gameObject.activeInHierarchy ||
                hurtBox.healthComponent != target) return false;
            Collider collider = hurtBox.collider;
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
                return false;
            // The vector runs from the origin to the collider's nearest point, so large targets
            // are reached by their surface. A range of 3 compares the squared length against 9.
            Vector3 offset = collider.ClosestPoint(origin) - origin;
            if (offset.sqrMagnitude > range * range) return false;
            if (fullCircle) return true;
            // Anything within 0.5 units, squared 0.25, counts as hit in any direction.
            if (offset.sqrMagnitude < 0.25f) return true;
            // The angle is tested in the horizontal plane. A point within 0.1 units horizontally,
            // such as one straight above the origin, counts as hit.
            offset.y = 0;
            return offset.sqrMagnitude < 0.01f || Vector3.Dot(forward, offset.normalized) >= cosine;
        }
    }
}
