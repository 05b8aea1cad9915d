/*
 * Shared setup and helpers for play tests, plus the tests for the main combat loop. PlayFixture
 * starts one host, loads all content and replaces the game's random source with one that never
 * crits, restoring it on dispose. PlayTestBase fails any test during which the engine logs an
 * exception, and turns combat plans into expected per-hit damage. PlayTests drives a run with
 * input words and checks spawn, HUD buff counts, swing chains and combo timing, the charge into
 * frenzy, frenzy damage and drain, and the fallback for a bad damage setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaVel;
using HostExample;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace FendaVel.Tests
{
    // One plug-in with its content loaded for all play tests; each test plays its own run.
    public sealed class PlayFixture : IDisposable
    {
        // Rolls that never crit, so each hit's damage is exact.
        sealed class NoCrit : Random { public override double NextDouble() => .9999; }
        readonly Host host;
        /// <summary>
        /// Keeps the game's random source so that Dispose can put it back.
        /// </summary>
        readonly Random random = Util.random;
        public PlayFixture()
        {
            // Each fixture gets its own fresh temporary directory, so runs do not share files.
            host = Host.Start(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "delta-" + Path.GetRandomFileName())).FullName);
            ContentManager.LoadAll();
            Util.random = new NoCrit();
        }
        /// <summary>
        /// Puts the random source back before stopping the host.
        /// </summary>
        public void Dispose() { Util.random = random; host.Stop(); }
    }

    // Play tests on the shared plug-in; any exception the engine logs during a test fails it.
    public abstract class PlayTestBase : IClassFixture<PlayFixture>, IDisposable
    {
        readonly List<string> exceptions = new List<string>();
        /// <summary>
        /// Subscribes as the test is constructed, so exceptions logged anywhere during the test are
        /// collected.
        /// </summary>
        protected PlayTestBase() => UnityEngine.Debug.Logged += Log;
        void Log(string level, string message) { if (level == "Exception") exceptions.Add(message); }
        /// <summary>
        /// Unsubscribes before asserting, so a failing assertion still leaves no handler behind for
        /// later tests.
        /// </summary>
        public virtual void Dispose() { UnityEngine.Debug.Logged -= Log; Assert.Empty(exceptions); }

        /// <summary>
        /// Normal holds the configured totals for the six swings, the same as the NormalDamage
        /// default, and Frenzy holds the totals for the three frenzy swings.
        /// </summary>
        protected static readonly float[] Normal = { 1.2f, 1.4f, 1.6f, 1.8f, 2.8f, 3.0f }, Frenzy = { 2.4f, 2.4f, 5.6f };
        /// <summary>
        /// Only hits on the target count, after the first `skip` hits.
        /// </summary>
        protected static float[] Damages(Play play, int skip = 0) => play.Hits.Skip(skip).Where(h => h.victimBody == play.Target).Select(h => h.damageDealt).ToArray();
        // Each hit of a plan (Assets/combat.json) scaled so that the plan's hits add up to the configured total.
        protected static float[] Plan(Play play, string key, float total, float multiplier = 1f)
        {
            var plan = DeltaCombatData.Plan(key);
            // For example, a plan with coefficients 0.5 and 1.5 (total 2) and a total of 1.2 gives
            // 0.3 and 0.9 times body damage, which adds up to 1.2.
            return plan.events.Select(e => play.Body.damage * e.Coefficient * total / plan.totalDamageCoefficient * multiplier).ToArray();
        }
        protected static void Near(float[] expected, float[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            // The arrays must match in length and in each value to two decimals.
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 2);
        }
    }

    public class PlayTests : PlayTestBase
    {
        /// <summary>
        /// Swing index i uses plan "attack(i+1)" with Normal[i]. For example, indices 3 and 4 give
        /// attack4 at 1.8 and attack5 at 2.8.
        /// </summary>
        static float[] Swings(Play play, params int[] swings) => swings.SelectMany(i => Plan(play, "attack" + (i + 1), Normal[i])).ToArray();
        static float FrenzyMultiplier(DeltaSourceKind kind) => DeltaPassiveRules.DamageMultiplier(0, false, true, true, false, kind);

        // Full bars, then primary held until the charge begins the frenzy.
        internal static void Charge(Play play)
        {
            play.Do("fill");
            // Holds primary from time zero and ticks until the frenzy begins, giving up after 200
            // ticks, then releases.
            play.Hold(1, 0f);
            for (int i = 0; i < 200 && !play.Meters.Frenzy; i++) play.Tick();
            play.Release(1);
        }

        [Fact]
        public void TheRunSpawnsTheSurvivorFromItsMasterFacingAnEnemyTarget()
        {
            using var play = new Play();
            Assert.Same(DeltaContent.Survivor.bodyPrefab, play.Body.master.bodyPrefab);
            Assert.Equal("DeltaSpawn", play.SpawnState);
            Assert.Equal("GenericCharacterMain", play.StateOf("Body"));
            Assert.Equal(TeamIndex.Player, play.Body.teamComponent.teamIndex);
            Assert.Equal(TeamIndex.Monster, play.Target.teamComponent.teamIndex);
            // The body starts with 155 health.
            Assert.Equal(155, play.Body.healthComponent.health);
            Assert.True(RoR2.Run.instance && UnityEngine.Networking.NetworkServer.active);
        }

        [Fact]
        public void MetersReachTheHudAsBuffCountsEveryFifthOfASecond()
        {
            using var play = new Play();
            play.Do("wait 0.2");
            play.Meters.Blue = 600; play.Meters.Pink = 300; play.Meters.Sp = 50;
            play.Tick();
            // One tick is not enough, because the HUD buffs refresh on a 0.2 s period.
            Assert.Equal(0, play.BuffCount(DeltaContent.BlueMeterBuff));
            play.Do("wait 0.2");
            // The counts are blue 600 as 50, pink 300 as 25, SP 50 as 50, and no frenzy.
            Assert.Equal(new[] { 50, 25, 50, 0 }, Buffs(play));
            play.Meters.BeginFrenzy(1200, 4800, true);
            play.Do("wait 0.2");
            // The frenzy hides the saved bars, and 1200 of 4800 energy shows as 25.
            Assert.Equal(new[] { 0, 0, 50, 25 }, Buffs(play));
        }
        static int[] Buffs(Play play) => new[] { DeltaContent.BlueMeterBuff, DeltaContent.PinkMeterBuff, DeltaContent.SpMeterBuff, DeltaContent.FrenzyMeterBuff }.Select(play.BuffCount).ToArray();

        [Fact]
        public void SixSwingsChainByRepressingWithPlannedDamageBlueAndSp()
        {
            using var play = new Play();
            // Each "wait 0.7 press1" waits and then presses again, so the six swings chain.
            play.Do("press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 1.1");
            float[] damage = Damages(play);
            Near(Swings(play, 0, 1, 2, 3, 4, 5), damage);
            // Six swings at 150 blue each give 900, shown as 75 buffs.
            Assert.Equal(900, play.Meters.Blue);
            Assert.Equal(CorePlugin.InitialSp.Value + 3, play.Meters.Sp);
            // The target starts at 5000 health and loses exactly the recorded damage.
            Assert.Equal(5000 - damage.Sum(), play.Target.healthComponent.health, 2);
            Assert.Equal(75, play.BuffCount(DeltaContent.BlueMeterBuff));
            Assert.Equal(38, play.BuffCount(DeltaContent.SpMeterBuff));
            Assert.Equal("Idle", play.StateOf("Weapon"));
        }

        [Fact]
        public void SwingsFourAndFiveStrikeAFullCircle()
        {
            using var play = new Play();
            // The target is moved behind the body, so only the circling fourth and fifth swings
            // reach it.
            play.Do("target 0 -3", "press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 1");
            Near(Swings(play, 3, 4), Damages(play));
            Assert.Equal(CorePlugin.InitialSp.Value + 2, play.Meters.Sp);
        }

        [Fact]
        public void ComboOrderContinuesWithinComboTimeoutAndBreaksAfterIt()
        {
            using var play = new Play();
            // A 1.1 s gap still continues the chain to the third swing.
            play.Do("press1", "wait 0.7 press1", "wait 1.1 press1", "wait 1");
            Assert.True(1.1f < CorePlugin.ComboTimeout.Value);
            // Waiting longer than ComboTimeout resets the chain, so the next press is swing one
            // again.
            play.Do("wait", (CorePlugin.ComboTimeout.Value + .2f).ToString(System.Globalization.CultureInfo.InvariantCulture), "press1 wait 1");
            Near(Swings(play, 0, 1, 2, 0), Damages(play));
        }

        [Fact]
        public void ARepressIsBufferedUntilTheChainPointAndHoldingDoesNotChain()
        {
            using var play = new Play();
            // A second press 0.2 s in is held back: after 0.4 s only one hit has landed and the
            // swing state continues.
            play.Do("press1", "wait 0.2", "press1", "wait 0.2");
            Assert.Equal(150, play.Meters.Blue);
            Assert.Equal("DeltaPrimary", play.StateOf("Weapon"));
            play.Do("wait 0.3");
            // By 0.7 s the held press has chained into the second swing, adding another 150.
            Assert.Equal(300, play.Meters.Blue);
            // Holding without full bars gives one swing (+150) and does not chain.
            play.Do("wait 1.5", "hold1 1.6", "release1");
            Assert.Equal(450, play.Meters.Blue);
        }

        [Fact]
        public void HoldingPrimaryWithBothBarsFullEntersTheChargeAndFrenzy()
        {
            using var play = new Play();
            Charge(play);
            // The charge empties both bars, grants 2400 energy and adds 6 SP. Its hit, the last
            // one, is ChargeDamage plus ChargeExtraDamage times the frenzy multiplier.
            Assert.Equal("DeltaCharge", play.StateOf("Weapon"));
            Assert.Equal(0, play.Meters.Blue);
            Assert.Equal(0, play.Meters.Pink);
            Assert.Equal(2400, play.Meters.Energy);
            Assert.Equal(CorePlugin.InitialSp.Value + 6, play.Meters.Sp);
            Assert.Equal(play.Body.damage * (CorePlugin.ChargeDamage.Value + CorePlugin.ChargeExtraDamage.Value) * FrenzyMultiplier(DeltaSourceKind.Charge), Damages(play).Last(), 2);
            play.Do("wait 0.2");
            Assert.Equal(0, play.BuffCount(DeltaContent.BlueMeterBuff));
            // Between 48 and 50, since 2400 of 4800 energy is 50 and a drain may already have
            // happened.
            Assert.InRange(play.BuffCount(DeltaContent.FrenzyMeterBuff), 48, 50);
        }

        [Fact]
        public void ChargeNeedsBothBarsFullAndTheHold()
        {
            using var play = new Play();
            // With only blue full, a long hold does not charge.
            play.Meters.Blue = CorePlugin.MeterMax.Value;
            play.Do("hold1 1.5", "release1");
            Assert.False(play.Meters.Frenzy);
            // With both bars full, a hold of 0.5 s is too short to charge.
            play.Do("wait 1.5", "fill", "hold1 0.5", "release1");
            Assert.False(play.Meters.Frenzy);
        }

        [Fact]
        public void FrenzySwingsUseFrenzyDamageAndBonusWithoutMeterGain()
        {
            using var play = new Play();
            Charge(play);
            int before = play.Hits.Count;
            float sp = play.Meters.Sp;
            play.Do("wait 0.8", "press1", "wait 0.7 press1", "wait 0.7 press1", "wait 1");
            float multiplier = CorePlugin.FrenzyBonus.Value * FrenzyMultiplier(DeltaSourceKind.Frenzy);
            // Each frenzy swing uses its plan total times FrenzyBonus and the frenzy multiplier.
            Near(Enumerable.Range(0, 3).SelectMany(i => Plan(play, "frenzy" + (i + 1), Frenzy[i], multiplier)).ToArray(), Damages(play, before));
            Assert.Equal(0, play.Meters.Blue);
            // Frenzy swings add no blue and no SP.
            Assert.Equal(sp, play.Meters.Sp);
        }

        [Fact]
        public void FrenzyDrainsEveryIntervalUntilEmptyThenRestoresTheSavedBars()
        {
            using var play = new Play();
            play.Meters.Blue = 300; play.Meters.Pink = 600;
            play.Meters.BeginFrenzy(2400, 4800, true);
            Assert.Equal(0, play.Meters.Blue);
            float energy = play.Meters.Energy;
            int ticks = 0;
            for (; play.Meters.Frenzy && ticks < 1000; ticks++)
            {
                play.Tick();
                // On each tick energy is either unchanged or lower by exactly FrenzyDrain, never
                // dropping below zero.
                Assert.True(play.Meters.Energy == energy || play.Meters.Energy == Math.Max(0, energy - CorePlugin.FrenzyDrain.Value));
                energy = play.Meters.Energy;
            }
            // With a drain of 75 per 0.2 s, 2400 energy lasts 32 intervals, which is 6.4 s, within
            // 0.05 s.
            Assert.InRange(ticks * UnityEngine.Time.fixedDeltaTime, 2400 / 75 * .2f - .05f, 2400 / 75 * .2f + .05f);
            Assert.Equal(300, play.Meters.Blue);
            Assert.Equal(600, play.Meters.Pink);
        }

        [Fact]
        public void ABadNormalDamageEntryFallsBackToThePlansOwnTotal()
        {
            using (var play = new Play())
            {
                // A NormalDamage setting with a bad entry and a negative entry.
                play.Do("set NormalDamage 1.2,bad,-1", "press1", "wait 0.7 press1", "wait 0.7 press1", "wait 1");
                // Attack1 keeps its valid 1.2. Attack2 and attack3 use their plans' own totals, so
                // each of their hits is body damage times its coefficient.
                Near(Plan(play, "attack1", 1.2f).Concat(Plan(play, "attack2", DeltaCombatData.Plan("attack2").totalDamageCoefficient))
                    .Concat(Plan(play, "attack3", DeltaCombatData.Plan("attack3").totalDamageCoefficient)).ToArray(), Damages(play));
            }
            // Disposing the run puts the setting back to its default string.
            Assert.Equal("1.2,1.4,1.6,1.8,2.8,3.0", CorePlugin.NormalDamage.Value);
        }
    }
}
