/*
 * Each test drives a Play session with scripted steps such as press, hold, wait and strike, then
 * inspects play.Effects. Its entries read "name on Body at Bone" for effects attached to the body,
 * "name on (x, y, z) for Body" for world-placed ones and "name on camera X" for camera effects.
 * The constructor subscribes to Debug.Logged and Dispose unsubscribes and asserts that nothing was
 * logged above plain Log level, so any warning or error during a test fails it. xUnit builds a new
 * instance per test, so each test gets its own error list.
 */
using System.Collections.Generic;
using System.Linq;
using HostExample;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace FendaVel.Tests
{
    // Effects and the kinetic meter as the example's player sees them during a run.
    public class EffectsTests : IClassFixture<PlayFixture>, System.IDisposable
    {
        /// <summary>
        /// Messages logged at any level other than Log during this test.
        /// </summary>
        readonly List<string> errors = new List<string>();
        public EffectsTests() => Debug.Logged += Log;
        void Log(string level, string message) { if (level != "Log") errors.Add(message); }
        /// <summary>
        /// The handler is removed before the assertion, so a failing test does not leave it
        /// attached to the static event.
        /// </summary>
        public void Dispose() { Debug.Logged -= Log; Assert.Empty(errors); }

        /// <summary>
        /// For example, the slash entry reads "DeltaSlash on FendaVelDeltaBody at Avatar".
        /// </summary>
        const string OnBody = " on FendaVelDeltaBody at ";
        /// <summary>
        /// Filters entries by prefix while keeping the order they were emitted in.
        /// </summary>
        static string[] Named(Play play, string prefix) => play.Effects.Where(e => e.StartsWith(prefix)).ToArray();
        static Camera SceneCamera(Play play) => play.Hud.cameraRigController.sceneCam;
        /// <summary>
        /// Single throws when there are none or several, so this also asserts that exactly one live
        /// component's name starts with the given text.
        /// </summary>
        static T Live<T>(string name) where T : Component => Object.FindObjectsOfType<T>().Single(c => c.name.StartsWith(name));
        /// <summary>
        /// Starts a frenzy directly on the meters, then ticks once so the session processes it.
        /// </summary>
        static void Frenzy(Play play) { play.Meters.BeginFrenzy(2400f, 4800f, false); play.Tick(); }

        [Fact]
        public void SwingsPlaceTheirSlashOnTheAnimationTimeline()
        {
            using var play = new Play();
            // No slash 0.2 s into the swing, but one by 0.5 s, so the slash cue falls between
            // those times.
            play.Do("press1", "wait 0.2");
            Assert.Empty(play.Effects);
            play.Do("wait 0.3");
            Assert.Equal(new[] { "DeltaSlash" + OnBody + "Avatar" }, Named(play, "DeltaSlash"));
        }

        [Theory]
        [InlineData("flesh", "flesh")]
        [InlineData("mech", "mech")]
        [InlineData("shield", "armor_energy")]
        public void OneImpactPerStrikeChosenByTheTargetsMaterial(string kind, string material)
        {
            using var play = new Play();
            // Both targets get the same material. The strike lands on both (two hits), yet only
            // one impact effect appears, placed at the second target's position raised to 1.1.
            foreach (CharacterBody target in new[] { play.Target, play.Run.SpawnTarget(new Vector3(1f, 0f, 2.5f), 5000f) })
            {
                // Mechanical bodies pick the mech impact. A positive shield picks armor_energy
                // even on flesh, as the shield row shows.
                target.bodyFlags = kind == "mech" ? CharacterBody.BodyFlags.Mechanical : CharacterBody.BodyFlags.None;
                target.healthComponent.shield = kind == "shield" ? 1000f : 0f;
            }
            play.Do("press1", "wait 0.5");
            Assert.Equal(2, play.Hits.Count);
            Assert.Equal(new[] { "DeltaOriginalImpact_" + material + " on (0, 1.1, 2.5) for FendaVelDeltaBody" }, Named(play, "DeltaOriginalImpact"));
        }

        [Fact]
        public void ADodgeBeforeTheCueCancelsTheSwingsSlash()
        {
            using var play = new Play();
            // Dodging 0.1 s into the swing, before the slash cue, leaves only the evade start and
            // end effects.
            play.Do("press1", "wait 0.1", "press2", "wait 0.6");
            Assert.Empty(Named(play, "DeltaSlash"));
            Assert.Equal(new[] { "Avatar_Twins_BS_Evade_Start_AF01" + OnBody + "Avatar", "DeltaDodgeEnd" + OnBody + "Avatar" }, play.Effects);
        }

        [Fact]
        public void TheChargeReleasesCuesPlayInClipOrderAndItsTrailsFollowTheRightHandWeapon()
        {
            using var play = new Play();
            play.Do("fill", "hold1 1.2", "release1");
            // Impact entries are dropped, along with everything before the first Avatar_Twins cue,
            // so the list starts at the charge release.
            string[] release = play.Effects.Where(e => !e.StartsWith("DeltaOriginalImpact")).SkipWhile(e => !e.StartsWith("Avatar_Twins")).ToArray();
            Assert.Equal(new[] { "Avatar_Twins_BS_AF01_Trail_Branch_01_Charge" + OnBody + "Claymore", "Avatar_Twins_BS_AF01_Trail_Branch_02_Charge" + OnBody + "Claymore",
                "DeltaSlash" + OnBody + "Avatar" }, release.Take(3));
            Transform hand = play.Rig.GetSourceAttachment("WeaponRightHand");
            // The right-hand weapon attachment hangs under the Bip001 Prop1 bone.
            Assert.Equal("Bip001 Prop1", hand.parent.name);
            ParticleSystem trail = Live<ParticleSystem>("Avatar_Twins_BS_AF01_Trail_Branch_01_Charge");
            Assert.Same(hand, trail.transform.parent);
            Assert.Equal(ParticleSystemSimulationSpace.Custom, trail.main.simulationSpace);
            // After the body moves and one tick runs, the trail's custom simulation space matches
            // the trail's own world position with no rotation.
            play.Body.transform.position += new Vector3(2f, 0f, 0f);
            play.Tick();
            Assert.Equal(trail.transform.position, trail.main.customSimulationSpace.position);
            Assert.Equal(Quaternion.identity, trail.main.customSimulationSpace.rotation);
        }

        [Fact]
        public void PerfectDodgeAndParryShowTheirSuccessEffectsAndALateDodgeNone()
        {
            using var play = new Play();
            // A strike arriving 0.3 s after the dodge press is too late: the evade start plays but
            // neither success effect does.
            play.Do("press2", "wait 0.3", "strike 10");
            Assert.Single(Named(play, "Avatar_Twins_BS_Evade_Start_AF01" + OnBody + "Avatar"));
            Assert.Empty(Named(play, "DeltaOriginalDodgeSuccess").Concat(Named(play, "Avatar_Twins_BS_AF01_Evade_Shield")));
            // After waiting out the first dodge, a strike 0.05 s after a new press counts as
            // perfect and shows both success effects.
            play.Do("wait 2", "press2", "wait 0.05", "strike 10", "wait 0.5");
            Assert.Single(Named(play, "DeltaOriginalDodgeSuccess on (0, 1.1, 0) for FendaVelDeltaBody"));
            Assert.Single(Named(play, "Avatar_Twins_BS_AF01_Evade_Shield" + OnBody + "Avatar"));
            // With sp set to 100, the parry on press4 catches a strike 0.1 s later and shows its
            // shield, success and hint effects.
            play.Do("sp 100", "press4", "wait 0.1", "strike 10", "wait 0.1");
            Assert.Single(Named(play, "Avatar_Twins_BS_AF01_Ultra_Shield" + OnBody + "Avatar"));
            Assert.Single(Named(play, "DeltaOriginalParrySuccess on (0, 1.1, 0) for FendaVelDeltaBody"));
            Assert.Single(Named(play, "Avatar_Twins_BS_AF01_Ultra_Hint" + OnBody + "Avatar"));
        }

        [Fact]
        public void TheWeaponActiveShowsHintAndBuffThenItsAttackAndABonusExplosionOnTheNextHit()
        {
            using var play = new Play();
            play.Do("press3");
            // The hint and the buff appear in that order on the same frame as the press.
            Assert.Equal(new[] { "Twins_Weapon_Skill_ClaymoreH29_SelfAttackHint" + OnBody + "Avatar", "Twins_Weapon_Skill_ClaymoreH29_Buff" + OnBody + "Avatar" }, play.Effects);
            ParticleSystem hint = Live<ParticleSystem>("Twins_Weapon_Skill_ClaymoreH29_SelfAttackHint");
            Assert.True(hint.isPlaying);
            Assert.Equal(ParticleSystemSimulationSpace.Custom, hint.main.simulationSpace);
            // The laser explosion comes between 0.3 s and 0.6 s after activation.
            play.Do("wait 0.3");
            Assert.Empty(Named(play, "Twins_Weapon_Skill_ClaymoreH29_LaserExplosion"));
            play.Do("wait 0.3");
            Assert.Single(Named(play, "Twins_Weapon_Skill_ClaymoreH29_LaserExplosion" + OnBody + "Avatar"));
            // The next swing's hit adds a bonus explosion at (0, 0, 3) in front of the body.
            play.Do("press1", "wait 0.5");
            Assert.Single(Named(play, "DeltaOriginalH29BonusExplosion on (0, 0, 3) for FendaVelDeltaBody"));
        }

        [Fact]
        public void FrenzyHairParticlesPlayWhileTheFrenzyLasts()
        {
            using var play = new Play();
            Frenzy(play);
            // An extra tick checks that the hair effect is not spawned a second time.
            play.Tick();
            Assert.Equal(new[] { "DeltaFrenzyHair" + OnBody + "Avatar" }, play.Effects);
            ParticleSystem hair = Live<ParticleSystem>("DeltaFrenzyHair");
            Assert.True(hair.isPlaying);
            play.Do("wait 1");
            // Still one entry after a second, so the hair keeps playing instead of restarting.
            Assert.Single(play.Effects);
            // Setting energy to 1 ends the frenzy within 0.3 s. The destroyed particle system then
            // compares as false, as destroyed Unity objects do.
            play.Meters.Energy = 1f;
            play.Do("wait 0.3");
            Assert.False(play.Meters.Frenzy);
            Assert.False(hair);
        }

        [Fact]
        public void TheFractureTransitionsBindTheOwnersCameraAndItsColourFilterRisesAndLeaves()
        {
            using var play = new Play();
            Camera camera = SceneCamera(play);
            // A perfect dodge is what starts the fracture transition on the owner's scene camera.
            play.Do("press2", "wait 0.05", "strike 10");
            Assert.Equal("DeltaFractureStart on camera SceneCamera", play.Effects.Last());
            var wave = camera.GetComponentInChildren<DeltaFractureWaveCamera>();
            Material material = wave.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            Assert.Equal("DeltaVFX (Delta wave camera)", material.name);
            // The wave renders with its own material copy, not the source prefab's shared
            // material.
            Assert.NotSame(DeltaEffects.GetSourcePrefab("DeltaFractureStart").GetComponent<ParticleSystemRenderer>().sharedMaterial, material);
            // Its source particle is authored in local space (0), so the transition stays on the camera.
            Assert.Equal(ParticleSystemSimulationSpace.Local, DeltaEffects.GetSourcePrefab("DeltaFractureStart").GetComponent<ParticleSystem>().main.simulationSpace);
            // Unity's texel-size layout, (1/width, 1/height, width, height), here for a 1920 by
            // 1080 screen.
            Assert.Equal(new Color(1f / 1920, 1f / 1080, 1920, 1080), material.GetColor("_CameraDepthTexture_TexelSize"));
            play.Do("wait 0.5");
            var filter = camera.GetComponent<DeltaFractureCameraEffect>();
            Assert.Equal(1f, filter.Intensity);
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reads private instance fields of the filter by reflection.
            object Field(string name) => typeof(DeltaFractureCameraEffect).GetField(name, Private).GetValue(filter);
            var pass = (Material)Field("material");
            // GammaToLinearSpace(0.5) is about 0.214, so the expected ratio is about 0.786,
            // compared to four decimal places.
            Assert.Equal(1f - Mathf.GammaToLinearSpace(.5f), pass.GetFloat("_PostProcessRatio"), 4);
            // With the original skinned renderers kept, as when the CPU presentation fails to start, the body is still
            // drawn into the mask that keeps its colour.
            var presentation = play.Body.modelLocator.modelTransform.GetComponent<DeltaMeshPresentation>();
            typeof(DeltaMeshPresentation).GetMethod("DisposePresentation", Private).Invoke(presentation, new object[] { true });
            presentation.enabled = false;
            play.Tick();
            // The mask command buffer now draws the body's own skinned part, and the mask is
            // flagged ready.
            Assert.Contains("DrawRenderer Body_Part0", ((UnityEngine.Rendering.CommandBuffer)Field("maskCommands")).commands);
            Assert.True((bool)Field("maskReady"));
            // The end transition starts 2.6 s later. About 2 s after that, both the filter
            // component and the wave object are gone.
            play.Do("wait 2.6");
            Assert.Equal("DeltaFractureEnd on camera SceneCamera", play.Effects.Last());
            play.Do("wait 2");
            Assert.False(camera.GetComponent<DeltaFractureCameraEffect>());
            Assert.False(wave);
        }

        [Fact]
        public void TheFrenzyPaintShowsOnlyThroughTheOwnersCamera()
        {
            using var play = new Play();
            Frenzy(play);
            play.Do("press1", "wait 0.1");
            // During a frenzy a swing places the paint effect on the owner's scene camera.
            Assert.Equal("Avatar_Twins_BS_AF01_UI (Delta owner camera) on camera SceneCamera", play.Effects.Last());
            Renderer paint = Live<ParticleSystemRenderer>("Avatar_Twins_BS_AF01_UI");
            var other = new GameObject("OtherCamera", typeof(Camera)).GetComponent<Camera>();
            var drawn = new Dictionary<Camera, bool>();
            // For each camera about to render, this records whether the paint is allowed to draw
            // at that moment.
            Camera.CameraCallback seen = c => drawn[c] = !paint.forceRenderingOff;
            Camera.onPreRender += seen;
            // The handler and the extra camera are removed even on failure, because the event is
            // static.
            try { play.Tick(); }
            finally { Camera.onPreRender -= seen; Object.DestroyImmediate(other.gameObject); }
            Assert.True(drawn[SceneCamera(play)]);
            Assert.False(drawn[other]);
            // The paint draws only for the scene camera and is switched off again once the frame
            // ends.
            Assert.True(paint.forceRenderingOff);
        }

        [Fact]
        public void EachWokenHudGetsTheKineticMeterWhichFollowsTheMetersAndShowsEachGlowWhenItsBarIsFull()
        {
            using var play = new Play();
            // A HUD created after the session started still gets the kinetic meter view added.
            var woken = new GameObject("LaterHud", typeof(HUD));
            Assert.True(woken.GetComponent<DeltaKineticHudView>());
            Object.DestroyImmediate(woken);
            // Blue 600 shows as 0.5 and pink 1200 as 1, which matches a full bar at 1200. Only the
            // full pink bar gets its glow key.
            play.Meters.Blue = 600f; play.Meters.Pink = 1200f; play.Tick();
            Assert.Equal(new Dictionary<string, float> { ["frame"] = -1f, ["blue"] = .5f, ["pink"] = 1f, ["pinkGlow"] = -1f }, play.Meter());
            play.Meters.Blue = 1200f; play.Tick();
            // With both bars full, both glows show along with the ready key.
            Assert.Equal(new[] { "frame", "blue", "pink", "blueGlow", "pinkGlow", "ready" }, play.Meter().Keys);
            Frenzy(play);
            // During a frenzy pink 1200 reads 0.5 and energy 1200 reads 0.5, and no glow or ready
            // keys appear.
            play.Meters.Energy = 1200f; play.Tick();
            Assert.Equal(new Dictionary<string, float> { ["frame"] = -1f, ["blue"] = .5f, ["pink"] = .5f, ["energy"] = .5f }, play.Meter());
            // While paused the meter reports nothing. The static pause flag is reset in finally so
            // later tests are not left paused.
            PauseManager.isPaused = true;
            try { play.Tick(); Assert.Empty(play.Meter()); }
            finally { PauseManager.isPaused = false; }
        }
    }
}
