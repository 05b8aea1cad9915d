// Stand-in for the host game's character model presentation: renderer infos and their materials applied
// through the hookable update methods, visibility, skins, so the plug-in's code runs.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible, AllParts }

    public class CharacterModel : MonoBehaviour {
        [Serializable] public struct RendererInfo {
            public Renderer renderer;
            public Material defaultMaterial;
            public string defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
        [Serializable] public struct LightInfo { }

        static readonly List<CharacterModel> instances = new List<CharacterModel>();

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public LightInfo[] baseLightInfos = new LightInfo[0];
        public bool autoPopulateLightInfos;
        public ScriptableObject itemDisplayRuleSet;
        public List<Transform> gameObjectActivationTransforms = new List<Transform>();
        public List<Transform> customGameObjectActivationTransforms = new List<Transform>();
        public RendererVisiblity visibilityChecker;
        public bool CharacterOnScreen, fullBodyPing, forceUpdate, disableFade;
        public int invisibilityCount;
        public float corpseFade = 1f, speedFade = 1f;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        SkinnedMeshRenderer mainSkinnedMeshRenderer;
        bool materialsDirty = true;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        internal void SetMainSkinnedMeshRenderer(SkinnedMeshRenderer renderer) { mainSkinnedMeshRenderer = renderer; }

        public static void OnSceneCameraPreRender(SceneCamera sceneCamera) =>
            On.RoR2.CharacterModel.Run_OnSceneCameraPreRender(camera => {
                foreach (var model in instances.ToArray()) if (model) model.UpdateForCamera(camera ? camera.cameraRigController : null);
            }, sceneCamera);

        void UpdateForCamera(CameraRigController cameraRigController) =>
            On.RoR2.CharacterModel.Run_UpdateForCamera((self, rig) => {
                // Visibility here depends only on invisibilityCount, so a model is never Cloaked
                // or Revealed, unlike the game, where a cloaked body's model is drawn cloaked.
                self.visibility = self.invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;
                if (self.materialsDirty || self.forceUpdate) self.UpdateMaterials();
            }, this, cameraRigController);

        void UpdateMaterials() =>
            On.RoR2.CharacterModel.Run_UpdateMaterials(self => {
                foreach (var info in self.baseRendererInfos) self.UpdateRendererMaterials(info.renderer, info.defaultMaterial, info.ignoreOverlays);
                self.materialsDirty = false; self.forceUpdate = false;
            }, this);

        /// <summary>
        /// The ignoreOverlays argument goes unused and no overlay materials are added: each
        /// renderer only gets its default material, whereas the game also layers buff overlays
        /// unless a renderer ignores them.
        /// </summary>
        void UpdateRendererMaterials(Renderer renderer, Material defaultMaterial, bool ignoreOverlays) =>
            On.RoR2.CharacterModel.Run_UpdateRendererMaterials((self, r, material, ignore) => {
                if (r) r.sharedMaterial = material;
            }, this, renderer, defaultMaterial, ignoreOverlays);
    }

    public class RendererVisiblity : MonoBehaviour {
        public enum DistanceClass { Near, Medium, Far, VeryFar }
        public CharacterModel parentModel;
        public Animator animatorToUpdateOnceWhenVisible;
        public DistanceClass approxDistance;
        public bool isVisible = true, shouldUpdateVisuals = true;
    }

    public class SkinDefParams : ScriptableObject {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
    }

    public class SkinDef : ScriptableObject {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
    }

    public class ModelSkinController : MonoBehaviour {
        [Serializable] public struct AsyncPrefabInstantiationData { }
        public SkinDef[] skins = new SkinDef[0];
        public AsyncPrefabInstantiationData[] prefabInstantiationDatas = new AsyncPrefabInstantiationData[0];
        public int currentSkinIndex { get; private set; } = -1;
        public event Action<int> onSkinApplied;

        public void ApplySkin(int skinIndex) {
            var skin = skinIndex >= 0 && skinIndex < skins.Length ? skins[skinIndex] : null;
            if (!skin) return;
            var model = GetComponent<CharacterModel>();
            // Only renderer infos and object activations are applied; mesh, projectile ghost,
            // minion and light replacements are left out, unlike the game's skin application,
            // which also swaps meshes.
            if (model && skin.skinDefParams) model.baseRendererInfos = (CharacterModel.RendererInfo[])skin.skinDefParams.rendererInfos.Clone();
            if (skin.skinDefParams) foreach (var a in skin.skinDefParams.gameObjectActivations) if (a.gameObject) a.gameObject.SetActive(a.shouldActivate);
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }
}
