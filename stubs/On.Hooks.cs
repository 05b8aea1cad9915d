// Stand-in for the hook library's generated On.* hooks: each hooked host method runs the chain of
// subscribed handlers around its own body (the last subscribed is outermost), so the plug-in's hooks run.
using System;
using System.Collections.Generic;

namespace On {
    // Stand-in only: what the example and tests read to show which hooks are installed.
    public static class Hooks {
        internal static readonly List<Func<(string Hook, int Handlers)>> chains = new List<Func<(string, int)>>();
        public static Dictionary<string, int> Installed() {
            var result = new Dictionary<string, int>();
            foreach (var chain in chains) { var (hook, handlers) = chain(); if (handlers > 0) result[hook] = handlers; }
            return result;
        }
    }

    internal sealed class HookChain<H> where H : Delegate {
        readonly List<H> list = new List<H>();
        public HookChain() => Hooks.chains.Add(() => (typeof(H).DeclaringType.FullName + "." + typeof(H).Name.Substring(5), list.Count));
        public void Add(H h) { if (h != null) list.Add(h); }
        public void Remove(H h) { int i = list.LastIndexOf(h); if (i >= 0) list.RemoveAt(i); }
        public H[] Snapshot => list.ToArray();
    }
}

namespace On.RoR2 {
    public static class Language {
        public delegate void orig_LoadStrings(global::RoR2.Language self);
        public delegate void hook_LoadStrings(orig_LoadStrings orig, global::RoR2.Language self);
        static readonly HookChain<hook_LoadStrings> loadStringsHooks = new HookChain<hook_LoadStrings>();
        public static event hook_LoadStrings LoadStrings { add => loadStringsHooks.Add(value); remove => loadStringsHooks.Remove(value); }
        internal static void Run_LoadStrings(orig_LoadStrings orig, global::RoR2.Language self) {
            foreach (var h in loadStringsHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(self);
        }
    }

    public static class HealthComponent {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly HookChain<hook_TakeDamageProcess> takeDamageProcessHooks = new HookChain<hook_TakeDamageProcess>();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => takeDamageProcessHooks.Add(value); remove => takeDamageProcessHooks.Remove(value); }
        internal static void Run_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) {
            foreach (var h in takeDamageProcessHooks.Snapshot) { var inner = orig; orig = (a0, a1) => h(inner, a0, a1); }
            orig(self, damageInfo);
        }
        public delegate float orig_GetBarrierDecayRate(global::RoR2.HealthComponent self);
        public delegate float hook_GetBarrierDecayRate(orig_GetBarrierDecayRate orig, global::RoR2.HealthComponent self);
        static readonly HookChain<hook_GetBarrierDecayRate> getBarrierDecayRateHooks = new HookChain<hook_GetBarrierDecayRate>();
        public static event hook_GetBarrierDecayRate GetBarrierDecayRate { add => getBarrierDecayRateHooks.Add(value); remove => getBarrierDecayRateHooks.Remove(value); }
        internal static float Run_GetBarrierDecayRate(orig_GetBarrierDecayRate orig, global::RoR2.HealthComponent self) {
            foreach (var h in getBarrierDecayRateHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            return orig(self);
        }
    }

    public static class CharacterBody {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        static readonly HookChain<hook_RecalculateStats> recalculateStatsHooks = new HookChain<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStatsHooks.Add(value); remove => recalculateStatsHooks.Remove(value); }
        internal static void Run_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self) {
            foreach (var h in recalculateStatsHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(self);
        }
    }

    public static class GenericSkill {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.GenericSkill self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.GenericSkill self, float deltaTime);
        static readonly HookChain<hook_ManagedFixedUpdate> managedFixedUpdateHooks = new HookChain<hook_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => managedFixedUpdateHooks.Add(value); remove => managedFixedUpdateHooks.Remove(value); }
        internal static void Run_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.GenericSkill self, float deltaTime) {
            foreach (var h in managedFixedUpdateHooks.Snapshot) { var inner = orig; orig = (a0, a1) => h(inner, a0, a1); }
            orig(self, deltaTime);
        }
    }

    public static class GlobalEventManager {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        static readonly HookChain<hook_OnHitEnemy> onHitEnemyHooks = new HookChain<hook_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => onHitEnemyHooks.Add(value); remove => onHitEnemyHooks.Remove(value); }
        internal static void Run_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim) {
            foreach (var h in onHitEnemyHooks.Snapshot) { var inner = orig; orig = (a0, a1, a2) => h(inner, a0, a1, a2); }
            orig(self, damageInfo, victim);
        }
    }

    public static class CharacterModel {
        public delegate void orig_UpdateForCamera(global::RoR2.CharacterModel self, global::RoR2.CameraRigController cameraRigController);
        public delegate void hook_UpdateForCamera(orig_UpdateForCamera orig, global::RoR2.CharacterModel self, global::RoR2.CameraRigController cameraRigController);
        static readonly HookChain<hook_UpdateForCamera> updateForCameraHooks = new HookChain<hook_UpdateForCamera>();
        public static event hook_UpdateForCamera UpdateForCamera { add => updateForCameraHooks.Add(value); remove => updateForCameraHooks.Remove(value); }
        internal static void Run_UpdateForCamera(orig_UpdateForCamera orig, global::RoR2.CharacterModel self, global::RoR2.CameraRigController cameraRigController) {
            foreach (var h in updateForCameraHooks.Snapshot) { var inner = orig; orig = (a0, a1) => h(inner, a0, a1); }
            orig(self, cameraRigController);
        }
        public delegate void orig_UpdateMaterials(global::RoR2.CharacterModel self);
        public delegate void hook_UpdateMaterials(orig_UpdateMaterials orig, global::RoR2.CharacterModel self);
        static readonly HookChain<hook_UpdateMaterials> updateMaterialsHooks = new HookChain<hook_UpdateMaterials>();
        public static event hook_UpdateMaterials UpdateMaterials { add => updateMaterialsHooks.Add(value); remove => updateMaterialsHooks.Remove(value); }
        internal static void Run_UpdateMaterials(orig_UpdateMaterials orig, global::RoR2.CharacterModel self) {
            foreach (var h in updateMaterialsHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(self);
        }
        public delegate void orig_UpdateRendererMaterials(global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays);
        public delegate void hook_UpdateRendererMaterials(orig_UpdateRendererMaterials orig, global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays);
        static readonly HookChain<hook_UpdateRendererMaterials> updateRendererMaterialsHooks = new HookChain<hook_UpdateRendererMaterials>();
        public static event hook_UpdateRendererMaterials UpdateRendererMaterials { add => updateRendererMaterialsHooks.Add(value); remove => updateRendererMaterialsHooks.Remove(value); }
        internal static void Run_UpdateRendererMaterials(orig_UpdateRendererMaterials orig, global::RoR2.CharacterModel self, global::UnityEngine.Renderer renderer, global::UnityEngine.Material defaultMaterial, bool ignoreOverlays) {
            foreach (var h in updateRendererMaterialsHooks.Snapshot) { var inner = orig; orig = (a0, a1, a2, a3) => h(inner, a0, a1, a2, a3); }
            orig(self, renderer, defaultMaterial, ignoreOverlays);
        }
        public delegate void orig_OnSceneCameraPreRender(global::RoR2.SceneCamera sceneCamera);
        public delegate void hook_OnSceneCameraPreRender(orig_OnSceneCameraPreRender orig, global::RoR2.SceneCamera sceneCamera);
        static readonly HookChain<hook_OnSceneCameraPreRender> onSceneCameraPreRenderHooks = new HookChain<hook_OnSceneCameraPreRender>();
        public static event hook_OnSceneCameraPreRender OnSceneCameraPreRender { add => onSceneCameraPreRenderHooks.Add(value); remove => onSceneCameraPreRenderHooks.Remove(value); }
        internal static void Run_OnSceneCameraPreRender(orig_OnSceneCameraPreRender orig, global::RoR2.SceneCamera sceneCamera) {
            foreach (var h in onSceneCameraPreRenderHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(sceneCamera);
        }
    }
}

namespace On.RoR2.UI {
    public static class HUD {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        static readonly HookChain<hook_Awake> awakeHooks = new HookChain<hook_Awake>();
        public static event hook_Awake Awake { add => awakeHooks.Add(value); remove => awakeHooks.Remove(value); }
        internal static void Run_Awake(orig_Awake orig, global::RoR2.UI.HUD self) {
            foreach (var h in awakeHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(self);
        }
    }
}

namespace On.EntityStates {
    public static class EntityState {
        public delegate float orig_GetDeltaTime(global::EntityStates.EntityState self);
        public delegate float hook_GetDeltaTime(orig_GetDeltaTime orig, global::EntityStates.EntityState self);
        static readonly HookChain<hook_GetDeltaTime> getDeltaTimeHooks = new HookChain<hook_GetDeltaTime>();
        public static event hook_GetDeltaTime GetDeltaTime { add => getDeltaTimeHooks.Add(value); remove => getDeltaTimeHooks.Remove(value); }
        internal static float Run_GetDeltaTime(orig_GetDeltaTime orig, global::EntityStates.EntityState self) {
            foreach (var h in getDeltaTimeHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            return orig(self);
        }
        public delegate void orig_Update(global::EntityStates.EntityState self);
        public delegate void hook_Update(orig_Update orig, global::EntityStates.EntityState self);
        static readonly HookChain<hook_Update> updateHooks = new HookChain<hook_Update>();
        public static event hook_Update Update { add => updateHooks.Add(value); remove => updateHooks.Remove(value); }
        internal static void Run_Update(orig_Update orig, global::EntityStates.EntityState self) {
            foreach (var h in updateHooks.Snapshot) { var inner = orig; orig = (a0) => h(inner, a0); }
            orig(self);
        }
    }
}
