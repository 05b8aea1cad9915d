// The host example's effects and kinetic meter: after each word a line with every effect the plug-in spawned during
// it (through the game's effect manager, or as its own effect objects on the body or on the player's camera), with
// the time it appeared, the HUD's kinetic meter as shown (its visible layers, each bar with its fill amount) and, while
// the time fracture's colour filter sits on the player's camera, its intensity.
using System.Collections.Generic;
using System.Linq;
using FendaVel;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace HostExample
{
    public sealed partial class Play
    {
        // Every effect seen since the example started, as "name on where", in spawn order.
        private static readonly List<(float Time, string Effect)> spawnedEffects = new List<(float, string)>();
        private static readonly HashSet<GameObject> seenEffects = new HashSet<GameObject>();
        // The word "sp N" sets the SP meter (the special needs 50).
        private static readonly int effectLines = WatchEffects() + Line(p => p.EffectLine())
            + Add("sp", 1, (p, a) => p.Meters.Sp = Number(a[0]));
        private readonly int firstEffect = spawnedEffects.Count;
        private int effectsShown = spawnedEffects.Count;

        public IEnumerable<string> Effects => spawnedEffects.Skip(firstEffect).Select(e => e.Effect);

        private static int WatchEffects()
        {
            EffectManager.onEffectSpawned += (prefab, data) =>
            {
                GameObject owner = data.ResolveNetworkedObjectReference();
                spawnedEffects.Add((Time.fixedTime, prefab.name + " on " + F($"({data.origin.x:0.#}, {data.origin.y:0.#}, {data.origin.z:0.#}) for ") + (owner ? owner.name : "nobody")));
            };
            HostLoop.Render += FindNewEffects;
            return 1;
        }

        // After each frame: the plug-in's own effect objects not seen before (those spawned by the manager are counted there).
        private static void FindNewEffects()
        {
            var effects = Object.FindObjectsOfType<DeltaOriginalEffectInstance>().Where(e => !e.GetComponent<EffectComponent>()).Select(e => e.gameObject)
                .Concat(Object.FindObjectsOfType<DeltaOwnerCameraPaint>().Select(e => e.gameObject));
            foreach (GameObject effect in effects.ToList())
            {
                if (!seenEffects.Add(effect)) continue;
                CharacterBody body = effect.GetComponentInParent<CharacterBody>();
                Camera camera = effect.GetComponentInParent<Camera>();
                spawnedEffects.Add((Time.fixedTime, effect.name + " on " + (body ? body.name + " at " + effect.transform.parent.name : camera ? "camera " + camera.name : "scene")));
            }
            seenEffects.RemoveWhere(e => !e);
        }

        // The HUD the game woke for the player's view of the body.
        public RoR2.UI.HUD Hud => RoR2.UI.HUD.readOnlyInstanceList.FirstOrDefault(h => h && h.targetBodyObject == Body.gameObject);

        // The kinetic meter's shown layers on the player's HUD: each bar with its fill amount, the others with -1.
        public Dictionary<string, float> Meter()
        {
            var shown = new Dictionary<string, float>();
            RoR2.UI.HUD hud = Hud;
            Transform meter = hud && hud.mainUIPanel ? hud.mainUIPanel.transform.Find("DeltaOriginalKineticMeter") : null;
            if (!meter || !meter.gameObject.activeInHierarchy) return shown;
            foreach (Image image in meter.GetComponentsInChildren<Image>())
                shown[image.name.Substring("Source_".Length)] = image.type == Image.Type.Filled ? image.fillAmount : -1f;
            return shown;
        }

        private string EffectLine()
        {
            var effects = spawnedEffects.Skip(effectsShown).Select(e => F($"{e.Effect} t={e.Time:0.00}")).ToList();
            effectsShown = spawnedEffects.Count;
            string meter = string.Join(", ", Meter().Select(l => l.Value < 0f ? l.Key : F($"{l.Key} {l.Value:0.00}")));
            RoR2.UI.HUD hud = Hud;
            var filter = hud ? hud.cameraRigController.sceneCam.GetComponent<DeltaFractureCameraEffect>() : null;
            return "effects: " + (effects.Count == 0 ? "none" : string.Join("; ", effects)) + " | kinetic meter: " + (meter.Length > 0 ? meter : "hidden")
                + (filter ? F($" | camera colour filter {filter.Intensity:0.00}") : "");
        }
    }
}
