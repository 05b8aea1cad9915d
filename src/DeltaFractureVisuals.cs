/*
 * Drives a camera color filter for the local player while this character's time-slowing state
 * runs. DeltaFractureVisuals runs each LateUpdate on the character: it eases an intensity value,
 * finds the scene camera of the local viewer who controls this body, attaches a
 * DeltaFractureCameraEffect there and spawns transition objects when the state starts or ends. The
 * camera effect loads a hash-checked shader once per process. Before each render it draws the
 * character's meshes into a mask texture, then blends the filtered image with the intensity. Any
 * load or render failure is logged once and leaves the image unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace FendaVel
{
    /// <summary>
    /// Character-side driver; it owns at most one camera effect and the transition objects it
    /// spawned, and destroys both when the camera changes, the body dies or turns invisible, or the
    /// component is disabled.
    /// </summary>
    public sealed class DeltaFractureVisuals : MonoBehaviour
    {
        /// <summary>
        /// Character components resolved in Awake; LateUpdate treats a missing one as not alive.
        /// </summary>
        private CharacterBody body;
        private DeltaController delta;
        private DeltaFractureCameraEffect effect;
        private Camera sceneCamera;
        /// <summary>
        /// Spawned transition objects, kept so they can be destroyed early; entries destroyed
        /// elsewhere are pruned each frame.
        /// </summary>
        private readonly List<GameObject> transitions = new List<GameObject>();
        private float intensity;
        /// <summary>
        /// Whether the state was active last frame, compared with the current state to detect start
        /// and end edges.
        /// </summary>
        private bool waveActive;
        /// <summary>
        /// Sequence value seen last frame; a change while still active counts as a fresh start, so
        /// a restart without a gap still plays a start transition.
        /// </summary>
        private uint observedFractureSequence;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            delta = GetComponent<DeltaController>();
        }

        private void LateUpdate()
        {
            bool alive = body && delta && body.healthComponent && body.healthComponent.alive;
            float remaining = alive ? delta.FractureRemaining : 0f;
            bool active = remaining > 0f;
            uint sequence = delta ? delta.FractureSequence : 0;
            // Example: active on both frames with the sequence moving from 4 to 5 gives
            // waveStarted true even though waveActive was already true.
            bool waveStarted = active && (!waveActive || sequence != observedFractureSequence);
            bool waveEnded = !active && waveActive;
            // Edge tracking is updated before the early return below, so starts or ends that
            // happen while dead or invisible never spawn a late transition.
            waveActive = active;
            observedFractureSequence = sequence;

            DeltaRig rig = alive ? DeltaEffects.GetBodyRig(body) : null;
            CharacterModel model = rig ? rig.GetComponent<CharacterModel>() : null;
            bool invisible = model && (model.invisibilityCount > 0 || model.visibility == VisibilityLevel.Invisible || model.visibility == VisibilityLevel.Cloaked);
            if (!alive || invisible)
            {
                Clear();
                return;
            }

            // Rises at 3.7 per second and falls at 7.5 per second. From 0, full strength takes
            // about 1/3.7 ≈ 0.27 s; fading from 1 takes about 0.13 s.
            intensity = Mathf.MoveTowards(intensity, remaining > 0f ? 1f : 0f, Time.deltaTime * (remaining > 0f ? 3.7f : 7.5f));
            for (int i = transitions.Count - 1; i >= 0; i--)
            {
                if (!transitions[i])
                {
                    transitions.RemoveAt(i);
                }
            }

            // The camera is searched for only while something is visible. Once intensity is 0 and
            // no transitions remain, owner becomes null and the block below detaches the effect.
            Camera owner = intensity > 0f || transitions.Count > 0 ? FindOwnerCamera() : null;
            // A camera change, including to null, tears everything down first, so the effect and
            // transitions never stay on a camera this body no longer owns.
            if (owner != sceneCamera)
            {
                ClearTransitions();
                Detach();
                sceneCamera = owner;
            }
            if (!sceneCamera)
            {
                return;
            }
            if (!effect)
            {
                // AddComponent runs the effect's OnEnable at once, before Owner is set. The effect
                // only draws while Owner is set, so nothing renders until the next line runs.
                effect = sceneCamera.gameObject.AddComponent<DeltaFractureCameraEffect>();
                effect.Owner = this;
            }
            effect.Intensity = intensity;
            if (waveStarted || waveEnded)
            {
                // The active flag tells the spawner which transition to build: true at a start
                // edge, false at an end edge.
                GameObject transition = DeltaEffects.SpawnFractureTransition(body, sceneCamera, active);
                if (transition)
                {
                    transitions.Add(transition);
                }
            }
        }

        /// <summary>
        /// Model transform from the ModelLocator, read by the camera effect each frame to find the
        /// meshes to mask; null when there is no locator.
        /// </summary>
        internal Transform ModelRoot
        {
            get
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                return locator ? locator.modelTransform : null;
            }
        }

        /// <summary>
        /// Returns the enabled scene camera of a HUD that both targets this object and belongs to a
        /// local viewer whose cached body is this object. Other players and spectators watching
        /// this character get no filter.
        /// </summary>
        private Camera FindOwnerCamera()
        {
            foreach (var hud in HUD.readOnlyInstanceList)
            {
                if (hud && hud.targetBodyObject == gameObject &&
                    hud.localUserViewer != null && hud.localUserViewer.cachedBodyObject == gameObject &&
                    hud.cameraRigController && hud.cameraRigController.sceneCam &&
                    hud.cameraRigController.sceneCam.enabled)
                {
                    return hud.cameraRigController.sceneCam;
                }
            }
            return null;
        }

        /// <summary>
        /// Zeroes and disables the effect before Destroy. Destroy is deferred to the end of the
        /// frame, and disabling runs the effect's OnDisable now, which removes its command buffer
        /// and restores post-processing settings at once.
        /// </summary>
        private void Detach()
        {
            if (effect)
            {
                effect.Intensity = 0f;
                effect.Owner = null;
                effect.enabled = false;
                Destroy(effect);
            }
            effect = null;
            sceneCamera = null;
        }

        private void ClearTransitions()
        {
            foreach (GameObject transition in transitions)
            {
                if (transition)
                {
                    Destroy(transition);
                }
            }
            transitions.Clear();
        }

        private void Clear()
        {
            ClearTransitions();
            Detach();
            intensity = 0f;
        }

        /// <summary>
        /// After clearing, the edge state is set to the live state, so re-enabling during a running
        /// state does not play a start transition.
        /// </summary>
        private void OnDisable()
        {
            Clear();
            waveActive = body && delta && body.healthComponent && body.healthComponent.alive && delta.FractureRemaining > 0f;
            observedFractureSequence = delta ? delta.FractureSequence : 0;
        }

        private void OnDestroy()
        {
            Clear();
        }
    }

    /// <summary>
    /// Camera-side renderer; it lives on the owner's scene camera, reads Owner and Intensity each
    /// frame, and owns its materials, mask texture and command buffer.
    /// </summary>
    public sealed class DeltaFractureCameraEffect : MonoBehaviour
    {
        internal DeltaFractureVisuals Owner;
        internal float Intensity;

        /// <summary>
        /// Static load state shared by every instance: the bundle and shader load at most once per
        /// process, and a failure is not retried.
        /// </summary>
        private static AssetBundle bundle;
        private static Shader sourceShader;
        private static Newtonsoft.Json.Linq.JObject manifest;
        private static Newtonsoft.Json.Linq.JObject adaptation;
        private static bool attempted;
        /// <summary>
        /// Set after the first warning so that repeated failures across frames and instances log
        /// only once.
        /// </summary>
        private static bool reported;
        private Material material;
        private Material maskMaterial;
        private readonly MaterialPropertyBlock maskProperties = new MaterialPropertyBlock();
        private Camera cameraSource;
        private RenderTexture mask;
        private UnityEngine.Rendering.CommandBuffer maskCommands;
        /// <summary>
        /// Once set, this instance stops drawing and only copies the image until it is destroyed.
        /// </summary>
        private bool renderFailed;
        private bool maskReady;
        private MonoBehaviour postProcessLayer;
        private System.Reflection.FieldInfo directBlitField;
        /// <summary>
        /// Value of the post-process layer's direct-blit flag before this component changed it;
        /// restored on disable.
        /// </summary>
        private bool savedDirectBlit;
        private bool directBlitOwned;
        private bool depthModeOwned;

        /// <summary>
        /// Asset folder next to the plugin assembly; both JSON files and the bundle are read from
        /// here.
        /// </summary>
        private static string DirectoryPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "TimeFracture");
            }
        }

        /// <summary>
        /// Lets the plugin pay the file read, hash and bundle load early; the result is cached by
        /// LoadSource.
        /// </summary>
        internal static void Preload()
        {
            LoadSource();
        }

        private void OnEnable()
        {
            cameraSource = GetComponent<Camera>();
            // The depth flag is added only if missing, and depthModeOwned records this so that
            // restore clears only a flag this component added.
            if (cameraSource && (cameraSource.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                cameraSource.depthTextureMode |= DepthTextureMode.Depth;
                depthModeOwned = true;
            }

            // Keep RoR2's PostProcessLayer from blitting straight to the camera target,
            // so this effect receives the image.
            try
            {
                foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
                {
                    if (!component || component.GetType().FullName != "UnityEngine.Rendering.PostProcessing.PostProcessLayer")
                    {
                        continue;
                    }

                    System.Reflection.FieldInfo field = component.GetType().GetField(
                        "finalBlitToCameraTarget",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public);
                    // Any other field shape throws, which sets renderFailed, so the effect stays
                    // inert rather than guess at the layer's behavior.
                    if (field == null || field.FieldType != typeof(bool))
                    {
                        throw new MissingFieldException("PostProcessLayer.finalBlitToCameraTarget changed.");
                    }
                    postProcessLayer = component;
                    directBlitField = field;
                    savedDirectBlit = (bool)field.GetValue(component);
                    // Ownership is taken only when the flag was true. If it was already false,
                    // nothing is changed and nothing is restored later.
                    directBlitOwned = savedDirectBlit;
                    if (directBlitOwned)
                    {
                        field.SetValue(component, false);
                    }
                    break;
                }
            }
            catch (Exception error)
            {
                renderFailed = true;
                Warn(error);
            }
        }

        private void RestorePostProcessing()
        {
            // The saved value is written back only if the flag still reads false, so a value
            // another component has set since is left alone.
            if (directBlitOwned && postProcessLayer && directBlitField != null && (bool)directBlitField.GetValue(postProcessLayer) == false)
            {
                directBlitField.SetValue(postProcessLayer, savedDirectBlit);
            }
            directBlitOwned = false;
            postProcessLayer = null;
            directBlitField = null;
            if (depthModeOwned && cameraSource)
            {
                cameraSource.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            depthModeOwned = false;
        }

        private static bool LoadSource()
        {
            if (attempted)
            {
                // Later calls return the cached outcome. After a failure sourceShader is null, so
                // every later call returns false without touching the disk.
                return sourceShader && sourceShader.isSupported && sourceShader.passCount == 1;
            }
            attempted = true;
            try
            {
                manifest = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(DirectoryPath, "witchtime-shader-manifest.json")));
                adaptation = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(DirectoryPath, "render-adaptation.json")));
                string collection = (string)manifest["collectionFile"];
                // The manifest must name the expected bundle file and report both validation flags
                // as true before the bundle is even hashed.
                if (collection != "original-witchtime-color-player-2021.bundle" ||
                    !(bool)manifest["offlineBoundsAndParameterValidationPassed"] ||
                    !(bool)manifest["exactOriginalDXBCPreserved"])
                {
                    throw new InvalidDataException("Invalid original color shader collection.");
                }
                string bundlePath = Path.Combine(DirectoryPath, collection);
                string hash;
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                using (FileStream stream = File.OpenRead(bundlePath))
                {
                    // SHA-256 of the file as lowercase hex without separators, the form it is
                    // compared against in the manifest.
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
                if (hash != (string)manifest["sha256"])
                {
                    throw new InvalidDataException("Original color shader hash mismatch.");
                }

                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle)
                {
                    sourceShader = bundle.LoadAsset<Shader>((string)manifest["asset"]);
                }
                // The single-pass check matters because OnRenderImage always blits with pass 0.
                if (!sourceShader || !sourceShader.isSupported || sourceShader.passCount != 1)
                {
                    throw new InvalidDataException("Original color draw shader is unsupported.");
                }
                Debug.Log("Delta time fracture v134: original BH3 GlareCompositionEx color pass loaded; inversion and circular gray mask removed.");
                return true;
            }
            catch (Exception error)
            {
                Warn(error);
                return false;
            }
        }


        private static void Warn(Exception error)
        {
            if (!reported)
            {
                reported = true;
                Debug.LogWarning("Delta original time-fracture color filter: " + error.Message);
            }
        }

        /// <summary>
        /// Builds both materials on first use and returns true once they exist. A missing shader or
        /// camera returns false, so the frame is only copied; a missing built-in shader throws and
        /// the caller disables the effect.
        /// </summary>
        private bool Prepare()
        {
            if (material && maskMaterial)
            {
                return true;
            }
            if (!LoadSource())
            {
                return false;
            }
            if (!cameraSource)
            {
                cameraSource = GetComponent<Camera>();
            }
            if (!cameraSource)
            {
                return false;
            }

            if (material)
            {
                Destroy(material);
            }
            material = new Material(sourceShader);
            material.name = "Delta owned original color pass";
            material.hideFlags = HideFlags.HideAndDontSave;
            // Each neutral default becomes a Vector4 from the first four elements of a JSON array,
            // or a float otherwise. The four settings after the loop are written last, so they
            // override any defaults of the same name.
            foreach (Newtonsoft.Json.Linq.JProperty property in ((Newtonsoft.Json.Linq.JObject)manifest["neutralDefaults"]).Properties())
            {
                Newtonsoft.Json.Linq.JArray vector = property.Value as Newtonsoft.Json.Linq.JArray;
                if (vector != null)
                {
                    material.SetVector(property.Name, new Vector4((float)vector[0], (float)vector[1], (float)vector[2], (float)vector[3]));
                }
                else
                {
                    material.SetFloat(property.Name, (float)property.Value);
                }
            }
            material.SetVector("_SepiaColor", new Vector4(0f, 0f, 0f, 1f));
            material.SetFloat("_SepiaScale", 1f);
            material.SetFloat("_SepiaAntiHue", 0f);
            material.SetFloat("_DiscardAlpha", 0f);

            System.Reflection.MethodInfo findBuiltin = typeof(Shader).GetMethod(
                "FindBuiltin",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                null,
                new Type[] { typeof(string) },
                null);
            // The built-in shader is reached through a non-public static Shader method by
            // reflection, and its name and support are checked before use.
            Shader builtin = findBuiltin == null ? null : findBuiltin.Invoke(null, new object[] { "Hidden/Internal-Colored" }) as Shader;
            if (!builtin || builtin.name != "Hidden/Internal-Colored" || !builtin.isSupported)
            {
                throw new InvalidDataException("Native actor-mask shader is unavailable.");
            }
            maskMaterial = new Material(builtin);
            maskMaterial.name = "Delta local actor preservation mask";
            maskMaterial.hideFlags = HideFlags.HideAndDontSave;
            // The mask shader writes opaque black with no blending and no depth writes, and tests
            // LessEqual against the camera depth. Only the visible parts of the character turn
            // black; parts hidden behind scenery stay white.
            maskMaterial.SetColor("_Color", Color.black);
            maskMaterial.SetInt("_SrcBlend", (int)BlendMode.One);
            maskMaterial.SetInt("_DstBlend", (int)BlendMode.Zero);
            maskMaterial.SetInt("_Cull", (int)CullMode.Off);
            maskMaterial.SetInt("_ZWrite", 0);
            maskMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            maskProperties.SetColor("_Color", Color.black);
            return true;
        }

        /// <summary>
        /// Runs before the camera culls. It rebuilds the mask commands for this frame and sets
        /// maskReady, which OnRenderImage checks.
        /// </summary>
        private void OnPreCull()
        {
            maskReady = false;
            if (!Owner || Intensity <= 0f || renderFailed)
            {
                RemoveCommands();
                return;
            }
            try
            {
                if (!Prepare())
                {
                    return;
                }
                int width = Mathf.Max(1, cameraSource.scaledPixelWidth);
                int height = Mathf.Max(1, cameraSource.scaledPixelHeight);
                int msaa = 1;
                // In forward rendering with MSAA, the mask must use the same sample count as the
                // camera depth buffer it is bound with in the command buffer.
                if (cameraSource.actualRenderingPath == RenderingPath.Forward && cameraSource.allowMSAA)
                {
                    msaa = cameraSource.targetTexture ? cameraSource.targetTexture.antiAliasing : Mathf.Max(1, QualitySettings.antiAliasing);
                }
                // The mask is sized to the full scaled pixel size, so a partial viewport would put
                // it out of line with the image; this throws and disables the effect instead.
                if (cameraSource.rect != new Rect(0f, 0f, 1f, 1f))
                {
                    throw new InvalidOperationException("Time-fracture mask needs a full owner scene-camera viewport.");
                }
                // The texture is rebuilt on size or sample-count changes. Existing commands are
                // removed first because they reference the old texture.
                if (!mask || !mask.IsCreated() || mask.width != width || mask.height != height || mask.antiAliasing != msaa)
                {
                    RemoveCommands();
                    if (mask)
                    {
                        mask.Release();
                        Destroy(mask);
                    }
                    mask = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    mask.antiAliasing = msaa;
                    mask.bindTextureMS = false;
                    mask.name = "Delta owned character color mask";
                    mask.filterMode = FilterMode.Point;
                    mask.wrapMode = TextureWrapMode.Clamp;
                    if (!mask.Create())
                    {
                        throw new InvalidOperationException("Actor preservation mask allocation failed.");
                    }
                }
                if (maskCommands == null)
                {
                    maskCommands = new UnityEngine.Rendering.CommandBuffer();
                    maskCommands.name = "Delta local character color preservation";
                    cameraSource.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, maskCommands);
                }
                maskCommands.Clear();
                maskCommands.SetRenderTarget(mask, BuiltinRenderTextureType.Depth);
                // The color is cleared to white while the depth buffer is kept, so the LessEqual
                // test in the mask material occludes correctly.
                maskCommands.ClearRenderTarget(false, true, Color.white);
                Transform root = Owner.ModelRoot;
                int drawn = 0;
                if (root)
                {
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
                    {
                        // Only enabled MeshRenderer components with a MeshFilter mesh and skinned
                        // mesh renderers are masked; other renderer types are skipped.
                        if (!renderer || !renderer.enabled || renderer.forceRenderingOff || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                        {
                            continue;
                        }
                        // Skips renderers on layers this camera does not draw, so the mask matches
                        // what is actually on screen.
                        if ((cameraSource.cullingMask & (1 << renderer.gameObject.layer)) == 0)
                        {
                            continue;
                        }
                        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                        MeshFilter filter = skinned ? null : renderer.GetComponent<MeshFilter>();
                        Mesh mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                        if (!mesh)
                        {
                            continue;
                        }
                        for (int meshPart = 0; meshPart < mesh.subMeshCount; meshPart++)
                        {
                            // A skinned mesh is drawn through its renderer, in its current pose.
                            if (skinned)
                            {
                                maskCommands.DrawRenderer(renderer, maskMaterial, meshPart, 0);
                            }
                            else
                            {
                                maskCommands.DrawMesh(mesh, renderer.localToWorldMatrix, maskMaterial, meshPart, 0, maskProperties);
                            }
                        }
                        drawn += 1;
                    }
                }
                maskCommands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                // With no mesh drawn the mask is all white, so OnRenderImage copies the image
                // instead of filtering it.
                maskReady = drawn > 0;
            }
            catch (Exception error)
            {
                renderFailed = true;
                RemoveCommands();
                Warn(error);
            }
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            try
            {
                // Any unmet condition falls back to a plain copy, so the camera always receives an
                // image.
                if (!Owner || Intensity <= 0f || renderFailed || !maskReady || !material || !mask)
                {
                    Graphics.Blit(source, destination);
                    return;
                }
                material.SetTexture("_MainTex", source);
                material.SetTexture("_SepiaColorMaskTex", mask);
                material.SetVector("_MainTexScaleOffset", new Vector4(1f, 1f, 0f, 0f));
                // Texel size packed as (1/width, 1/height, width, height); for a 1920x1080 source
                // that is about (0.00052, 0.00093, 1920, 1080).
                material.SetVector("_MainTexTexelSize", new Vector4(1f / source.width, 1f / source.height, source.width, source.height));
                float environmentBrightness = Mathf.Clamp01((float)adaptation["environmentDisplayBrightness"]);
                float graphicsBrightness = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? Mathf.GammaToLinearSpace(environmentBrightness)
                    : environmentBrightness;
                // Example: a configured brightness of 0.5 in linear color space becomes about
                // 0.214, giving a ratio near 0.786 times Intensity. At Intensity 0 the ratio is 0.
                material.SetFloat("_PostProcessRatio", (1f - graphicsBrightness) * Intensity);
                Graphics.Blit(source, destination, material, 0);
            }
            catch (Exception error)
            {
                renderFailed = true;
                Warn(error);
                Graphics.Blit(source, destination);
            }
        }

        /// <summary>
        /// Idempotent; the buffer is removed from the camera before it is released, and the null
        /// field marks that OnPreCull must create a new one.
        /// </summary>
        private void RemoveCommands()
        {
            if (maskCommands == null)
            {
                return;
            }
            if (cameraSource)
            {
                cameraSource.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, maskCommands);
            }
            maskCommands.Release();
            maskCommands = null;
        }

        /// <summary>
        /// Restoring here, not only in OnDestroy, lets Detach hand post-processing back within the
        /// same frame.
        /// </summary>
        private void OnDisable()
        {
            RemoveCommands();
            maskReady = false;
            RestorePostProcessing();
        }

        /// <summary>
        /// Releases everything this instance created. The static bundle and shader stay loaded for
        /// later instances.
        /// </summary>
        private void OnDestroy()
        {
            RemoveCommands();
            RestorePostProcessing();
            if (material)
            {
                Destroy(material);
            }
            if (maskMaterial)
            {
                Destroy(maskMaterial);
            }
            if (mask)
            {
                mask.Release();
                Destroy(mask);
            }
            Owner = null;
        }
    }
}
