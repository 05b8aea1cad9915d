/*
 * Loads a particle-effect collection from JSON manifests and asset files in an Effects folder,
 * rebuilds it as inactive Unity prefabs, and plays those prefabs on RoR2 character bodies. Load
 * validates several companion documents, loads a hash-checked shader bundle, then builds textures,
 * meshes, materials and particle prefabs in that order, because each step looks up the caches
 * filled by the one before. Play spawns mapped prefabs at the body's rig attachments right away.
 * TryPlay instead queues a cue timeline that AdvanceSlashTimeline releases as the rig's clip time
 * passes each cue. All state is static, and playback errors are caught and logged once.
 */
using BepInEx;
using Newtonsoft.Json.Linq;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FendaVel {
  /// <summary>
  /// Static registry and player for the rebuilt effects. Every public play method calls Load
  /// lazily, so callers need not load first, but they pay the full parse cost on the first call.
  /// </summary>
  public static class DeltaEffects {
    /// <summary>
    /// The parsed effects.json and the folder holding it and its companion JSON, texture and
    /// Shaders files.
    /// </summary>
    private static JObject document; private static string directory;
    /// <summary>
    /// Inactive, scene-persistent parent of every built prefab. loaded becomes true only after
    /// every validation in Load passes.
    /// </summary>
    private static GameObject holder; private static bool loaded, exactShaders, sourceGammaSampling;
    /// <summary>
    /// The shader bundle is loaded at most once, because LoadSourceShaders returns early once it is
    /// set. Each reported flag limits its category of error to one log entry.
    /// </summary>
    private static AssetBundle shaderBundle; private static bool reportedPlaybackFailure, reportedHairFailure;
    /// <summary>
    /// Shaders keyed by manifest shader id. BuildMaterial resolves a material's shaderId through
    /// this table.
    /// </summary>
    private static readonly Dictionary<string, Shader> sourceShaders = new Dictionary<string, Shader>();
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    /// <summary>
    /// Prefab name to rig attachment key. Prefabs missing from this table pass a null key to
    /// DeltaRig.GetSourceAttachment.
    /// </summary>
    private static readonly Dictionary<string, string> followKeys = new Dictionary<string, string>();
    /// <summary>
    /// Renderer bindings keyed "prefabName/nodeId". They supply the render and sort modes, and Load
    /// requires one binding per built particle system.
    /// </summary>
    private static readonly Dictionary<string, JObject> rendererFields = new Dictionary<string, JObject>();
    /// <summary>
    /// Spawned instances per body, so Clear can destroy them early. Dead entries are pruned each
    /// time a new instance is added.
    /// </summary>
    private static readonly Dictionary<CharacterBody, List<GameObject>> active = new Dictionary<CharacterBody, List<GameObject>>();
    /// <summary>
    /// Cue arrays per action key, sorted by clip time because Load rejects decreasing times.
    /// </summary>
    private static readonly Dictionary<string, SlashCue[]> slashCues = new Dictionary<string, SlashCue[]>();
    /// <summary>
    /// At most one queued timeline per body. A new TryPlay for the same body replaces it and
    /// restarts at cue zero.
    /// </summary>
    private static readonly Dictionary<CharacterBody, SlashPending> pendingSlashes =
      new Dictionary<CharacterBody, SlashPending>();
    /// <summary>
    /// Set by CreateDreamBonusDefinition. SpawnDreamBonus refuses to run until it exists.
    /// </summary>
    private static GameObject dreamBonusPrefab;
    public static bool Ready => loaded;
    public static bool ExactShaders => exactShaders;
    public static bool SourceGammaSampling => sourceGammaSampling;
    public static int PrefabCount => prefabs.Count;
    /// <summary>
    /// Number of ParticleSystem components created by BuildPrefab during the current Load.
    /// </summary>
    public static int ParticleCount { get; private set; }
    /// <summary>
    /// Counts particle systems whose rotation signs ApplySourceMeshTransformOrder flipped for
    /// mirrored mesh scale.
    /// </summary>
    public static int MeshTransformCompatibilityCount { get; private set; }

    /// <summary>
    /// Overrides the folder Load uses. This must happen before the first successful Load, because a
    /// loaded collection is never reloaded.
    /// </summary>
    public static void Configure(string assetsDirectory) =>
      directory = Path.Combine(assetsDirectory, "Effects");

    /// <summary>
    /// Returns false when the manifest is missing or the shader bundle is not exact, and throws on
    /// any inconsistent data. After it returns true once, later calls return immediately.
    /// </summary>
    public static bool Load() {
      if (Ready) return true;
      // With no configured folder, this falls back to Assets/Effects beside the executing plugin
      // assembly.
      if (string.IsNullOrEmpty(directory)) directory = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly
        .GetExecutingAssembly().Location), "Assets", "Effects");
      string manifest = Path.Combine(directory, "effects.json");
      // A missing effects.json is a soft failure, so play methods simply do nothing. The other
      // JSON files are required and throw if absent.
      if (!File.Exists(manifest)) return false;
      // Discards any partial build from an earlier failed attempt. sourceShaders and the shader
      // bundle are kept, because the bundle loads only once.
      if (holder) UnityEngine.Object.Destroy(holder);
      prefabs.Clear(); materials.Clear(); textures.Clear(); meshes.Clear();
      ParticleCount = 0; MeshTransformCompatibilityCount = 0;
      document = JObject.Parse(File.ReadAllText(manifest));
      // This document must report the expected status and gamma as the source color space, or the
      // whole load is rejected.
      var compatibility = JObject.Parse(File.ReadAllText(Path.Combine(directory,
        "source-rendering-compatibility.json")));
      if (S(compatibility["status"]) != "ORIGINAL_GAMMA_SAMPLING_RECOVERED" ||
          I(compatibility["sourceActiveColorSpace"]) != (int)ColorSpace.Gamma)
        throw new InvalidDataException("Original FX project color space evidence is unavailable.");
      // Always true past the gate above. It makes every texture non-sRGB and lets ParticleColor
      // convert custom-data colors when the project renders in linear space.
      sourceGammaSampling = true;
      var recovery = JObject.Parse(File.ReadAllText(Path.Combine(directory,
        "renderer-field-recovery.json")));
      // Renderer bindings must carry the expected status string. A duplicate prefab/node key
      // aborts the load rather than letting one binding silently win.
      if (S(recovery["status"]) != "SOURCE_RENDERER_FIELDS_RECOVERED")
        throw new InvalidDataException("Original BH3 particle renderer fields were not independently recovered.");
      rendererFields.Clear();
      foreach (JObject binding in recovery["bindings"]) {
        string key = S(binding["prefabName"]) + "/" + S(binding["nodeId"]);
        if (rendererFields.ContainsKey(key))
          throw new InvalidDataException("Duplicate source renderer binding: " + key);
        rendererFields[key] = binding;
      }
      // Shaders must load before any material is built. Without an exact shader set, Load stops
      // here and leaves loaded false, so the next call retries.
      LoadSourceShaders();
      if (!exactShaders) return false;
      followKeys.Clear();
      string followDocumentPath = Path.Combine(directory, "follow-bindings.json");
      var followDocument = JObject.Parse(File.ReadAllText(followDocumentPath));
      // A binding with an empty followKey is ignored. The same prefab listed twice is allowed only
      // if both entries name the same key.
      foreach (JObject binding in followDocument["bindings"]) {
        string key = S(binding["followKey"]);
        if (string.IsNullOrEmpty(key)) continue;
        string prefab = S(binding["prefabName"]);
        if (followKeys.TryGetValue(prefab, out string previous) && previous != key)
          throw new InvalidDataException("Conflicting original effect follow keys for " + prefab);
        followKeys[prefab] = key;
      }
      // The holder stays inactive, so the prefabs built under it never awake, simulate or render.
      // Only instantiated copies placed elsewhere run.
      holder = new GameObject("DeltaOriginalEffectsSource");
      holder.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(holder);
      foreach (JObject texture in document["textures"]) {
        // Texture2D's last argument is the linear flag. Because sourceGammaSampling is true here,
        // every texture skips sRGB decoding. The 2×2 size is replaced by LoadImage.
        var loadedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false,
          sourceGammaSampling || I(texture["colorSpace"]) == (int)ColorSpace.Gamma);
        // LoadImage decodes the file's PNG or JPG bytes and resizes the texture. A false result
        // aborts the whole load.
        if (!ImageConversion.LoadImage(loadedTexture, File.ReadAllBytes(Path.Combine(directory,
          S(texture["file"])))))
          throw new InvalidDataException("Original effect texture could not be loaded");
        loadedTexture.name = S(texture["name"]);
        // Optional sampler settings. Their integer fields are cast straight to Unity enums, and a
        // missing field reads as 0.
        var source = texture["settings"] as JObject;
        if (source != null) {
          loadedTexture.wrapModeU = (TextureWrapMode)I(source["m_WrapU"]);
          loadedTexture.wrapModeV = (TextureWrapMode)I(source["m_WrapV"]);
          loadedTexture.wrapModeW = (TextureWrapMode)I(source["m_WrapW"]);
          loadedTexture.filterMode = (FilterMode)I(source["m_FilterMode"]);
          loadedTexture.anisoLevel = I(source["m_Aniso"]);
          loadedTexture.mipMapBias = F(source["m_MipBias"]);
        }
        // Textures are keyed by manifest id, which BuildMaterial looks up. A repeated id
        // overwrites the earlier texture.
        textures[S(texture["id"])] = loadedTexture;
      }
      // Meshes and materials must exist before prefabs, because ApplyRenderer throws when a
      // referenced id is absent from either cache.
      foreach (JObject mesh in document["meshes"]) meshes[S(mesh["id"])] = BuildMesh(mesh);
      foreach (JObject material in document["materials"]) materials[S(material["id"])] = BuildMaterial(material);
      foreach (JObject prefab in document["prefabs"]) BuildPrefab(prefab);
      string timelineDocumentPath = Path.Combine(directory, "slash-timeline.json");
      var timelineDocument = JObject.Parse(File.ReadAllText(timelineDocumentPath));
      // The timeline is accepted only with schema 1, the expected status, and
      // sourceEffectEventsRecovered false or missing.
      if (I(timelineDocument["schemaVersion"]) != 1 ||
          S(timelineDocument["status"]) != "MOTION_PHASE_RECONSTRUCTED_TIMELINE" ||
          B(timelineDocument["sourceEffectEventsRecovered"]))
        throw new InvalidDataException("Audited slash playback timeline unavailable.");
      slashCues.Clear();
      foreach (JObject action in timelineDocument["actions"]) {
        string key = S(action["key"]);
        if (slashCues.ContainsKey(key)) throw new InvalidDataException("Duplicate slash timeline key.");
        var cues = new List<SlashCue>();
        // Starts below zero so the first cue may sit at 0. Each later cue must be at or after the
        // one before it.
        float previousCue = -1f;
        foreach (JObject cue in action["cues"]) {
          string prefab = S(cue["prefabName"]); float clip = F(cue["clipSeconds"]);
          // Rejects unknown prefabs and times outside 0–4 seconds or non-finite. For example, cues
          // at 0.1, 0.1, 0.3 pass, but 0.3 followed by 0.2 throws.
          if (!prefabs.ContainsKey(prefab) || float.IsNaN(clip) || float.IsInfinity(clip) ||
              clip < previousCue || clip < 0f || clip > 4f)
            throw new InvalidDataException("Invalid original slash prefab/timing cue.");
          cues.Add(new SlashCue { Prefab = prefab, ClipSeconds = clip });
          previousCue = clip;
        }
        // An action with no cues would never advance or complete, so it is rejected.
        if (cues.Count == 0) throw new InvalidDataException("Empty slash timeline.");
        slashCues[key] = cues.ToArray();
      }
      string[] requiredActions = {
        "attack1", "attack2", "attack3", "attack4", "attack5", "attack6",
        "frenzy1", "frenzy2", "frenzy3", "counter", "counterAuto", "chargeRelease"
      };
      // Exactly these twelve action keys must be present. An extra key fails the count check, and
      // a missing one fails the Any check.
      if (slashCues.Count != requiredActions.Length ||
          requiredActions.Any(key => !slashCues.ContainsKey(key)))
        throw new InvalidDataException("Source-clock effect timeline must cover normal, frenzy, counter and charge phases.");
      // Every particle system built by BuildPrefab must have had a renderer binding, with no spare
      // bindings, or the count differs.
      if (rendererFields.Count != ParticleCount)
        throw new InvalidDataException("Source renderer recovery must cover every original particle node.");
      // Only now do Ready and the play methods treat the collection as usable.
      loaded = true;
      UnityEngine.Debug.Log("Delta original FX: " + PrefabCount + " source prefabs / " +
        ParticleCount + " particle systems; original shader collections restored=" + ExactShaders);
      return true;
    }

    /// <summary>
    /// Immediate playback with no warm-up or offset. It bypasses any cue timeline the key may have.
    /// </summary>
    public static void Play(CharacterBody body, string key, float speed) =>
      PlayAtClipPhase(body, key, speed, 0f, Vector3.zero);

    /// <summary>
    /// Spawns every prefab the key maps to. warmupClipSeconds pre-simulates a cue that fired late,
    /// and emissionPositionDelta shifts the instance to where the body was at the cue time.
    /// </summary>
    private static void PlayAtClipPhase(CharacterBody body, string key, float speed,
      float warmupClipSeconds, Vector3 emissionPositionDelta) {
      if (!body || !Load()) return;
      // Two keys share the visuals of another key. TryPlay still looks up "counterAuto" in
      // slashCues before this remap.
      if (key == "dodgeBackward") key = "dodge";
      if (key == "counterAuto") key = "counter";
      // Prefab names missing from the built set are skipped silently. By contrast, a missing
      // attachment throws.
      foreach (string prefabName in Aliases(key)) {
      if (!prefabs.TryGetValue(prefabName, out GameObject prefab)) continue;
      DeltaRig currentRig = GetBodyRig(body);
      // Throws when the rig or attachment is missing. Within TryPlay and AdvanceSlashTimeline that
      // exception is caught and reported.
      GameObject instance = Spawn(prefab, Attachment(currentRig, prefabName));
      // The offset is applied after recording the attachment-relative position and undone after
      // warm-up and Play. World-space particles emitted meanwhile keep the shifted start.
      Vector3 sourceRelativePosition = instance.transform.localPosition;
      instance.transform.position += emissionPositionDelta;
      var identity = instance.AddComponent<DeltaOriginalEffectInstance>();
      identity.SourceName = prefab.name;
      // Records the rig's motion, clip time and per-frame clip step at spawn time for the
      // DeltaOriginalEffectInstance component.
      identity.SourceMotionKeyOnSpawn = currentRig.CurrentMotionKey;
      identity.SourceClipTimeOnSpawn = currentRig.CurrentClipTime;
      identity.SourceClipStepOnSpawn = Time.deltaTime * currentRig.CurrentPlayRate;
      identity.SourceFrameOnSpawn = Time.frameCount;
      identity.SourceWarmupClipSeconds = warmupClipSeconds;
      instance.SetActive(true);
      // Activation happens before the follow component and render registration, so those see a
      // live object.
      DeltaWeaponEffectFollow.Attach(instance, prefab.name);
      foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
        DeltaRenderBridge.Register(renderer);
      float duration = 0f;
      foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true)) {
        ParticleSystem.MainModule main = particle.main;
        // Playback speed multiplies each system's own simulation speed. It is floored at 0.01, so
        // a zero or negative speed cannot stop or reverse playback.
        main.simulationSpeed *= Mathf.Max(0.01f, speed);
        // Duration is in runtime seconds. For example, duration 1, delay 0.2 and lifetime 0.8 at a
        // simulation speed of 2 gives 1.0 s. Only the constant maxima are used, even for curve
        // inputs.
        duration = Mathf.Max(duration, (main.duration + main.startDelay.constantMax +
          main.startLifetime.constantMax) / main.simulationSpeed);
        // Warm-up runs before Play(false) on each system separately. That is why Play is called
        // without children.
        if (warmupClipSeconds > 0f) WarmupParticle(particle, warmupClipSeconds, speed);
        particle.Play(false);
      }
      instance.transform.localPosition = sourceRelativePosition;
      DeltaCombatAudio.TryPlayEffect(body, instance, prefab.name, speed, warmupClipSeconds);
      // Creates the body's list on first use and prunes destroyed instances before adding the new
      // one.
      if (!active.TryGetValue(body, out List<GameObject> objects)) active[body] = objects = new List<GameObject>();
      objects.RemoveAll(o => !o); objects.Add(instance);
      // The lifetime shortens by the warm-up already simulated. Example: a 1.0 s effect with 0.4
      // clip seconds of warm-up at speed 2 is destroyed after 0.8 s, never sooner than 0.1 s.
      UnityEngine.Object.Destroy(instance, Mathf.Max(0.1f,
        duration - warmupClipSeconds / Mathf.Max(0.01f, speed)));
      }
    }

    /// <summary>
    /// Looks the key up in the manifest's mapping table. A key with no entry maps to itself, so a
    /// prefab name passed directly resolves to that prefab.
    /// </summary>
    private static IEnumerable<string> Aliases(string key) => (document["mapping"][key] ?? new JArray(key)).Select(S);
    /// <summary>
    /// Strict form of Aliases. It throws if the collection cannot load or any mapped prefab is
    /// absent, instead of skipping.
    /// </summary>
    private static List<GameObject> Mapped(string key) {
      if (!Load()) throw new InvalidDataException("Original effect collection unavailable: " + key);
      return Aliases(key).Select(name => prefabs.TryGetValue(name, out GameObject prefab) ? prefab :
        throw new InvalidDataException("Original effect prefab missing: " + key + " / " + name)).ToList();
    }
    /// <summary>
    /// Resolves the rig transform a prefab should parent to. A null rig or a null attachment both
    /// end in an exception naming the prefab and key.
    /// </summary>
    private static Transform Attachment(DeltaRig rig, string prefabName) {
      followKeys.TryGetValue(prefabName, out string followKey);
      Transform attachment = rig ? rig.GetSourceAttachment(followKey) : null;
      return attachment ? attachment : throw new InvalidDataException(
        "Original effect attachment unavailable: " + prefabName + " / " + followKey);
    }
    /// <summary>
    /// Instantiate under a parent can alter the local transform. This re-applies the prefab's local
    /// position, rotation and scale and keeps its name without the "(Clone)" suffix.
    /// </summary>
    private static GameObject Spawn(GameObject prefab, Transform parent) {
      GameObject instance = UnityEngine.Object.Instantiate(prefab, parent);
      instance.name = prefab.name;
      instance.transform.localPosition = prefab.transform.localPosition;
      instance.transform.localRotation = prefab.transform.localRotation;
      instance.transform.localScale = prefab.transform.localScale;
      return instance;
    }

    /// <summary>
    /// Advances a system in steps of at most 0.001 source seconds. The step count therefore depends
    /// only on sourceSeconds: 0.05 source seconds at rate 2 is 0.025 s simulated in 50 steps of
    /// 0.0005 s.
    /// </summary>
    private static void WarmupParticle(ParticleSystem particle, float sourceSeconds, float playRate) {
      float runtimeSeconds = sourceSeconds / Mathf.Max(0.01f, playRate);
      float maxStep = 0.001f / Mathf.Max(0.01f, playRate);
      bool restart = true;
      while (runtimeSeconds > 0f) {
        float step = Mathf.Min(maxStep, runtimeSeconds);
        // Only the first step restarts the system. Later steps continue from it. withChildren is
        // false because each system is warmed individually.
        particle.Simulate(step, false, restart, false);
        restart = false;
        runtimeSeconds -= step;
      }
    }

    /// <summary>
    /// Same as the speed overload with normal speed 1.
    /// </summary>
    public static void TryPlay(CharacterBody body, string key) => TryPlay(body, key, 1f);

    /// <summary>
    /// Keys with a cue timeline are queued and released later by clip time. Any other key plays
    /// immediately. Errors are logged once and never propagate.
    /// </summary>
    public static void TryPlay(CharacterBody body, string key, float speed) {
      try {
        // Timeline keys need a live DeltaRig, because cues are measured against its
        // CurrentClipTime.
        if (body && Load() && slashCues.TryGetValue(key, out SlashCue[] timeline)) {
          DeltaRig rig = GetBodyRig(body);
          if (!rig) throw new InvalidDataException("Live slash animation rig unavailable.");
          var driver = rig.GetComponent<DeltaEffectTimelineDriver>();
          // Adds the driver component to the rig the first time and rebinds it to this body every
          // time.
          if (!driver) driver = rig.gameObject.AddComponent<DeltaEffectTimelineDriver>();
          driver.Body = body;
          // The current clip time and body position seed the interpolation for the first
          // AdvanceSlashTimeline step. Rate is floored like Play's speed.
          pendingSlashes[body] = new SlashPending {
            Key = key, Rate = Mathf.Max(0.01f, speed), PreviousClipTime = rig.CurrentClipTime,
            PreviousBodyPosition = body.transform.position, Rig = rig, Cues = timeline
          };
        } else Play(body, key, speed);
      } catch (Exception error) { ReportPlaybackFailure(error); }
    }

    /// <summary>
    /// Releases every queued cue whose clip time the rig has reached since the last call, then
    /// stores this frame's clip time and position for the next interpolation.
    /// </summary>
    public static void AdvanceSlashTimeline(CharacterBody body) {
      try {
        if (!body || !pendingSlashes.TryGetValue(body, out SlashPending pending))
          return;
        // If the rig is gone or has switched to a different motion, the remaining cues are dropped
        // unplayed.
        if (!pending.Rig || pending.Rig.CurrentMotionKey != pending.Key) {
          pendingSlashes.Remove(body);
          return;
        }
        float clipTime = pending.Rig.CurrentClipTime;
        // Several cues can fire in one call when a frame spans them. Each one uses the same
        // previous and current samples.
        while (pending.Next < pending.Cues.Length &&
               pending.Cues[pending.Next].ClipSeconds <= clipTime) {
          SlashCue cue = pending.Cues[pending.Next++];
          float clipStep = clipTime - pending.PreviousClipTime;
          // Fraction of this frame's clip step at which the cue fell. For example, previous 0.10,
          // current 0.30 and a cue at 0.15 give alpha 0.25. A non-advancing clip uses 1, meaning
          // the current position.
          float cueAlpha = clipStep > 0f
            ? Mathf.Clamp01((cue.ClipSeconds - pending.PreviousClipTime) / clipStep)
            : 1f;
          Vector3 cueBodyPosition = Vector3.Lerp(
            pending.PreviousBodyPosition, body.transform.position, cueAlpha);
          // In that example the warm-up is 0.15 clip seconds, and the delta points from the
          // current body position back to the point a quarter of the way along the frame's
          // movement.
          PlayAtClipPhase(body, cue.Prefab, pending.Rate,
            Mathf.Max(0f, clipTime - cue.ClipSeconds),
            cueBodyPosition - body.transform.position);
        }
        pending.PreviousClipTime = clipTime;
        pending.PreviousBodyPosition = body.transform.position;
        // The entry is removed once every cue has fired. Otherwise it waits for the next call.
        if (pending.Next == pending.Cues.Length) pendingSlashes.Remove(body);
      } catch (Exception error) {
        // A failure discards the rest of this body's timeline so it is not retried every frame.
        CancelSlashTimeline(body);
        ReportPlaybackFailure(error);
      }
    }

    /// <summary>
    /// ReferenceEquals bypasses Unity's destroyed-object check, so an entry for a destroyed body
    /// can still be removed.
    /// </summary>
    public static void CancelSlashTimeline(CharacterBody body) {
      if (!ReferenceEquals(body, null)) pendingSlashes.Remove(body);
    }

    /// <summary>
    /// One timed spawn: the prefab name and its time on the action clip.
    /// </summary>
    private sealed class SlashCue { internal string Prefab; internal float ClipSeconds; }
    /// <summary>
    /// Progress of one queued timeline. Next is the index of the first unfired cue, and the
    /// Previous fields are last frame's samples.
    /// </summary>
    private sealed class SlashPending {
      internal string Key; internal float Rate, PreviousClipTime;
      internal Vector3 PreviousBodyPosition;
      internal int Next; internal DeltaRig Rig; internal SlashCue[] Cues;
    }

    /// <summary>
    /// Tries the ModelLocator's model transform first, then its children including inactive ones,
    /// and finally any DeltaRig under the body itself. Returns null if none is found.
    /// </summary>
    public static DeltaRig GetBodyRig(CharacterBody body) {
      if (!body) return null;
      var locator = body.GetComponent<ModelLocator>();
      if (locator && locator.modelTransform) {
        var rig = locator.modelTransform.GetComponent<DeltaRig>();
        if (!rig) rig = locator.modelTransform.GetComponentInChildren<DeltaRig>(true);
        if (rig) return rig;
      }
      return body.GetComponentInChildren<DeltaRig>(true);
    }

    /// <summary>
    /// Only the first playback error of the process is logged. Later ones are swallowed, because
    /// the flag is never reset.
    /// </summary>
    private static void ReportPlaybackFailure(Exception error) {
      if (reportedPlaybackFailure) return;
      reportedPlaybackFailure = true;
      UnityEngine.Debug.LogError("Delta original weapon FX playback failed: " + error);
    }

    /// <summary>
    /// Builds a RoR2 EffectDef from the named explosion prefab. SpawnDreamBonus needs this to have
    /// run, and the EffectDef must be registered with the game's effect catalog for EffectManager
    /// to spawn it.
    /// </summary>
    public static EffectDef CreateDreamBonusDefinition() {
      if (!Load()) throw new InvalidDataException("Original H29 particle collection unavailable.");
      GameObject source = GetSourcePrefab("Twins_Weapon_Skill_ClaymoreH29_LaserExplosion");
      if (!source) throw new InvalidDataException("Original H29 bonus explosion resource missing.");
      // The copy is parented under the inactive holder. Its own SetActive(true) marks it active
      // for future instances without it running in the scene.
      dreamBonusPrefab = UnityEngine.Object.Instantiate(source, holder.transform, false);
      dreamBonusPrefab.name = "DeltaOriginalH29BonusExplosion";
      dreamBonusPrefab.SetActive(true);
      var effect = dreamBonusPrefab.AddComponent<EffectComponent>();
      // The effect ignores EffectData scale and referenced transforms, so it appears at the given
      // origin at its authored size.
      effect.applyScale = false; effect.positionAtReferencedTransform = false;
      effect.parentToReferencedTransform = false;
      var attributes = dreamBonusPrefab.AddComponent<VFXAttributes>();
      // DoNotPool makes RoR2 create a fresh instance for each spawn instead of reusing pooled
      // ones.
      attributes.DoNotPool = true;
      var destroy = dreamBonusPrefab.AddComponent<DestroyOnTimer>();
      // Instances remove themselves after the longest particle lifetime, with PlayOnStart asking
      // the instance component to start playback.
      destroy.duration = Lifetime(source);
      DeltaOriginalEffectInstance identity = dreamBonusPrefab.AddComponent<DeltaOriginalEffectInstance>();
      identity.SourceName = source.name; identity.PlayOnStart = true;
      return new EffectDef(dreamBonusPrefab);
    }

    /// <summary>
    /// Longest time any system needs to finish: duration, plus maximum start delay, plus maximum
    /// lifetime, divided by its simulation speed. The result is at least 0.1 s.
    /// </summary>
    private static float Lifetime(GameObject source) {
      float lifetime = .1f;
      foreach (ParticleSystem particle in source.GetComponentsInChildren<ParticleSystem>(true)) {
        ParticleSystem.MainModule main = particle.main;
        lifetime = Mathf.Max(lifetime, (main.duration + main.startDelay.constantMax +
          main.startLifetime.constantMax) / Mathf.Max(0.01f, main.simulationSpeed));
      }
      return lifetime;
    }

    /// <summary>
    /// Spawns the registered explosion through RoR2's effect manager. The final true argument
    /// transmits it to clients.
    /// </summary>
    public static void SpawnDreamBonus(CharacterBody owner, Vector3 position) {
      try {
        if (!dreamBonusPrefab) throw new InvalidDataException(
          "Original weapon effect was not registered in the RoR2 effect catalog.");
        var data = new EffectData { origin = position, rotation = Quaternion.identity, scale = 1f };
        // With no owner, the effect is sent without a networked object reference.
        if (owner) data.SetNetworkedObjectReference(owner.gameObject);
        EffectManager.SpawnEffect(dreamBonusPrefab, data, true);
      } catch (Exception error) { ReportPlaybackFailure(error); }
    }

    /// <summary>
    /// Stops any queued timeline first, so no new cue can spawn after the existing instances are
    /// destroyed.
    /// </summary>
    public static void Clear(CharacterBody body) {
      CancelSlashTimeline(body);
      if (!ReferenceEquals(body, null) && active.TryGetValue(body, out List<GameObject> objects)) {
        foreach (GameObject instance in objects) if (instance) UnityEngine.Object.Destroy(instance);
        active.Remove(body);
      }
    }
    /// <summary>
    /// Triggers Load as a side effect. Returns null when loading fails or the name is unknown,
    /// rather than throwing.
    /// </summary>
    public static GameObject GetSourcePrefab(string name) {
      Load(); return prefabs.TryGetValue(name, out GameObject value) ? value : null;
    }

    // Frenzy hair particles: every prefab of mapping "frenzyHair", on its follow attachment of the rig.
    public static void PreloadHairParticles(DeltaRig rig) {
      // Resolves each mapped attachment without spawning anything, so a missing collection, prefab
      // or attachment throws here, before particles are needed.
      foreach (GameObject prefab in Mapped("frenzyHair")) Attachment(rig, prefab.name);
    }
    /// <summary>
    /// The caller owns the spawned instances through the list. They are not tracked in the active
    /// table and have no timed destroy, so Clear and lifetimes do not remove them.
    /// </summary>
    public static void SpawnHairParticles(DeltaRig rig, List<GameObject> instances) {
      foreach (GameObject prefab in Mapped("frenzyHair")) {
        GameObject instance = Spawn(prefab, Attachment(rig, prefab.name)); instances.Add(instance);
        var identity = instance.AddComponent<DeltaOriginalEffectInstance>();
        identity.SourceName = prefab.name; identity.PlayOnStart = true;
        instance.SetActive(true);
      }
    }
    /// <summary>
    /// Hair failures have their own once-only flag, separate from playback failures.
    /// </summary>
    public static void ReportHairParticles(Exception error) {
      if (!reportedHairFailure) UnityEngine.Debug.LogError("Delta original frenzy hair particles failed: " + error);
      reportedHairFailure = true;
    }

    // Time fracture start/end transition ("fractureStart"/"fractureEnd", one prefab each) on the owner's camera.
    public static GameObject SpawnFractureTransition(CharacterBody body, Camera camera, bool starting) {
      // Returns the spawned instance, or null for a missing body or camera or any failure. Single
      // throws unless the mapping yields exactly one prefab, and that exception is caught here.
      try {
        if (!body || !camera) return null;
        GameObject prefab = Mapped(starting ? "fractureStart" : "fractureEnd").Single();
        GameObject instance = Spawn(prefab, camera.transform);
        instance.SetActive(true);
        foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true)) particle.Play(false);
        // Both helper components are bound to the same camera the instance is parented to.
        instance.AddComponent<DeltaFractureWaveCamera>().Bind(camera);
        instance.AddComponent<DeltaOwnerCameraPaint>().Bind(camera);
        // The instance is destroyed after the longest particle lifetime of the prefab, computed
        // like Lifetime's other uses.
        UnityEngine.Object.Destroy(instance, Lifetime(prefab));
        return instance;
      } catch (Exception error) { ReportPlaybackFailure(error); return null; }
    }

    /// <summary>
    /// Diagnostic that loads the shader bundle without building effects and returns a JSON report
    /// of each shader's name, support and pass count.
    /// </summary>
    public static string ValidateSourceShaders() {
      if (string.IsNullOrEmpty(directory)) directory = Path.Combine(Path.GetDirectoryName(
        System.Reflection.Assembly.GetExecutingAssembly().Location), "Assets", "Effects");
      LoadSourceShaders();
      var shaders = new JArray();
      foreach (KeyValuePair<string, Shader> pair in sourceShaders) shaders.Add(new JObject {
        ["id"] = pair.Key, ["name"] = pair.Value ? pair.Value.name : "",
        ["supported"] = pair.Value && pair.Value.isSupported,
        ["passes"] = pair.Value ? pair.Value.passCount : 0
      });
      // sourceShaderLoadBlocked is true when exact shaders are unavailable and no bundle was
      // loaded.
      return new JObject {
        ["shaderPrograms"] = shaders, ["exactSourceProgramsLoaded"] = exactShaders,
        ["sourceShaderLoadBlocked"] = !exactShaders && !shaderBundle
      }.ToString();
    }

    /// <summary>
    /// Sets exactShaders only when the bundle passes every check. Early returns leave it false,
    /// which makes Load return false.
    /// </summary>
    private static void LoadSourceShaders() {
      // The bundle is loaded once per process. Later calls keep the earlier result.
      if (shaderBundle) return;
      string shaders = Path.Combine(directory, "Shaders");
      string path = Path.Combine(shaders, "player-shader-manifest.json");
      if (!File.Exists(path)) return;
      JObject manifest = JObject.Parse(File.ReadAllText(path));
      // The manifest must declare both validation flags true, or the bundle is not loaded.
      if (!B(manifest["runtimeLayoutValidated"]) || !B(manifest["nativeSupportedVerified"])) return;
      string name = S(manifest["collectionFile"]);
      // The collection file must be a bare file name with the required suffix, so a path that
      // leaves the Shaders folder is rejected.
      if (name != Path.GetFileName(name) || !name.EndsWith("-player-2021.bundle", StringComparison.Ordinal))
        throw new InvalidDataException("Only a validated migrated player shader collection is permitted.");
      string bundle = Path.Combine(shaders, name); string hash;
      // SHA-256 of the bundle as lowercase hex without dashes. It must equal the manifest's
      // recorded hash exactly.
      using (var sha = System.Security.Cryptography.SHA256.Create())
      using (var stream = File.OpenRead(bundle))
        hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      if (hash != S(manifest["nativeProbeSha256"]))
        throw new InvalidDataException("Original effect shader collection changed after native validation.");
      shaderBundle = AssetBundle.LoadFromFile(bundle);
      // If Unity cannot load the bundle, this logs a warning and returns with exactShaders still
      // false.
      if (!shaderBundle) { UnityEngine.Debug.LogWarning("Original Delta shader bundle could not be loaded by Unity"); return; }
      bool supported = true;
      foreach (JObject source in manifest["shaders"]) {
        var shader = shaderBundle.LoadAsset<Shader>(S(source["asset"]));
        if (shader) sourceShaders[S(source["id"])] = shader;
        if (!shader || !shader.isSupported) supported = false;
      }
      // Every listed shader must load and be supported, the id count must match the list length
      // (so duplicate ids fail), and the manifest's failures list must be empty.
      exactShaders = supported && sourceShaders.Count == manifest["shaders"].Count() &&
        manifest["failures"].Count() == 0;
    }

    /// <summary>
    /// Instantiates each built prefab, compares its particle settings with the manifest, simulates
    /// for the given time, and returns a JSON report. exactPlaybackVerified is always reported
    /// false.
    /// </summary>
    public static string ValidateNative(float simulationSeconds) {
      if (!Load()) throw new InvalidDataException("Original effect resource folder is unavailable");
      int systems = 0, materialErrors = 0, emitted = 0;
      var mismatches = new List<string>();
      foreach (JObject entry in document["prefabs"]) {
        GameObject instance = UnityEngine.Object.Instantiate(prefabs[S(entry["name"])]);
        instance.SetActive(true);
        try {
          foreach (ParticleSystem particle in instance.GetComponentsInChildren<ParticleSystem>(true)) {
            DeltaSourceParticle identity = particle.GetComponent<DeltaSourceParticle>();
            // First throws if a particle system has no DeltaSourceParticle or its node id is
            // absent from the prefab's node list.
            JObject node = entry["nodes"].OfType<JObject>().First(n => identity &&
              S(n["id"]) == identity.NodeId);
            JObject source = (JObject)node["particle"]; ParticleSystem.MainModule main = particle.main;
            if (Mathf.Abs(main.duration - F(source["lengthInSec"])) > .00001f) mismatches.Add(particle.name + ": duration");
            if (main.maxParticles != I(source["InitialModule"]["maxNumParticles"])) mismatches.Add(particle.name + ": maximum count");
            ParticleSystem.MinMaxCurve lifetime = main.startLifetime;
            if (Mathf.Abs(lifetime.constantMax - F(source["InitialModule"]["startLifetime"]["scalar"])) > .00001f) mismatches.Add(particle.name + ": lifetime scalar");
            var renderer = particle.GetComponent<ParticleSystemRenderer>();
            foreach (Material material in renderer.sharedMaterials)
              if (!material || !material.shader || !material.shader.isSupported) materialErrors++;
            if (renderer.sortingOrder != I(node["renderer"]["m_SortingOrder"])) mismatches.Add(particle.name + ": sorting order");
            JObject sourceRenderer = RendererFields(S(entry["name"]), S(node["id"]));
            // Render and sort modes are compared with the renderer bindings, not with the node's
            // own renderer data.
            if ((int)renderer.renderMode != I(sourceRenderer["renderMode"]) ||
                (int)renderer.sortMode != I(sourceRenderer["sortMode"]))
              mismatches.Add(particle.name + ": recovered source render/sort mode");
            if (renderer.renderMode == ParticleSystemRenderMode.Mesh && renderer.meshCount == 0)
              mismatches.Add(particle.name + ": original mesh unresolved");
            // Restarts and simulates the system with children. The resulting live particle count
            // is added to the report.
            particle.Simulate(simulationSeconds, false, true, true);
            emitted += particle.particleCount; systems++;
          }
        } finally { UnityEngine.Object.DestroyImmediate(instance); }
      }
      // Each instance is destroyed immediately in the finally block, so a throwing comparison does
      // not leave a copy behind.
      return new JObject {
        ["prefabs"] = PrefabCount, ["particleSystems"] = systems, ["emittedAtProbeTime"] = emitted,
        ["unsupportedMaterials"] = materialErrors, ["numericMismatches"] = new JArray(mismatches),
        ["sourceShadersRestored"] = ExactShaders, ["sourceGammaSampling"] = SourceGammaSampling,
        ["targetActiveColorSpace"] = QualitySettings.activeColorSpace.ToString(),
        ["exactPlaybackVerified"] = false
      }.ToString();
    }

    /// <summary>
    /// Builds one prefab hierarchy from its node list, attaches configured particle systems, and
    /// stores the root under the entry's name.
    /// </summary>
    private static void BuildPrefab(JObject entry) {
      var created = new Dictionary<string, GameObject>();
      // All nodes are created first, so a node can reference a parent listed after it.
      foreach (JObject node in entry["nodes"]) created[S(node["id"])] = new GameObject(S(node["name"]));
      foreach (JObject node in entry["nodes"]) {
        GameObject gameObject = created[S(node["id"])];
        // A node whose parent id is not in this prefab is parented to the holder, so it stays
        // inactive with the rest.
        gameObject.transform.SetParent(created.TryGetValue(S(node["parent"]), out GameObject parent)
          ? parent.transform : holder.transform, false);
        gameObject.transform.localPosition = V(node["position"]);
        gameObject.transform.localRotation = Q(node["rotation"]);
        gameObject.transform.localScale = V(node["scale"]);
      }
      foreach (JObject node in entry["nodes"]) {
        if (node["particle"] == null) continue;
        GameObject gameObject = created[S(node["id"])];
        var particle = gameObject.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared before its modules are set, so configuration
        // starts from an empty system.
        particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        gameObject.AddComponent<DeltaSourceParticle>().NodeId = S(node["id"]);
        ApplyParticle(particle, (JObject)node["particle"]);
        // The renderer must be configured before the mesh-rotation check, which reads its render
        // mode and alignment.
        ApplyRenderer(particle.GetComponent<ParticleSystemRenderer>(), node, S(entry["name"]));
        ApplySourceMeshTransformOrder(particle);
        ParticleCount++;
      }
      // The root is renamed to the prefab name, which becomes the lookup key. A later prefab with
      // the same name replaces it.
      GameObject root = created[S(entry["root"])]; root.name = S(entry["name"]);
      prefabs[root.name] = root;
    }

    /// <summary>
    /// Creates a material on its validated shader and copies floats, colors, textures, keywords,
    /// queue, tags and pass states from the manifest.
    /// </summary>
    private static Material BuildMaterial(JObject entry) {
      Shader shader; sourceShaders.TryGetValue(S(entry["shaderId"]), out shader);
      if (!shader || !shader.isSupported)
        throw new InvalidDataException("Validated original particle shader missing for source material " + S(entry["name"]));
      var material = new Material(shader) { name = S(entry["name"]) };
      // Properties the shader lacks are skipped instead of failing.
      foreach (JProperty value in ((JObject)entry["floats"]).Properties())
        if (material.HasProperty(value.Name)) material.SetFloat(value.Name, F(value.Value));
      foreach (JProperty value in ((JObject)entry["colors"]).Properties())
        if (material.HasProperty(value.Name)) material.SetColor(value.Name, C(value.Value));
      foreach (JObject value in entry["textures"]) {
        // Texture bindings with an unknown id or a property missing from the shader are skipped.
        Texture2D texture; if (!textures.TryGetValue(S(value["id"]), out texture) || !material.HasProperty(S(value["property"]))) continue;
        string property = S(value["property"]); material.SetTexture(property, texture);
        material.SetTextureScale(property, V2(value["scale"])); material.SetTextureOffset(property, V2(value["offset"]));
      }
      JToken keywords = entry["keywords"];
      // Keywords may be given either as an array or as one space-separated string. For example, "A
      // B" becomes ["A","B"].
      material.shaderKeywords = keywords is JArray ? keywords.Select(S).ToArray() : S(keywords).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (entry["renderQueue"] != null) material.renderQueue = I(entry["renderQueue"]);
      // Each tag must be a two-element array of name and value. Other shapes are ignored.
      foreach (JToken tag in (IEnumerable<JToken>)entry["stringTagMap"] ?? new JArray())
        if (tag is JArray pair && pair.Count() == 2) material.SetOverrideTag(S(pair[0]), S(pair[1]));
      foreach (JToken pass in (IEnumerable<JToken>)entry["disabledShaderPasses"] ?? new JArray())
        material.SetShaderPassEnabled(S(pass), false);
      // A missing flag turns instancing off, because B reads absent values as false.
      material.enableInstancing = B(entry["enableInstancing"]);
      return material;
    }

    /// <summary>
    /// Rebuilds a mesh from flat number arrays. The stride of each array is derived from its length
    /// divided by the vertex count.
    /// </summary>
    private static Mesh BuildMesh(JObject entry) {
      var mesh = new Mesh { name = S(entry["name"]) };
      int vertexCount = I(entry["vertexCount"]);
      // Extra values per vertex are skipped. For example, 12 position numbers for 3 vertices gives
      // a stride of 4, and only the first three of each group are read.
      JArray positions = (JArray)entry["positions"]; int stride = positions.Count / vertexCount;
      Vector3[] vertices = new Vector3[vertexCount];
      for (int i = 0; i < vertexCount; i++)
        vertices[i] = new Vector3(F(positions[i * stride]), F(positions[i * stride + 1]), F(positions[i * stride + 2]));
      mesh.vertices = vertices;
      // UVs, normals and colors are each applied only when the array holds enough numbers for
      // every vertex. Otherwise the attribute is left unset.
      if (entry["uv"] is JArray uv && uv.Count >= vertexCount * 2) {
        Vector2[] values = new Vector2[vertexCount]; stride = uv.Count / vertexCount;
        for (int i = 0; i < vertexCount; i++)
          values[i] = new Vector2(F(uv[i * stride]), F(uv[i * stride + 1]));
        mesh.uv = values;
      }
      if (entry["normals"] is JArray normals && normals.Count >= vertexCount * 3) {
        Vector3[] values = new Vector3[vertexCount]; stride = normals.Count / vertexCount;
        for (int i = 0; i < vertexCount; i++)
          values[i] = new Vector3(F(normals[i * stride]), F(normals[i * stride + 1]), F(normals[i * stride + 2]));
        mesh.normals = values;
      }
      if (entry["colors"] is JArray colors && colors.Count >= vertexCount * 4) {
        Color[] values = new Color[vertexCount]; stride = colors.Count / vertexCount;
        for (int i = 0; i < vertexCount; i++)
          values[i] = new Color(F(colors[i * stride]), F(colors[i * stride + 1]), F(colors[i * stride + 2]), F(colors[i * stride + 3]));
        mesh.colors = values;
      }
      // Indices are applied as triangles after the vertices, then bounds are recomputed from the
      // vertex positions.
      mesh.triangles = entry["indices"].Select(I).ToArray(); mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// Throws when a node has no renderer binding, rather than returning null.
    /// </summary>
    private static JObject RendererFields(string prefab, string node) {
      JObject binding;
      if (!rendererFields.TryGetValue(prefab + "/" + node, out binding))
        throw new InvalidDataException("Original renderer mode binding missing: " + prefab + "/" + node);
      return binding;
    }

    /// <summary>
    /// For local-aligned mesh particles whose scale mirrors the mesh, this negates the rotation
    /// about an axis when exactly one of the two perpendicular axes is mirrored. Cases it cannot
    /// treat exactly are left untouched.
    /// </summary>
    private static void ApplySourceMeshTransformOrder(ParticleSystem particle) {
      var renderer = particle.GetComponent<ParticleSystemRenderer>();
      var main = particle.main;
      if (renderer.renderMode != ParticleSystemRenderMode.Mesh ||
          renderer.alignment != ParticleSystemRenderSpace.Local ||
          main.scalingMode == ParticleSystemScalingMode.Shape) return;
      Matrix4x4 matrix = particle.transform.localToWorldMatrix;
      // Hierarchy scaling is only handled when the world matrix has no shear: every pair of
      // columns must be orthogonal within a relative tolerance of 0.00002.
      if (main.scalingMode == ParticleSystemScalingMode.Hierarchy) {
        for (int a = 0; a < 3; a++) for (int b = a + 1; b < 3; b++) {
          Vector3 left = matrix.GetColumn(a), right = matrix.GetColumn(b);
          if (Mathf.Abs(Vector3.Dot(left, right)) >
              .00002f * left.magnitude * right.magnitude) return;
        }
      }
      // Local mode uses only the object's own scale. Other modes use the lossy world scale.
      Vector3 scale = main.scalingMode == ParticleSystemScalingMode.Local
        ? particle.transform.localScale : particle.transform.lossyScale;
      float x = scale.x, y = scale.y, z = scale.z;
      // A near-zero axis makes mirror signs meaningless, so the system is left unchanged.
      if (Mathf.Abs(x) < .00002f || Mathf.Abs(y) < .00002f || Mathf.Abs(z) < .00002f) return;
      var rotationOverLifetime = particle.rotationOverLifetime;
      var rotationBySpeed = particle.rotationBySpeed;
      // X and Y count as rotating only through 3D start rotation or separate-axis modules, because
      // those axes are unused otherwise.
      bool xRotation = main.startRotation3D && !SourceRotationIsZero(main.startRotationX) ||
        rotationOverLifetime.enabled && rotationOverLifetime.separateAxes &&
        !SourceRotationIsZero(rotationOverLifetime.x) ||
        rotationBySpeed.enabled && rotationBySpeed.separateAxes &&
        !SourceRotationIsZero(rotationBySpeed.x);
      bool yRotation = main.startRotation3D && !SourceRotationIsZero(main.startRotationY) ||
        rotationOverLifetime.enabled && rotationOverLifetime.separateAxes &&
        !SourceRotationIsZero(rotationOverLifetime.y) ||
        rotationBySpeed.enabled && rotationBySpeed.separateAxes &&
        !SourceRotationIsZero(rotationBySpeed.y);
      // Z counts as rotating whenever any enabled source is non-zero, because single-axis start
      // rotation and the rotation modules drive Z.
      bool zRotation = SourceRotationIsZero(main.startRotationZ) &&
        (!rotationOverLifetime.enabled || SourceRotationIsZero(rotationOverLifetime.z)) &&
        (!rotationBySpeed.enabled || SourceRotationIsZero(rotationBySpeed.z)) ? false : true;
      var shape = particle.shape;
      var noise = particle.noise;
      // Alignment to direction and noise-driven rotation add rotation this correction does not
      // model, so such systems are skipped.
      if ((shape.enabled && particle.shape.alignToDirection) ||
          noise.enabled && !SourceRotationIsZero(particle.noise.rotationAmount)) return;
      // A rotating axis needs equal scale magnitudes on its two perpendicular axes, so negating
      // the angle reproduces the mirrored motion exactly.
      if (xRotation && !EqualScaleMagnitude(y, z, .00002f) ||
          yRotation && !EqualScaleMagnitude(x, z, .00002f) ||
          zRotation && !EqualScaleMagnitude(x, y, .00002f)) return;
      // Example: scale (1, −1, 1) with Z rotation gives x·y = −1, so Z rotation is negated. If X
      // also rotates, y·z = −1, so X is negated too.
      bool nx = xRotation && y * z < 0f, ny = yRotation && x * z < 0f, nz = zRotation && x * y < 0f;
      if (!nx && !ny && !nz) return;
      if (nx) main.startRotationX = NegateSourceRotation(main.startRotationX);
      if (ny) main.startRotationY = NegateSourceRotation(main.startRotationY);
      if (nz) main.startRotationZ = NegateSourceRotation(main.startRotationZ);
      if (nx) rotationOverLifetime.x = NegateSourceRotation(rotationOverLifetime.x);
      if (ny) rotationOverLifetime.y = NegateSourceRotation(rotationOverLifetime.y);
      if (nz) rotationOverLifetime.z = NegateSourceRotation(rotationOverLifetime.z);
      if (nx) rotationBySpeed.x = NegateSourceRotation(rotationBySpeed.x);
      if (ny) rotationBySpeed.y = NegateSourceRotation(rotationBySpeed.y);
      if (nz) rotationBySpeed.z = NegateSourceRotation(rotationBySpeed.z);
      // Counted once per adjusted system, however many axes were negated.
      MeshTransformCompatibilityCount++;
    }

    /// <summary>
    /// Relative comparison of absolute values. For example, 2 and −2.00003 differ by 0.00003,
    /// within 0.00002 × 2.00003 ≈ 0.00004.
    /// </summary>
    private static bool EqualScaleMagnitude(float a, float b, float tolerance) =>
      Mathf.Abs(Mathf.Abs(a) - Mathf.Abs(b)) <=
      tolerance * Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));

    /// <summary>
    /// Constants must be exactly zero. Curve modes count as zero when the multiplier is zero or
    /// every key is flat at zero.
    /// </summary>
    private static bool SourceRotationIsZero(ParticleSystem.MinMaxCurve curve) {
      if (curve.mode == ParticleSystemCurveMode.Constant) return curve.constant == 0f;
      if (curve.mode == ParticleSystemCurveMode.TwoConstants)
        return curve.constantMin == 0f && curve.constantMax == 0f;
      // A zero multiplier scales any curve shape to zero, so the keys need not be checked.
      if (curve.curveMultiplier == 0f) return true;
      return SourceRotationCurveIsZero(curve.curveMax) &&
        (curve.mode != ParticleSystemCurveMode.TwoCurves ||
         SourceRotationCurveIsZero(curve.curveMin));
    }

    /// <summary>
    /// A null curve counts as zero. Any non-zero key value or tangent makes it non-zero.
    /// </summary>
    private static bool SourceRotationCurveIsZero(AnimationCurve curve) {
      if (curve == null) return true;
      foreach (Keyframe key in curve.keys)
        if (key.value != 0f || key.inTangent != 0f || key.outTangent != 0f)
          return false;
      return true;
    }

    /// <summary>
    /// MinMaxCurve is a struct, so this returns a negated copy. Curve modes flip the sign through
    /// the multiplier and leave the keys intact.
    /// </summary>
    private static ParticleSystem.MinMaxCurve NegateSourceRotation(
        ParticleSystem.MinMaxCurve source) {
      if (source.mode == ParticleSystemCurveMode.Constant) {
        source.constant = -source.constant;
      } else if (source.mode == ParticleSystemCurveMode.TwoConstants) {
        source.constantMin = -source.constantMin;
        source.constantMax = -source.constantMax;
      } else source.curveMultiplier = -source.curveMultiplier;
      return source;
    }

    /// <summary>
    /// With no renderer data the renderer is disabled. Otherwise scalar fields come from the node,
    /// and render and sort modes come from the renderer bindings.
    /// </summary>
    private static void ApplyRenderer(ParticleSystemRenderer renderer, JObject node, string prefabName) {
      // Returning early skips the renderer-binding lookup, so these nodes need no binding for this
      // step.
      var source = node["renderer"] as JObject; if (source == null) { renderer.enabled = false; return; }
      JObject sourceRenderer = RendererFields(prefabName, S(node["id"]));
      renderer.enabled = B(source["m_Enabled"]);
      // Render and sort modes come from the binding, while every other field is copied from the
      // node's serialized renderer.
      renderer.renderMode = (ParticleSystemRenderMode)I(sourceRenderer["renderMode"]);
      renderer.sortMode = (ParticleSystemSortMode)I(sourceRenderer["sortMode"]);
      renderer.minParticleSize = F(source["m_MinParticleSize"]);
      renderer.maxParticleSize = F(source["m_MaxParticleSize"]);
      renderer.cameraVelocityScale = F(source["m_CameraVelocityScale"]);
      renderer.velocityScale = F(source["m_VelocityScale"]);
      renderer.lengthScale = F(source["m_LengthScale"]);
      renderer.sortingFudge = F(source["m_SortingFudge"]);
      renderer.sortingOrder = I(source["m_SortingOrder"]);
      renderer.normalDirection = F(source["m_NormalDirection"]);
      renderer.alignment = (ParticleSystemRenderSpace)I(source["m_RenderAlignment"]);
      renderer.pivot = V(source["m_Pivot"]);
      renderer.shadowCastingMode = (UnityEngine.Rendering.ShadowCastingMode)I(source["m_CastShadows"]);
      renderer.receiveShadows = I(source["m_ReceiveShadows"]) != 0;
      // An explicit node list takes precedence. Otherwise ids come from the serialized material
      // references, skipping id "0".
      IEnumerable<string> materialIds = node["materials"] == null ? OriginalRendererIds(source, true) :
        node["materials"].Select(S);
      foreach (string id in materialIds)
        if (!materials.ContainsKey(id))
          throw new InvalidDataException("Original particle material dependency missing: " + S(node["name"]) + " / " + id);
      renderer.sharedMaterials = materialIds.Select(id => materials[id]).ToArray();
      IEnumerable<string> meshIds = node["meshes"] == null ? OriginalRendererIds(source, false) :
        node["meshes"].Select(S);
      foreach (string id in meshIds)
        if (!meshes.ContainsKey(id))
          throw new InvalidDataException("Original particle mesh dependency missing: " + S(node["name"]) + " / " + id);
      Mesh[] selectedMeshes = meshIds.Select(id => meshes[id]).ToArray();
      // SetMeshes runs only when at least one mesh resolved. A mesh-render-mode system with none
      // throws on the next check.
      if (selectedMeshes.Length > 0) renderer.SetMeshes(selectedMeshes);
      if (renderer.renderMode == ParticleSystemRenderMode.Mesh && selectedMeshes.Length == 0)
        throw new InvalidDataException("Original mesh-rendered particle has no source mesh: " + S(node["name"]));
      // Custom vertex streams are applied only when the flag is set. The stream values are cast
      // directly to the Unity enum.
      if (B(source["m_UseCustomVertexStreams"]))
        renderer.SetActiveVertexStreams(source["m_VertexStreams"].Select(t => (ParticleSystemVertexStream)I(t)).ToList());
      // Registered here on the prefab renderer as well as on each spawned instance's renderers in
      // PlayAtClipPhase.
      DeltaRenderBridge.Register(renderer);
    }

    /// <summary>
    /// Lazy iterator, so its exceptions for missing fields surface only when ApplyRenderer first
    /// enumerates the ids, not at the call.
    /// </summary>
    private static IEnumerable<string> OriginalRendererIds(JObject data, bool material) {
      if (material) {
        if (!(data["m_Materials"] is JArray values))
          throw new InvalidDataException("Original particle material PPtrs absent.");
        // A reference with path id "0" is skipped, so an empty slot adds no material or mesh.
        foreach (JToken value in values) {
          string path = S(value["m_PathID"]);
          if (path != "0") yield return path;
        }
      } else foreach (string field in new[] { "m_Mesh", "m_Mesh1", "m_Mesh2", "m_Mesh3" }) {
        JToken value = data[field] ?? throw new InvalidDataException("Original particle mesh PPtr absent: " + field);
        string path = S(value["m_PathID"]);
        if (path != "0") yield return path;
      }
    }

    /// <summary>
    /// Copies serialized module data onto the live modules. Module structs in Unity write through
    /// to the system, so no reassignment is needed.
    /// </summary>
    private static void ApplyParticle(ParticleSystem particle, JObject data) {
      JObject initial = (JObject)data["InitialModule"];
      var main = particle.main;
      main.duration = F(data["lengthInSec"]); main.loop = B(data["looping"]);
      // playOnAwake is forced off so instances start only when code calls Play or a component
      // does.
      main.prewarm = B(data["prewarm"]); main.playOnAwake = false;
      main.simulationSpeed = F(data["simulationSpeed"]);
      main.useUnscaledTime = B(data["useUnscaledTime"]);
      main.startDelay = Curve(data["startDelay"]); main.startLifetime = Curve(initial["startLifetime"]);
      main.startSpeed = Curve(initial["startSpeed"]); main.startSize3D = B(initial["size3D"]);
      main.startSizeX = Curve(initial["startSize"]); main.startSizeY = Curve(initial["startSizeY"]);
      main.startSizeZ = Curve(initial["startSizeZ"]); main.startRotation3D = B(initial["rotation3D"]);
      main.startRotationX = Curve(initial["startRotationX"]); main.startRotationY = Curve(initial["startRotationY"]);
      // The serialized single-axis field "startRotation" drives Z, matching Unity's use of Z for
      // non-3D rotation.
      main.startRotationZ = Curve(initial["startRotation"]); main.flipRotation = F(initial["randomizeRotationDirection"]);
      main.startColor = Gradient(initial["startColor"]); main.gravityModifier = Curve(initial["gravityModifier"]);
      main.maxParticles = I(initial["maxNumParticles"]);
      main.scalingMode = (ParticleSystemScalingMode)I(data["scalingMode"]);
      // moveWithTransform 1 maps to World space and any other value to Local.
      main.simulationSpace = I(data["moveWithTransform"]) == 1
        ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
      main.cullingMode = (ParticleSystemCullingMode)I(data["cullingMode"]);
      particle.useAutoRandomSeed = B(data["autoRandomSeed"]);
      // The seed is reinterpreted without overflow checking. For example, −1 becomes 4294967295.
      if (!particle.useAutoRandomSeed) particle.randomSeed = unchecked((uint)I(data["randomSeed"]));

      JObject emission = (JObject)data["EmissionModule"];
      var emit = particle.emission;
      emit.enabled = B(emission["enabled"]);
      emit.rateOverTime = Curve(emission["rateOverTime"]);
      emit.rateOverDistance = Curve(emission["rateOverDistance"]);
      var bursts = new List<ParticleSystem.Burst>();
      // Bursts are rebuilt from time, count curve, cycle count and repeat interval, and replace
      // any existing bursts.
      foreach (JObject source in emission["m_Bursts"]) {
        bursts.Add(new ParticleSystem.Burst(F(source["time"]), Curve(source["countCurve"]), I(source["cycleCount"]), F(source["repeatInterval"])));
      }
      emit.SetBursts(bursts.ToArray());

      ApplyShape(particle, (JObject)data["ShapeModule"]);
      JObject module = (JObject)data["SizeModule"];
      var size = particle.sizeOverLifetime; size.enabled = B(module["enabled"]);
      size.separateAxes = B(module["separateAxes"]); size.x = Curve(module["curve"]); size.y = Curve(module["y"]); size.z = Curve(module["z"]);
      module = (JObject)data["RotationModule"];
      var rotation = particle.rotationOverLifetime; rotation.enabled = B(module["enabled"]);
      // As with start rotation, the single "curve" field feeds Z and the named fields feed X and
      // Y.
      rotation.separateAxes = B(module["separateAxes"]); rotation.x = Curve(module["x"]); rotation.y = Curve(module["y"]); rotation.z = Curve(module["curve"]);
      module = (JObject)data["ColorModule"];
      var color = particle.colorOverLifetime; color.enabled = B(module["enabled"]); color.color = Gradient(module["gradient"]);
      ApplyVelocity(particle, (JObject)data["VelocityModule"]);
      module = (JObject)data["InheritVelocityModule"];
      var inherit = particle.inheritVelocity; inherit.enabled = B(module["enabled"]);
      inherit.mode = (ParticleSystemInheritVelocityMode)I(module["m_Mode"]); inherit.curve = Curve(module["m_Curve"]);
      module = (JObject)data["ForceModule"];
      var force = particle.forceOverLifetime; force.enabled = B(module["enabled"]);
      force.x = Curve(module["x"]); force.y = Curve(module["y"]); force.z = Curve(module["z"]);
      force.space = B(module["inWorldSpace"]) ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
      force.randomized = B(module["randomizePerFrame"]);
      ApplyNoise(particle, (JObject)data["NoiseModule"]); ApplyUV(particle, (JObject)data["UVModule"]);
      ApplyTrails(particle, (JObject)data["TrailModule"]);
      module = (JObject)data["SizeBySpeedModule"];
      var sizeBySpeed = particle.sizeBySpeed; sizeBySpeed.enabled = B(module["enabled"]);
      sizeBySpeed.separateAxes = B(module["separateAxes"]); sizeBySpeed.x = Curve(module["curve"]); sizeBySpeed.y = Curve(module["y"]); sizeBySpeed.z = Curve(module["z"]);
      sizeBySpeed.range = V2(module["range"]);
      module = (JObject)data["RotationBySpeedModule"];
      var rotationBySpeed = particle.rotationBySpeed; rotationBySpeed.enabled = B(module["enabled"]);
      rotationBySpeed.separateAxes = B(module["separateAxes"]);
      rotationBySpeed.x = Curve(module["x"]); rotationBySpeed.y = Curve(module["y"]); rotationBySpeed.z = Curve(module["curve"]);
      rotationBySpeed.range = V2(module["range"]);
      module = (JObject)data["ColorBySpeedModule"];
      var colorBySpeed = particle.colorBySpeed; colorBySpeed.enabled = B(module["enabled"]); colorBySpeed.color = Gradient(module["gradient"]); colorBySpeed.range = V2(module["range"]);
      module = (JObject)data["ClampVelocityModule"];
      var clamp = particle.limitVelocityOverLifetime; clamp.enabled = B(module["enabled"]);
      clamp.separateAxes = B(module["separateAxis"]); clamp.limitX = Curve(module["x"]); clamp.limitY = Curve(module["y"]);
      clamp.limitZ = Curve(module["z"]); clamp.limit = Curve(module["magnitude"]); clamp.dampen = F(module["dampen"]);
      clamp.space = B(module["inWorldSpace"]) ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
      clamp.drag = Curve(module["drag"]);
      clamp.multiplyDragByParticleSize = B(module["multiplyDragByParticleSize"]);
      clamp.multiplyDragByParticleVelocity = B(module["multiplyDragByParticleVelocity"]);
      module = (JObject)data["ExternalForcesModule"];
      var external = particle.externalForces; external.enabled = B(module["enabled"]); external.multiplier = F(module["multiplier"]);
      module = (JObject)data["CustomDataModule"];
      var custom = particle.customData; custom.enabled = B(module["enabled"]);
      // Handles two streams, index 0 for Custom1 and 1 for Custom2. Vector mode sets the stored
      // component count and that many curves, and Color mode sets a gradient.
      for (int i = 0; i < 2; i++) {
        var stream = i == 0 ? ParticleSystemCustomData.Custom1 : ParticleSystemCustomData.Custom2;
        var mode = (ParticleSystemCustomDataMode)I(module["mode" + i]);
        custom.SetMode(stream, mode);
        if (mode == ParticleSystemCustomDataMode.Vector) {
          int count = I(module["vectorComponentCount" + i]);
          custom.SetVectorComponentCount(stream, count);
          for (int c = 0; c < count; c++) custom.SetVector(stream, c, Curve(module["vector" + i + "_" + c]));
        }
        // This is the only Gradient call in the shown code that passes convertRgb true.
        if (mode == ParticleSystemCustomDataMode.Color) custom.SetColor(stream, Gradient(module["color" + i], true));
      }
    }

    /// <summary>
    /// Copies shape settings. radius and arc store their value inside nested objects, whose mode,
    /// spread and speed apply only when those objects exist.
    /// </summary>
    private static void ApplyShape(ParticleSystem particle, JObject source) {
      var shape = particle.shape; shape.enabled = B(source["enabled"]);
      shape.shapeType = (ParticleSystemShapeType)I(source["type"]); shape.angle = F(source["angle"]);
      shape.length = F(source["length"]); shape.boxThickness = V(source["boxThickness"]);
      shape.radiusThickness = F(source["radiusThickness"]); shape.donutRadius = F(source["donutRadius"]);
      // The null-conditional turns a missing radius or arc object into 0 instead of an exception.
      shape.radius = F(source["radius"]?["value"]); shape.arc = F(source["arc"]?["value"]);
      shape.position = V(source["m_Position"]); shape.rotation = V(source["m_Rotation"]);
      shape.scale = V(source["m_Scale"], Vector3.one);
      shape.randomDirectionAmount = F(source["randomDirectionAmount"]);
      shape.sphericalDirectionAmount = F(source["sphericalDirectionAmount"]);
      shape.meshShapeType = (ParticleSystemMeshShapeType)I(source["placementMode"]);
      shape.meshMaterialIndex = I(source["m_MeshMaterialIndex"]); shape.normalOffset = F(source["m_MeshNormalOffset"]);
      shape.useMeshMaterialIndex = B(source["m_UseMeshMaterialIndex"]); shape.useMeshColors = B(source["m_UseMeshColors"]);
      shape.alignToDirection = B(source["alignToDirection"]); shape.randomPositionAmount = F(source["randomPositionAmount"]);
      var radius = source["radius"] as JObject; var arc = source["arc"] as JObject;
      if (radius != null) { shape.radiusMode = (ParticleSystemShapeMultiModeValue)I(radius["mode"]); shape.radiusSpread = F(radius["spread"]); shape.radiusSpeed = Curve(radius["speed"]); }
      if (arc != null) { shape.arcMode = (ParticleSystemShapeMultiModeValue)I(arc["mode"]); shape.arcSpread = F(arc["spread"]); shape.arcSpeed = Curve(arc["speed"]); }
      // A mesh shape is assigned only when its path id matches a built mesh. Otherwise the shape
      // keeps no mesh.
      JToken meshToken = source["m_Mesh"]; Mesh mesh;
      if (meshToken != null && meshes.TryGetValue(S(meshToken["m_PathID"]), out mesh)) shape.mesh = mesh;
    }

    /// <summary>
    /// Copies velocity-over-lifetime curves and space. Missing curves become constant zero through
    /// Curve.
    /// </summary>
    private static void ApplyVelocity(ParticleSystem particle, JObject source) {
      var velocity = particle.velocityOverLifetime; velocity.enabled = B(source["enabled"]);
      velocity.x = Curve(source["x"]); velocity.y = Curve(source["y"]); velocity.z = Curve(source["z"]);
      velocity.orbitalX = Curve(source["orbitalX"]); velocity.orbitalY = Curve(source["orbitalY"]); velocity.orbitalZ = Curve(source["orbitalZ"]);
      velocity.orbitalOffsetX = Curve(source["orbitalOffsetX"]); velocity.orbitalOffsetY = Curve(source["orbitalOffsetY"]); velocity.orbitalOffsetZ = Curve(source["orbitalOffsetZ"]);
      velocity.radial = Curve(source["radial"]); velocity.speedModifier = Curve(source["speedModifier"]);
      velocity.space = B(source["inWorldSpace"]) ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
    }
    /// <summary>
    /// Copies noise settings. The serialized "strength" and "remap" fields feed X, and their Y and
    /// Z fields feed the other axes.
    /// </summary>
    private static void ApplyNoise(ParticleSystem particle, JObject source) {
      var noise = particle.noise; noise.enabled = B(source["enabled"]); noise.separateAxes = B(source["separateAxes"]);
      noise.strengthX = Curve(source["strength"]); noise.strengthY = Curve(source["strengthY"]); noise.strengthZ = Curve(source["strengthZ"]);
      noise.frequency = F(source["frequency"]); noise.scrollSpeed = Curve(source["scrollSpeed"]); noise.damping = B(source["damping"]);
      noise.octaveCount = I(source["octaves"]); noise.octaveMultiplier = F(source["octaveMultiplier"]); noise.octaveScale = F(source["octaveScale"]);
      noise.quality = (ParticleSystemNoiseQuality)I(source["quality"]); noise.remapEnabled = B(source["remapEnabled"]);
      noise.remapX = Curve(source["remap"]); noise.remapY = Curve(source["remapY"]); noise.remapZ = Curve(source["remapZ"]);
      noise.positionAmount = Curve(source["positionAmount"]); noise.rotationAmount = Curve(source["rotationAmount"]); noise.sizeAmount = Curve(source["sizeAmount"]);
    }
    /// <summary>
    /// Copies texture-sheet animation settings, casting stored integers straight to Unity enums and
    /// flags.
    /// </summary>
    private static void ApplyUV(ParticleSystem particle, JObject source) {
      var uv = particle.textureSheetAnimation; uv.enabled = B(source["enabled"]); uv.mode = (ParticleSystemAnimationMode)I(source["mode"]);
      uv.numTilesX = I(source["tilesX"]); uv.numTilesY = I(source["tilesY"]); uv.animation = (ParticleSystemAnimationType)I(source["animationType"]);
      uv.frameOverTime = Curve(source["frameOverTime"]); uv.startFrame = Curve(source["startFrame"]);
      uv.cycleCount = I(source["cycles"]); uv.rowIndex = I(source["rowIndex"]);
      uv.uvChannelMask = (UnityEngine.Rendering.UVChannelFlags)I(source["uvChannelMask"]);
    }
    /// <summary>
    /// Copies trail settings. Missing gradients become white through Gradient.
    /// </summary>
    private static void ApplyTrails(ParticleSystem particle, JObject source) {
      var trails = particle.trails; trails.enabled = B(source["enabled"]); trails.mode = (ParticleSystemTrailMode)I(source["mode"]);
      trails.ratio = F(source["ratio"]); trails.lifetime = Curve(source["lifetime"]); trails.minVertexDistance = F(source["minVertexDistance"]);
      trails.textureMode = (ParticleSystemTrailTextureMode)I(source["textureMode"]); trails.ribbonCount = I(source["ribbonCount"]);
      trails.worldSpace = B(source["worldSpace"]); trails.dieWithParticles = B(source["dieWithParticles"]);
      trails.sizeAffectsWidth = B(source["sizeAffectsWidth"]); trails.sizeAffectsLifetime = B(source["sizeAffectsLifetime"]);
      trails.inheritParticleColor = B(source["inheritParticleColor"]); trails.generateLightingData = B(source["generateLightingData"]);
      trails.widthOverTrail = Curve(source["widthOverTrail"]); trails.colorOverLifetime = Gradient(source["colorOverLifetime"]);
      trails.colorOverTrail = Gradient(source["colorOverTrail"]);
    }

    /// <summary>
    /// A missing curve is constant zero. State 1 scales one curve by the scalar, state 2 uses two
    /// curves, state 3 uses minScalar and scalar as two constants, and any other state is a
    /// constant.
    /// </summary>
    private static ParticleSystem.MinMaxCurve Curve(JToken data) {
      if (data == null) return new ParticleSystem.MinMaxCurve(0f);
      float scalar = F(data["scalar"]); int state = I(data["minMaxState"]);
      if (state == 1) return new ParticleSystem.MinMaxCurve(scalar, Animation(data["maxCurve"]));
      if (state == 2) return new ParticleSystem.MinMaxCurve(scalar, Animation(data["minCurve"]), Animation(data["maxCurve"]));
      if (state == 3) return new ParticleSystem.MinMaxCurve(F(data["minScalar"]), scalar);
      return new ParticleSystem.MinMaxCurve(scalar);
    }
    /// <summary>
    /// Builds keyframes from time, value and both slopes. Any wrap setting other than the accepted
    /// value throws through SourceCurveWrap.
    /// </summary>
    private static AnimationCurve Animation(JToken data) {
      if (data == null) return new AnimationCurve();
      var keys = new List<Keyframe>();
      foreach (JObject key in data["m_Curve"]) keys.Add(new Keyframe(F(key["time"]), F(key["value"]), F(key["inSlope"]), F(key["outSlope"])));
      return new AnimationCurve(keys.ToArray()) {
        preWrapMode = SourceCurveWrap(I(data["m_PreInfinity"])),
        postWrapMode = SourceCurveWrap(I(data["m_PostInfinity"]))
      };
    }
    /// <summary>
    /// Only the serialized value 2 is accepted, and it becomes ClampForever. Any other value aborts
    /// the load.
    /// </summary>
    private static WrapMode SourceCurveWrap(int serializedInfinity) =>
      serializedInfinity == 2 ? WrapMode.ClampForever :
      throw new InvalidDataException("Unsupported source curve infinity mode: " + serializedInfinity);
    /// <summary>
    /// A missing gradient is white. States 1 to 4 select a gradient, two colors, two gradients or a
    /// random-color gradient, and any other state is a single color.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Gradient(JToken data, bool convertRgb = false) {
      if (data == null) return new ParticleSystem.MinMaxGradient(Color.white);
      int state = I(data["minMaxState"]);
      if (state == 1) return new ParticleSystem.MinMaxGradient(ColorGradient(data["maxGradient"], convertRgb));
      if (state == 2) return new ParticleSystem.MinMaxGradient(ParticleColor(data["minColor"], convertRgb), ParticleColor(data["maxColor"], convertRgb));
      if (state == 3) return new ParticleSystem.MinMaxGradient(ColorGradient(data["minGradient"], convertRgb), ColorGradient(data["maxGradient"], convertRgb));
      var value = new ParticleSystem.MinMaxGradient(ParticleColor(data["maxColor"], convertRgb));
      // State 4 starts from the max color, then swaps in the gradient and switches the mode to
      // RandomColor.
      if (state == 4) { value.gradient = ColorGradient(data["maxGradient"], convertRgb); value.mode = ParticleSystemGradientMode.RandomColor; }
      return value;
    }
    private static Gradient ColorGradient(JToken data, bool convertRgb = false) {
      var gradient = new Gradient(); if (data == null) return gradient;
      // Key counts are clamped to 1–8, so a zero count still yields one key.
      int colorCount = Mathf.Clamp(I(data["m_NumColorKeys"]), 1, 8);
      int alphaCount = Mathf.Clamp(I(data["m_NumAlphaKeys"]), 1, 8);
      var colorKeys = new GradientColorKey[colorCount];
      var alphaKeys = new GradientAlphaKey[alphaCount];
      // Key times are stored as integers over 65535. For example, 32768 becomes about 0.5.
      for (int i = 0; i < colorCount; i++) colorKeys[i] = new GradientColorKey(ParticleColor(data["key" + i], convertRgb), I(data["ctime" + i]) / 65535f);
      // Alpha keys read the "a" channel of the same keyN objects as the color keys.
      for (int i = 0; i < alphaCount; i++) alphaKeys[i] = new GradientAlphaKey(F(data["key" + i]["a"]), I(data["atime" + i]) / 65535f);
      gradient.SetKeys(colorKeys, alphaKeys);
      gradient.mode = (GradientMode)I(data["m_Mode"]);
      return gradient;
    }
    /// <summary>
    /// Converts only when requested, gamma sampling is set, and the project renders in linear
    /// space. For example, 0.5 then becomes about 0.214, while alpha is unchanged.
    /// </summary>
    private static Color ParticleColor(JToken token, bool convertRgb) {
      Color color = C(token);
      if (!convertRgb || !sourceGammaSampling ||
          QualitySettings.activeColorSpace != ColorSpace.Linear)
        return color;
      return new Color(Mathf.GammaToLinearSpace(color.r), Mathf.GammaToLinearSpace(color.g),
        Mathf.GammaToLinearSpace(color.b), color.a);
    }
    /// <summary>
    /// These readers turn a missing token into "" and a missing or JSON-null token into 0 or false,
    /// so absent fields never throw here.
    /// </summary>
    private static string S(JToken token) => token == null ? "" : token.ToString();
    private static float F(JToken token) => token == null || token.Type == JTokenType.Null ? 0f : token.Value<float>();
    private static int I(JToken token) => token == null || token.Type == JTokenType.Null ? 0 : token.Value<int>();
    private static bool B(JToken token) => token != null && token.Type != JTokenType.Null && token.Value<bool>();
    /// <summary>
    /// Vectors accept either an [x, y] array or an {x, y} object. A missing token gives zero or the
    /// supplied fallback.
    /// </summary>
    private static Vector2 V2(JToken token) => token == null ? Vector2.zero : token is JArray ? new Vector2(F(token[0]), F(token[1])) : new Vector2(F(token["x"]), F(token["y"]));
    private static Vector3 V(JToken token) => V(token, Vector3.zero);
    private static Vector3 V(JToken token, Vector3 fallback) => token == null ? fallback : token is JArray ? new Vector3(F(token[0]), F(token[1]), F(token[2])) : new Vector3(F(token["x"]), F(token["y"]), F(token["z"]));
    /// <summary>
    /// Rotations must be a four-element array in x, y, z, w order. A missing token gives identity.
    /// </summary>
    private static Quaternion Q(JToken token) => token == null ? Quaternion.identity : new Quaternion(F(token[0]), F(token[1]), F(token[2]), F(token[3]));
    /// <summary>
    /// A missing color defaults to opaque white. Otherwise an array or an r/g/b/a object is read.
    /// </summary>
    private static Color C(JToken token) => token == null ? Color.white : token is JArray ? new Color(F(token[0]), F(token[1]), F(token[2]), F(token[3])) : new Color(F(token["r"]), F(token["g"]), F(token["b"]), F(token["a"]));
  }
}
