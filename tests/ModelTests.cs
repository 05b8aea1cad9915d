/*
 * Plays a run through the example host and checks what DeltaRig and its helpers show on screen.
 * This covers which clip and motion key play, how blend times and start offsets are chosen, the
 * idle flourish timing, and the frenzy hair, offhand and camera changes. It also covers the mesh
 * copies and their guarded materials, and the menu display. The helpers read private rig fields by
 * reflection and strip the shared clip prefix. Until ticks the run step by step and records each
 * clip change, so a test can assert a whole sequence of clips. Each test owns and disposes its
 * Play, and all of them share one loaded plug-in through PlayFixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using FendaVel;
using HostExample;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FendaVel.Tests
{
    public class ModelTests : IClassFixture<PlayFixture>
    {
        const string Prefix = "Avatar_Twins_C2_Ani_AF01_";
        /// <summary>
        /// Reads a private instance field of DeltaRig by name. A misspelt name makes GetField
        /// return null and the call throw, and a wrong T makes the cast throw.
        /// </summary>
        static T Get<T>(DeltaRig rig, string field) => (T)typeof(DeltaRig).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rig);
        /// <summary>
        /// Gives the current clip name without the shared prefix, so "Avatar_Twins_C2_Ani_AF01_Run"
        /// becomes "Run".
        /// </summary>
        static string Clip(DeltaRig rig) => Get<DeltaAnimationData>(rig, "current").name.Replace(Prefix, "");
        /// <summary>
        /// Gives the pelvis height in the rig's own space, so the value does not depend on where
        /// the body stands in the world.
        /// </summary>
        static float Hips(DeltaRig rig) => rig.transform.InverseTransformPoint(rig.GetComponent<ChildLocator>().FindChild("Pelvis").position).y;
        /// <summary>
        /// Sorts the names so that assertions do not depend on the order of the hierarchy.
        /// </summary>
        static string[] Shown(DeltaRig rig) => Play.Shown(rig).OrderBy(n => n).ToArray();
        /// <summary>
        /// Gives the scene camera of the first local user, which is the camera the owner-only
        /// effects attach to.
        /// </summary>
        static Camera SceneCamera => LocalUserManager.readOnlyLocalUsersList[0].cameraRigController.sceneCam;
        // Ticks until the rig plays the wanted clip (at most the given seconds), noting each clip it passes through.
        static List<string> Until(Play play, string clip, float seconds)
        {
            // The clip playing before any tick comes first, so if the wanted clip is already
            // playing the list holds only that clip and no tick runs.
            var seen = new List<string> { Clip(play.Rig) };
            // The tick budget is seconds divided by the fixed step; with a 0.02 s step, 3 s allows
            // 150 ticks. The loop also stops as soon as the last clip seen is the wanted one.
            for (int i = 0; i < seconds / Time.fixedDeltaTime && seen[^1] != clip; i++)
            {
                play.Tick();
                // Only changes are recorded, so a clip that lasts many ticks appears once, while a
                // clip that comes back after another one is listed again.
                if (Clip(play.Rig) != seen[^1]) seen.Add(Clip(play.Rig));
            }
            return seen;
        }

        [Fact]
        public void MovingRunsTheLoopAndSprintSwitchesItsClipKeepingThePhase()
        {
            using var play = new Play();
            var rig = play.Rig;
            play.Do("move 0 1", "wait 0.5");
            // Half a second of forward input settles on the looping Run clip under the "run" key.
            Assert.Equal(("run", "Run", true), (rig.CurrentMotionKey, Clip(rig), Get<bool>(rig, "looping")));
            // Takes the run loop as 0.8 s long and gets the fraction of its cycle already played.
            float phase = Mathf.Repeat(rig.CurrentClipTime / .8f, 1f);
            play.Do("sprint on");
            play.Tick();
            Assert.Equal(("run", "RunFast"), (rig.CurrentMotionKey, Clip(rig)));
            // After sprinting, RunFast starts at the same fraction of its 0.6 s loop. For example,
            // a phase of 0.5 starts it 0.3 s in.
            Assert.Equal(phase * .6f, rig.StartClipOffset, 3);
            play.Do("move 0 0", "wait 0.2");
            Assert.Equal(("idle", "Standby"), (rig.CurrentMotionKey, Clip(rig)));
            // Outside a frenzy, only the body and the first hair are shown.
            Assert.Equal(new[] { "Body", "Hair1" }, Shown(rig));
        }

        [Fact]
        public void JumpsPassThroughTheAirbornePhasesBackToTheGround()
        {
            using var play = new Play();
            play.Do("jump");
            // A standing jump passes through the local jump, the fall and the idle landing, then
            // settles on Standby within 3 s.
            Assert.Equal(new[] { "JumpLocal", "Fall", "LandIdle", "Standby" }, Until(play, "Standby", 3f));
            // The blend back into idle after the landing takes 0.2 s.
            Assert.Equal(("idle", .2f), (play.Rig.CurrentMotionKey, Get<float>(play.Rig, "blendDuration")));
            play.Do("move 0 1", "wait 0.3", "jump");
            // A jump while running uses the moving variants and ends back in Run.
            Assert.Equal(new[] { "JumpMove", "Fall", "LandMove", "Run" }, Until(play, "Run", 3f));
        }

        [Fact]
        public void IdleFlourishesAfterSevenStillSecondsAndMovingCancelsIt()
        {
            using var play = new Play();
            var rig = play.Rig;
            // At 6.5 still seconds the loop is still Standby.
            play.Do("wait 6.5");
            Assert.Equal("Standby", Clip(rig));
            // Within the next second the one-shot Idle flourish begins, which puts its start at
            // about seven still seconds.
            Assert.Equal(new[] { "Standby", "Idle" }, Until(play, "Idle", 1f));
            Assert.False(Get<bool>(rig, "looping"));
            // After the flourish ends, play returns to Standby within 6.2 s.
            Assert.Equal(new[] { "Idle", "Standby" }, Until(play, "Standby", 6.2f));
            // Another 7.1 still seconds brings the flourish again, so the still timer restarts
            // after each flourish.
            play.Do("wait 7.1");
            Assert.Equal("Idle", Clip(rig));
            // A tenth of a second of movement breaks the flourish, and play settles back on
            // Standby.
            play.Do("move 0 1", "wait 0.1", "move 0 0", "wait 0.2");
            Assert.Equal(("idle", "Standby"), (rig.CurrentMotionKey, Clip(rig)));
        }

        [Fact]
        public void FrenzySwapsTheHairShowsTheOffhandSwingsTheChainAndPaintsTheOwnerCamera()
        {
            using var play = new Play();
            var rig = play.Rig;
            var chain = rig.GetComponent<ChildLocator>().FindChild("Bip001 Ponytail3");
            // The charge starts the frenzy. Charge itself fills both bars, holds primary and
            // releases it.
            PlayTests.Charge(play);
            play.Do("wait 0.3");
            // In the frenzy Hair1 gives way to HairEffect and the offhand sword appears.
            Assert.Equal(new[] { "Body", "DreamSword_Offhand", "HairEffect" }, Shown(rig));
            Assert.Equal("Delta_Original_AF01_Prop3_Claymore_H28", rig.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "DreamSword_Offhand_Part0").sharedMesh.name);
            // A ponytail bone turned away from its rest rotation shows that the hair chain is
            // being simulated.
            Assert.True(Quaternion.Angle(Quaternion.identity, chain.localRotation) > .01f);
            // A press during the frenzy plays the frenzy swing under its own key.
            play.Do("wait 0.6", "press1", "wait 0.1");
            Assert.Equal("frenzy1", rig.CurrentMotionKey);
            // The owner camera effect is placed under the local scene camera.
            Assert.Contains(SceneCamera.GetComponentsInChildren<Transform>(true), t => t.name == "Avatar_Twins_BS_AF01_UI (Delta owner camera)");
            play.Do("wait 1", "move 0 1", "wait 0.3");
            Assert.Equal("run", rig.CurrentMotionKey);
            // Running in the frenzy hides the offhand again and keeps the effect hair.
            Assert.Equal(new[] { "Body", "HairEffect" }, Shown(rig));
            // A drain of 5000 per interval empties the 2400 energy the charge gives, so the frenzy
            // ends and Hair1 returns.
            play.Do("move 0 0", "set FrenzyDrain 5000", "wait 1");
            Assert.False(play.Meters.Frenzy);
            Assert.Equal(new[] { "Body", "Hair1" }, Shown(rig));
        }

        [Fact]
        public void TheCameraDrawsCpuCopiesWithGuardedSurfacesSceneDepthAndItsOwnValues()
        {
            using var play = new Play();
            var model = play.Rig.GetComponent<CharacterModel>();
            var source = play.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Body_Part0");
            var copy = source.transform.Find("Body_Part0_MeshPresentation").GetComponent<MeshRenderer>();
            play.Tick();
            // The source skinned renderer must be disabled and also forced off, so that only the
            // copy draws the body.
            Assert.False(source.enabled || !source.forceRenderingOff);
            // The copy is listed among the model's renderers, so model-wide effects reach it.
            Assert.Contains(model.baseRendererInfos, i => i.renderer == copy);
            Assert.Equal(3, copy.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.EndsWith("(RoR2 after fog) (Delta locked visible)", copy.sharedMaterial.name);
            // The copy's material has an "after fog" and "locked visible" suffix and draws at
            // queue 2998.
            Assert.Equal(2998, copy.sharedMaterial.renderQueue);
            // The scene camera fills depth from the solid source before the G-buffer pass.
            Assert.Contains(SceneCamera.GetCommandBuffers(CameraEvent.BeforeGBuffer), b => b.name == "Delta source solid scene depth");
            // The visibility trace is attached, and fading is left on.
            Assert.True(model.GetComponent<DeltaCameraVisibilityTrace>() && !model.disableFade);
            bool seen = false;
            // Checks during the render of the next tick whether the copy's property block carries
            // _RtSize.
            Camera.CameraCallback look = c => { var block = new MaterialPropertyBlock(); copy.GetPropertyBlock(block); seen = block.HasProperty(Shader.PropertyToID("_RtSize")); };
            Camera.onPreRender += look;
            // The finally block unhooks the callback even if Tick throws, so the callback cannot
            // run in later tests.
            try { play.Tick(); } finally { Camera.onPreRender -= look; }
            var after = new MaterialPropertyBlock();
            copy.GetPropertyBlock(after);
            // The per-camera values exist only while rendering: they are set before the render and
            // the block is empty again afterwards.
            Assert.True(seen && after.isEmpty);
        }

        [Fact]
        public void TheMenuDisplayShowsThePortraitAndCyclesStandbyAndTheFlourish()
        {
            var text = new StringWriter();
            // Play writes its log into this writer, and the menu lines are parsed from that text.
            using var play = new Play(text);
            play.Do("menu 14");
            string[] lines = text.ToString().Split('\n');
            Assert.Contains(lines, l => l.Contains("portrait DeltaUserSelectionPortraitSprite, SourceRig at (0.00, "));
            // For a line such as "menu t=7.00 ... Idle", the time is the second word without "t="
            // and the clip is the fifth word. Parsing uses the invariant culture, so a "." decimal
            // point reads the same in any locale.
            var cycle = lines.Where(l => l.Contains("menu t=")).Select(l => l.Trim().Split(' '))
                .Select(w => (Time: float.Parse(w[1].Substring(2), CultureInfo.InvariantCulture), Clip: w[4])).ToArray();
            // Over 14 s the menu display shows Standby, the flourish, Standby again, and Standby
            // once more.
            Assert.Equal(new[] { "Standby", "Idle", "Standby", "Standby" }, cycle.Select(c => c.Clip));
            // The flourish starts about 7 s after Standby and gives way after about 6.03 s,
            // checked to one decimal place.
            Assert.Equal(7f, cycle[1].Time - cycle[0].Time, 1);
            Assert.Equal(6.03f, cycle[2].Time - cycle[1].Time, 1);
        }

        [Fact]
        public void ActionTransitionsTakeBlendAndOffsetFromTheClipBeingLeft()
        {
            using var play = new Play();
            var rig = play.Rig;
            play.Do("press1", "wait 0.6", "press1");
            // attack1 -> attack2: 0.2 of the 2 s clip left at rate 1, starting 0.05 into the next.
            Assert.Equal(("attack2", .4f, .1f), (rig.CurrentMotionKey, Get<float>(rig, "blendDuration"), rig.StartClipOffset));
            // When attack2 is left for idle, the blend takes 0.15 s.
            play.Do("wait 1.2");
            Assert.Equal(("idle", .15f), (rig.CurrentMotionKey, Get<float>(rig, "blendDuration")));
            PlayTests.Charge(play);
            // The charge release cuts in with a 0.1 s blend and starts at the beginning of its
            // clip.
            Assert.Equal(("chargeRelease", .1f, 0f), (rig.CurrentMotionKey, Get<float>(rig, "blendDuration"), rig.StartClipOffset));
            // Ticks at most 100 times until the rig returns to idle, after which the blend out of
            // the release takes 0.2 s.
            for (int i = 0; i < 100 && rig.CurrentMotionKey != "idle"; i++) play.Tick();
            Assert.Equal(.2f, Get<float>(rig, "blendDuration"));
        }

        [Fact]
        public void OnlyIdleAndRunLoopAndEachClipBlendsFromThePosePlayWasCalledIn()
        {
            using var play = new Play();
            // A separate display model, so its rig is driven only by the direct Play calls below.
            var display = UnityEngine.Object.Instantiate(DeltaContent.Survivor.displayPrefab);
            var rig = display.GetComponentInChildren<DeltaRig>();
            play.Tick();
            float from = Hips(rig);
            // At the moment Play is called the pose has not moved, because the blend starts from
            // that pose.
            rig.Play("run", 1f, 0f);
            Assert.Equal(from, Hips(rig), 4);
            play.Do("wait 0.04");
            // After 0.04 s the hips are halfway between the old height and the run pose's 0.95,
            // and after 0.1 s they are fully at 0.95.
            Assert.Equal((from + .95f) / 2f, Hips(rig), 2);
            play.Do("wait 0.06");
            Assert.Equal(.95f, Hips(rig), 4);
            // The standby clip raises the hips 0.02 over its 2 s: looping wraps, an action holds its last frame.
            rig.Play("idle", 1f, 0f);
            play.Do("wait 2.5");
            // Looping idle is 0.5 s into its second pass after 2.5 s: 1 + 0.02 × 0.5 / 2 = 1.005.
            Assert.Equal(1.005f, Hips(rig), 3);
            rig.Play("attack1", 1f, 0f);
            play.Do("wait 2.5");
            // Attack1 uses the same 2 s clip but holds its last frame, giving 1.02.
            Assert.Equal(1.02f, Hips(rig), 3);
            // Play refuses "jump" with an InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => rig.Play("jump", 1f, 0f));
            UnityEngine.Object.DestroyImmediate(display);
        }

        [Fact]
        public void FrenzyPicksTheFrenzyVariantOfIdleAndRunOnlyAndRestartsALoopWhenItChanges()
        {
            using var play = new Play();
            var rig = play.Rig;
            var aliases = Get<DeltaAnimationAliases>(rig, "aliases");
            // Changes the rig's own alias object, so frenzy idle now resolves to the Idle clip.
            aliases.frenzyIdle = Prefix + "Idle";
            play.Meters.BeginFrenzy(2400f, 4800f, false);
            play.Do("wait 0.04");
            Assert.Equal(("idle", "Idle"), (rig.CurrentMotionKey, Clip(rig)));
            // Starting the frenzy swaps the idle loop and restarts it near time zero.
            Assert.True(rig.CurrentClipTime < .05f);
            aliases.frenzyRun = Prefix + "RunFast";
            rig.Play("run", 1f, 0f);
            Assert.Equal("RunFast", Clip(rig));
            // An action such as attack1 has no frenzy variant and keeps its normal clip.
            rig.Play("attack1", 1f, 0f);
            Assert.Equal("Standby", Clip(rig));
            // Clearing the flag directly sends run back to its normal clip.
            play.Meters.Frenzy = false;
            rig.Play("run", 1f, 0f);
            Assert.Equal("Run", Clip(rig));
        }

        [Fact]
        public void SwappedMaterialsAndHairGoBackToWhatTheyWere()
        {
            using var play = new Play();
            var rig = play.Rig;
            var copy = rig.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Body_Part0_MeshPresentation");
            play.Tick();
            var surface = copy.sharedMaterial;
            // Puts a foreign material on the copy to see whether the guard puts the original back.
            copy.sharedMaterial = new Material(surface.shader) { name = "overlay" };
            play.Tick();
            // On the next tick the guard restores the very same material instance.
            Assert.Same(surface, copy.sharedMaterial);
            // Removing the guard leaves the material as it was before locking, without the "locked
            // visible" suffix.
            UnityEngine.Object.DestroyImmediate(rig.GetComponent<DeltaMaterialGuard>());
            Assert.EndsWith("(RoR2 after fog)", copy.sharedMaterial.name);
            PlayTests.Charge(play);
            play.Do("wait 0.1");
            Assert.Contains("HairEffect", Shown(rig));
            // Death resets the hair to Hair1. The filter keeps only the body and hair parts, so
            // any other shown part does not matter.
            play.Body.healthComponent.health = 0f;
            play.Do("wait 0.1");
            Assert.Equal(new[] { "Body", "Hair1" }, Shown(rig).Where(n => n.StartsWith("Hair") || n == "Body"));
        }

        [Fact]
        public void HairChainNeedsItsEightSourceBones()
        {
            using var play = new Play();
            var hair = new GameObject("Hair", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            // Only three bones where the hair chain needs eight, so Configure rejects it with
            // InvalidDataException.
            hair.bones = new Transform[3];
            var motion = play.Rig.GetComponent<DeltaHairRibbonMotion>();
            Assert.Throws<InvalidDataException>(() => motion.Configure(play.Body, hair));
            UnityEngine.Object.DestroyImmediate(hair.gameObject);
        }
    }
}
