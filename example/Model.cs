// The host example's model view: words that steer, sprint and jump the body and show the survivor's character-select
// display in the menu, and a line after each word with the rig's motion key, clip and clip time and the renderers drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaVel;
using RoR2;
using UnityEngine;

namespace HostExample
{
    public sealed partial class Play
    {
        private static readonly int modelWords = Add("move", 2, (p, a) => p.Body.inputBank.moveVector = new Vector3(Number(a[0]), 0f, Number(a[1])))
            + Add("sprint", 1, (p, a) => { p.Body.isSprinting = a[0] == "on"; p.Body.MarkAllStatsDirty(); })
            + Add("jump", 0, (p, a) => p.Jump())
            + Add("menu", 1, (p, a) => p.Menu(Number(a[0])))
            + Line(p => RigLine(p.Rig));

        public DeltaRig Rig => Body.modelLocator.modelTransform.GetComponent<DeltaRig>();

        // The player's jump button: down for one frame, up the next.
        public void Jump()
        {
            var bank = Body.inputBank;
            bank.jump.PushState(true); Tick();
            bank.jump.PushState(false); Tick();
        }

        // The character-select menu: the survivor's display is made in the scene and idles for the given seconds; each
        // change of its clip is printed. The display is removed afterwards.
        public void Menu(float seconds)
        {
            var display = UnityEngine.Object.Instantiate(DeltaContent.Survivor.displayPrefab);
            try
            {
                var rig = display.GetComponentInChildren<DeltaRig>();
                var skin = rig.GetComponent<ModelSkinController>().skins[0];
                output.WriteLine(F($"   menu {display.name}: portrait {skin.icon.name}, SourceRig at {rig.transform.Find("SourceRig").localPosition}"));
                string last = null;
                float start = Time.time;
                for (int i = (int)Math.Round(seconds / Time.fixedDeltaTime); i >= 0; i--)
                {
                    if (i > 0) Tick();
                    string clip = RigLine(rig).Split(' ')[2];
                    if (clip != last || i == 0) output.WriteLine(F($"   menu t={Time.time - start:0.00} ") + RigLine(rig));
                    last = clip;
                }
            }
            finally { UnityEngine.Object.DestroyImmediate(display); }
        }

        // The rig's motion key, clip (without the shared name prefix), clip time and play rate, whether it loops, the part of
        // the blend from the previous pose done, the hips' height, and the model's renderers drawn (a skinned surface is drawn
        // through its CPU copy, named after it).
        public static string RigLine(DeltaRig rig)
        {
            T Get<T>(string field) => (T)typeof(DeltaRig).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rig);
            var clip = Get<DeltaAnimationData>("current");
            float blend = Get<float>("blendDuration"), done = blend > 0f ? Mathf.Clamp01(Get<float>("blendTime") / blend) : 1f;
            var hips = rig.GetComponent<ChildLocator>().FindChild("Pelvis");
            return F($"rig {rig.CurrentMotionKey} {clip?.name.Replace("Avatar_Twins_C2_Ani_AF01_", "")} t={rig.CurrentClipTime:0.00} x{rig.CurrentPlayRate:0.##}{(Get<bool>("looping") ? " loop" : "")} blend {done:0.00} of {blend:0.00}s hips {rig.transform.InverseTransformPoint(hips.position).y:0.00} | shown {string.Join(", ", Shown(rig))}");
        }

        public static IEnumerable<string> Shown(DeltaRig rig) => rig.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer)
            .Where(r => r && r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff).Select(r => r.name.Replace("_MeshPresentation", "").Replace("_Part0", ""));
    }
}
