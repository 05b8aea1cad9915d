/*
 * Checks the sound events the plug-in posts to AkSoundEngine during a run, grouped by the name
 * prefix of the emitter they were posted on. It covers voice line choice, cooldowns and priority,
 * combat cue names and their stop timing, and impact sounds by target material. It also covers
 * gain from listener distance and volume, the voice and combat audio settings, and refusal of
 * banks whose manifest hash or host init bank version does not match. Each test counts posts from
 * an index taken before acting, so earlier posts from the shared engine are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaVel;
using HostExample;
using Xunit;

namespace FendaVel.Tests
{
    // Voice lines and combat sounds as the sound engine stand-in receives them during a run.
    public class SoundTests : IClassFixture<PlayFixture>
    {
        const string Voice = "DeltaOriginalVoiceEmitter", Combat = "DeltaOriginalCombatSfxEmitter", Fracture = "DeltaOriginalTimeFractureSfxEmitter";
        /// <summary>
        /// The parameter id that Db looks up among a post's values.
        /// </summary>
        const uint GainRtpc = 501545601u;
        /// <summary>
        /// Audio assets sit in Assets/Audio beside the plug-in assembly.
        /// </summary>
        static string Audio(string file) => Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location), "Assets", "Audio", file);

        // The events posted since `start` on emitters whose name starts with `emitter`, by name (graph events end with their source event).
        static List<AkSoundEngine.Post> Posts(int start, string emitter) => AkSoundEngine.Posted.Skip(start).Where(p => p.GameObject.name.StartsWith(emitter)).ToList();
        static string[] Names(int start, string emitter) => Posts(start, emitter).Select(p => Play.Name(p.EventId)).ToArray();
        /// <summary>
        /// Strips the shared prefix, so "Play_LocalDelta_Artifact_Voice_appear01" becomes
        /// "appear01".
        /// </summary>
        static string VoiceClip(string name) => name.Substring("Play_LocalDelta_Artifact_Voice_".Length);
        /// <summary>
        /// Single throws if the post has no gain value or has more than one.
        /// </summary>
        static float Db(AkSoundEngine.Post post) => post.Rtpcs.Single(r => r.Id == GainRtpc).Value;

        [Fact]
        public void VoiceLinesPlayOnAppearSkillsHurtAndMoveThroughThePrivateBank()
        {
            // Counting starts before the run, so the appear line is included.
            int start = AkSoundEngine.Posted.Count;
            using var play = new Play();
            play.Do("press1", "wait 0.3", "strike 10", "wait 0.3", "move 0 1", "wait 0.3");
            var clips = Names(start, Voice).Select(VoiceClip).ToArray();
            Assert.Equal(4, clips.Length);
            Assert.Equal("appear01", clips[0]);
            Assert.StartsWith("attack0", clips[1]);
            Assert.StartsWith("hurt0", clips[2]);
            Assert.Equal("move01", clips[3]);
            // At default settings every voice post is at 0 dB.
            Assert.All(Posts(start, Voice), p => Assert.Equal(0f, Db(p)));
            Assert.Contains(AkSoundEngine.GetIDFromString("LocalDelta_Artifact_Voice_PrivateSfx"), AkSoundEngine.LoadedBanks);
        }

        [Fact]
        public void HurtAndMoveLinesKeepTheirCooldownsAndHurtLinesTakeTurns()
        {
            using var play = new Play();
            int start = AkSoundEngine.Posted.Count;
            // Strikes at 0, 1 and 1.3 s give two hurt lines, and the two differ, so the third
            // strike falls inside the cooldown.
            play.Do("strike 1", "wait 1", "strike 1", "wait 0.3", "strike 1");
            var hurts = Names(start, Voice);
            Assert.Equal(2, hurts.Length);
            Assert.NotEqual(hurts[0], hurts[1]);
            start = AkSoundEngine.Posted.Count;
            // Two starts of movement 1.3 s apart give only one move line.
            play.Do("wait 0.3", "move 0 1", "wait 0.3", "move 0 0", "wait 1", "move 0 1", "wait 0.3", "move 0 0");
            Assert.Single(Names(start, Voice));
            // After a further 6.5 s, moving again plays a second move line.
            play.Do("wait 6.5", "move 0 1", "wait 0.3");
            Assert.Equal(2, Names(start, Voice).Length);
        }

        [Fact]
        public void AHigherRankedLineHoldsUntilItEndsThenALowerOnePlays()
        {
            using var play = new Play();
            int start = AkSoundEngine.Posted.Count;
            // The hurt line plays, and the swing that follows it gets no line while the hurt line
            // lasts.
            play.Do("strike 1", "press1", "wait 1");
            Assert.Single(Names(start, Voice), n => n.Contains("hurt0"));
            play.Do("press1", "wait 0.3");
            // A later swing, after the hurt line has ended, gets its attack line.
            Assert.Equal(2, Names(start, Voice).Length);
            Assert.Contains("attack0", Names(start, Voice)[1]);
        }

        [Theory]
        [InlineData("VoicesEnabled", "false")]
        [InlineData("VoiceVolume", "0")]
        public void VoiceSettingsSilenceEveryLine(string setting, string value)
        {
            using var play = new Play();
            play.Set(setting, value);
            int start = AkSoundEngine.Posted.Count;
            play.Do("press1", "wait 0.3", "strike 10", "wait 0.3", "move 0 1", "wait 0.3");
            // Either setting silences every voice line while combat sounds still play.
            Assert.Empty(Names(start, Voice));
            Assert.NotEmpty(Names(start, Combat));
        }

        [Fact]
        public void CombatSoundsFollowSwingCuesHitsDodgesAndTheTimeFracture()
        {
            using var play = new Play();
            int start = AkSoundEngine.Posted.Count;
            play.Do("press1", "wait 0.6", "press2", "strike 10", "wait 1");
            // Compares only the part from "(" on, the source event after the graph name.
            Assert.Equal(new[] { "(DELTA_SWING_LIGHT)", "(AVATAR_TWINS_BS_EVADE_START_AF01)", "(DELTA_PERFECT_DODGE)" },
                Names(start, Combat).Select(n => n.Substring(n.IndexOf('('))));
            Assert.All(Posts(start, Combat), p => Assert.Equal(0f, Db(p)));
            var impact = Posts(start, "DeltaOriginalImpact_flesh").Single();
            Assert.Equal("Play_LocalDeltaHit_HeavySword_flesh", Play.Name(impact.EventId));
            // The impact posts once, at full bus volume.
            Assert.Equal(1f, impact.BusVolume);
            Assert.Equal(new[] { "PlayGraph_LocalDelta_Artifact_TimeFracture_534070024 (AVATAR_TIMESLOW_START)" }, Names(start, Fracture));
            // The perfect dodge's shield effect starts in the fixed step before the frame that posts the fracture sound; the
            // effect's own sound waits out its binding's 0.05 s delay from that start (the first frame past it).
            Assert.Equal(.04f, Posts(start, Combat)[2].Time - Posts(start, Fracture)[0].Time, 3);
        }

        [Theory]
        [InlineData("flesh", "flesh")]
        [InlineData("mech", "mech")]
        [InlineData("shield", "armor_energy")]
        public void ImpactSoundFollowsTheTargetsMaterial(string kind, string material)
        {
            using var play = new Play();
            int start = AkSoundEngine.Posted.Count;
            play.Do("material " + kind, "press1", "wait 0.6");
            Assert.Equal(new[] { "Play_LocalDeltaHit_HeavySword_" + material }, Names(start, "DeltaOriginalImpact_" + material));
        }

        [Fact]
        public void TheChargeCueLoopsUntilItsMotionEndsAndItsUnplayedCueStaysSilent()
        {
            using var play = new Play();
            int start = AkSoundEngine.Posted.Count;
            play.Do("fill", "hold1 1.2", "release1");
            var posts = Posts(start, Combat);
            Assert.Equal(new[] { "(DELTA_SWING_LIGHT)", "(DELTA_CHARGE_LOOP)", "(DELTA_CHARGE_RELEASE)" }, posts.Select(p => Play.Name(p.EventId)).Select(n => n.Substring(n.IndexOf('('))));
            // The charge loop is still playing right after the release.
            Assert.False(posts[1].Stopped);
            play.Do("wait 1");
            // It is stopped within a second, when its motion ends.
            Assert.True(posts[1].Stopped);
        }

        [Fact]
        public void TheParryGuardLoopEndsWithItsStopEventThenAHardStop()
        {
            using var play = new Play();
            // With SpecialSp at 0, the parry can start without SP.
            play.Set("SpecialSp", "0");
            int start = AkSoundEngine.Posted.Count;
            play.Do("press4");
            var loop = Posts(start, Combat).Single();
            Assert.EndsWith("(DELTA_PARRY_GUARD_LOOP)", Play.Name(loop.EventId));
            // Ticks at most 100 times until the stop event follows the loop.
            for (int i = 0; i < 100 && Posts(start, Combat).Count < 2; i++) play.Tick();
            var stop = Posts(start, Combat).Last();
            Assert.EndsWith("(DELTA_PARRY_GUARD_STOP)", Play.Name(stop.EventId));
            play.Do("wait 0.5");
            // The loop keeps running 0.5 s after the stop event and is hard-stopped by 0.7 s.
            Assert.False(loop.Stopped);
            play.Do("wait 0.2");
            Assert.True(loop.Stopped);
        }

        [Fact]
        public void CombatAudioOffSilencesEverySoundAndVolumeZeroPostsAtTheFloor()
        {
            using var play = new Play();
            play.Set("CombatAudioEnabled", "false");
            int start = AkSoundEngine.Posted.Count;
            play.Do("press1", "wait 0.6", "press2", "strike 10", "wait 1");
            // With combat audio off, only voice posts remain.
            Assert.DoesNotContain(AkSoundEngine.Posted.Skip(start), p => !p.GameObject.name.StartsWith(Voice));
            play.Set("CombatAudioEnabled", "true");
            play.Set("CombatAudioVolume", "0");
            start = AkSoundEngine.Posted.Count;
            play.Do("wait 4", "press1", "wait 0.6", "press2", "strike 10", "wait 0.2");
            // At volume zero, combat posts go out at the -96 dB floor, no impact posts are made,
            // and the fracture's bus volume is 0.
            Assert.All(Posts(start, Combat), p => Assert.Equal(-96f, Db(p)));
            Assert.Empty(Posts(start, "DeltaOriginalImpact"));
            Assert.Equal(0f, Posts(start, Fracture).Single().BusVolume);
        }

        [Theory]
        [InlineData(3f, 1f, 0f)]
        [InlineData(22.5f, 1f, -6.02f)]
        [InlineData(40f, 1f, -96f)]
        [InlineData(3f, .5f, -6.02f)]
        public void EmitterGainFollowsTheNearestListenerAndTheVolume(float distance, float volume, float db)
        {
            using var play = new Play();
            var camera = RoR2.LocalUserManager.readOnlyLocalUsersList[0].cameraRigController.sceneCam.transform;
            // Moves the scene camera `distance` along z from the target.
            camera.position = play.Target.transform.position + new UnityEngine.Vector3(0f, 0f, distance);
            var emitter = new UnityEngine.GameObject("emitter");
            Assert.True(DeltaAudioGain.TryApply(emitter, play.Target, volume));
            // The expected gains are: 3 units, 0 dB; 22.5 units, half amplitude, 20·log10(0.5) =
            // -6.02 dB; 40 units, the -96 dB floor; and volume 0.5 at 3 units, -6.02 dB again.
            Assert.Equal(db, AkSoundEngine.RtpcValues.Last(r => r.GameObject == emitter).Value, 2);
            UnityEngine.Object.DestroyImmediate(emitter);
        }

        /// <summary>
        /// Each row gives the manifest path, its loader and the loader's expected refusal message.
        /// </summary>
        public static IEnumerable<object[]> Banks() => new[]
        {
            new object[] { "native-bank.json", (Action)DeltaVoice.EnsureNativeBank, "Private voice bank size/hash mismatch." },
            new object[] { "Combat/native-bank.json", (Action)DeltaCombatAudio.EnsureNativeBank, "Combat bank identity/hash mismatch." },
            new object[] { "Impact/impact.json", (Action)DeltaImpactAudio.EnsureBank, "Private original impact bank identity mismatch." },
        };

        // A bank whose manifest hash does not match is refused with the loader's message and loads once the file is right.
        [Theory]
        [MemberData(nameof(Banks))]
        public void ABankWhoseHashDoesNotMatchIsRefusedAndLoadsOnceMended(string manifest, Action load, string message)
        {
            string path = Audio(manifest), original = File.ReadAllText(path);
            // Shuts down all three audio parts so that the loader really reloads and reads the
            // manifest.
            DeltaVoice.Shutdown(); DeltaCombatAudio.Shutdown(); DeltaImpactAudio.Shutdown();
            try
            {
                // Puts an extra "0" at the start of the manifest's sha256 value, so the hash no
                // longer matches.
                File.WriteAllText(path, original.Replace("\"sha256\":\"", "\"sha256\":\"0"));
                Assert.Equal(message, Assert.Throws<InvalidDataException>(load).Message);
            }
            finally { File.WriteAllText(path, original); }
            // With the original text written back, the same loader succeeds.
            load();
        }

        [Fact]
        public void ABankIsRefusedWhenTheHostsInitBankHasAnotherVersion()
        {
            string init = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows", "Init.bnk");
            DeltaVoice.Shutdown();
            try
            {
                byte[] bank = File.ReadAllBytes(init);
                // Overwrites four bytes at offset 8 of the host's Init.bnk with 140, which the
                // voice loader must reject with its version message.
                BitConverter.GetBytes(140u).CopyTo(bank, 8);
                File.WriteAllBytes(init, bank);
                Assert.Equal("Native Wwise bank version changed; voice bank needs regeneration.", Assert.Throws<InvalidDataException>(DeltaVoice.EnsureNativeBank).Message);
            }
            finally { AkSoundEngine.WriteHostInitBank(); }
        }
    }
}
