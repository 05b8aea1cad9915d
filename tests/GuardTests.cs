/*
 * Checks the survivor's dodge, parry, counter and enemy fracture by driving a fresh Play with
 * scripted input strings through Do, Wait, Tick and Attack, then asserting on health, barrier,
 * meters, target buffs, state-machine state names and recorded hits. Each test disposes its Play
 * through using, so no run state carries over. The constructor subscribes to the static
 * EffectManager.onEffectSpawned event and Dispose unsubscribes, so effects only holds prefab names
 * spawned during the current test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVel;
using HostExample;
using RoR2;
using UnityEngine;
using Xunit;

namespace FendaVel.Tests
{
    // Dodge and perfect dodge, parry and counter, and the time fracture of enemies, played through the example's words.
    public class GuardTests : PlayTestBase
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty every time.
        /// </summary>
        readonly List<string> effects = new List<string>();
        public GuardTests() => EffectManager.onEffectSpawned += Effect;
        void Effect(GameObject prefab, EffectData data) => effects.Add(prefab.name);
        /// <summary>
        /// Unsubscribing comes first, because the static event would otherwise keep this instance
        /// alive and go on filling a list that no test reads.
        /// </summary>
        public override void Dispose() { EffectManager.onEffectSpawned -= Effect; base.Dispose(); }

        static float Barrier(Play play) => play.Body.healthComponent.barrier;
        static float Health(Play play) => play.Body.healthComponent.health;
        static bool Has(CharacterBody body, BuffDef buff) => body.HasBuff(buff);
        /// <summary>
        /// Returns the state object itself, so the fracture test can keep one reference and read
        /// how far its age and fixedAge advance over a wait.
        /// </summary>
        static EntityStates.EntityState TargetState(Play play) => EntityStateMachine.FindByCustomName(play.Target.gameObject, "Body").state;

        [Fact]
        public void APerfectDodgeBlocksTheHitWithPinkBarrierCritEffectAndFracture()
        {
            using var play = new Play();
            float crit = play.Body.crit;
            play.Do("press2");
            Assert.Equal("DeltaDodge", play.StateOf("Body"));
            Assert.Equal(200, play.Meters.Pink);
            Assert.Equal(1, play.Body.skillLocator.secondary.stock);
            // The hit is blocked and health stays at the starting 155, while pink rises from the
            // 200 the dodge gave to 600.
            Assert.Equal("blocked", play.Attack(30));
            Assert.Equal(155, Health(play));
            Assert.Equal(600, play.Meters.Pink);
            // The barrier is a fraction of current health: 155 × BarrierFraction.
            Assert.Equal(155 * CorePlugin.BarrierFraction.Value, Barrier(play), 3);
            Assert.Contains("DeltaOriginalDodgeSuccess", effects);
            Assert.True(Has(play.Target, DeltaContent.FractureBuff) && Has(play.Target, DeltaContent.ImmobilizeBuff));
            Assert.Equal(CorePlugin.FractureDuration.Value, play.Delta.FractureRemaining, 3);
            // The +25 crit is only checked after one more update, so the test expects stats to
            // pick it up on the next tick rather than at the moment of the block.
            play.Tick();
            Assert.Equal(crit + 25, play.Body.crit, 3);
        }

        [Fact]
        public void ALateDodgeOnlyBlocksAPerfectOneRewardsOncePerDodgeAndAfterTheDodgeHitsLand()
        {
            using (var play = new Play())
            {
                // At 0.3 s the dodge still blocks, but it is no longer perfect: no pink beyond the
                // dodge's 200, no barrier, no fracture and no success effect.
                play.Do("press2", "wait 0.3", "attack 20");
                Assert.Equal(155, Health(play));
                Assert.Equal(200, play.Meters.Pink);
                Assert.Equal(0, Barrier(play));
                Assert.False(Has(play.Target, DeltaContent.FractureBuff));
                Assert.DoesNotContain("DeltaOriginalDodgeSuccess", effects);
                // At 0.5 s the dodge is over and the hit lands. The 100/120 factor matches the
                // armour rule 100/(100+armor) for an armour of 20, so 20 becomes about 16.67
                // damage and health about 138.33.
                play.Do("wait 0.2", "attack 20");
                Assert.Equal(155 - 20 * 100f / 120f, Health(play), 3);
            }
            using (var play = new Play())
            {
                // Two hits inside the perfect window still give 600 pink and a single barrier, so
                // the reward is paid once per dodge.
                play.Do("press2", "wait 0.1", "attack 20", "wait 0.1", "attack 20");
                Assert.Equal(600, play.Meters.Pink);
                Assert.Equal(155 * CorePlugin.BarrierFraction.Value, Barrier(play), 3);
                Assert.Equal(155, Health(play));
            }
        }

        [Fact]
        public void DodgeHasTwoStocksEachRechargingInDodgeCooldown()
        {
            using var play = new Play();
            var dodge = play.Body.skillLocator.secondary;
            // Two dodges 0.6 s apart use both stocks, and 1.2 s have passed by the end.
            play.Do("press2", "wait 0.6", "press2", "wait 0.6");
            Assert.Equal(0, dodge.stock);
            play.Do("press2");
            Assert.Equal("GenericCharacterMain", play.StateOf("Body"));
            // Waiting DodgeCooldown minus the 1.2 s already spent puts the clock exactly one
            // cooldown after the first dodge, when one stock is back.
            play.Wait(CorePlugin.DodgeCooldown.Value - 1.2f);
            Assert.Equal(1, dodge.stock);
            play.Do("press2");
            Assert.Equal("DeltaDodge", play.StateOf("Body"));
        }

        [Fact]
        public void TheBarrierKeepsFromDecayWhileItLastsThenOnlyItsOwnPartIsRemoved()
        {
            using var play = new Play();
            float crit = play.Body.crit;
            play.Do("press2");
            // A barrier from elsewhere is added first, so the test can tell the dodge's own part
            // apart from it when the dodge barrier ends.
            play.Body.healthComponent.AddBarrier(10);
            // The wait time goes in as its own string, formatted with the invariant culture so the
            // decimal point parses the same on any locale. It stops 0.2 s before BarrierDuration
            // runs out.
            play.Do("attack 30", "wait", (CorePlugin.BarrierDuration.Value - .2f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(10 + 155 * CorePlugin.BarrierFraction.Value, Barrier(play), 3);
            Assert.Equal(crit + 25, play.Body.crit, 3);
            play.Do("wait 0.3");
            // Once the own part has been removed, the other 10 is assumed to decay at 155/30 per
            // second for 0.02 to 0.12 s, which gives a range of about 9.38 to 9.90.
            Assert.InRange(Barrier(play), 10 - 155 / 30f * .12f, 10 - 155 / 30f * .02f);
            Assert.Equal(crit, play.Body.crit, 3);
        }

        [Fact]
        public void AfterADodgeTheComboContinuesFromSwingsOneToThreeAndReturnsToFourFromLater()
        {
            // Each pair is the number of swings before the dodge and the expected multiple of body
            // damage for the swing after it. By the test name, 2 swings resume at swing three
            // (1.6) and 5 swings return to swing four (1.8).
            foreach (var (swings, next) in new[] { (2, 1.6f), (5, 1.8f) })
            {
                using var play = new Play();
                play.Do("press1");
                for (int i = 1; i < swings; i++) play.Do("wait 0.7 press1");
                play.Do("wait 0.7 press2", "wait 0.6");
                // Only hits recorded after this count belong to the swing after the dodge.
                int before = play.Hits.Count;
                play.Do("press1", "wait 1");
                Assert.Equal(play.Body.damage * next, Damages(play, before).Sum(), 2);
            }
        }

        [Fact]
        public void TheSpecialNeedsSpThenSpendsItAndStartsTheUltimate()
        {
            using var play = new Play();
            // Without enough SP the press does nothing: Weapon stays Idle and SP keeps its initial
            // value.
            play.Do("press4");
            Assert.Equal("Idle", play.StateOf("Weapon"));
            Assert.Equal(CorePlugin.InitialSp.Value, play.Meters.Sp, 1);
            play.Do("sp 60", "press4");
            Assert.Equal("DeltaParry", play.StateOf("Weapon"));
            // The parry takes 50 of the 60 SP and uses up the special's stock.
            Assert.Equal(10, play.Meters.Sp, 1);
            Assert.Equal(0, play.Body.skillLocator.special.stock);
            // The ultimate starts at 9 s, and the range allows for the time already ticked since
            // the press.
            Assert.InRange(play.Body.GetComponent<DeltaPassives>().UltimateRemaining, 8.95f, 9f);
        }

        // A hit at once is the perfect counter with its fracture; a later hit, or none until the window ends, the auto
        // counter without one. Both enter frenzy keeping the bars, and one more counter adds energy up to FrenzyMax.
        [Theory]
        [InlineData(0f, true)]
        [InlineData(0.4f, false)]
        [InlineData(-1f, false)]
        public void AParryHitOrTimeoutCountersIntoFrenzyAndOnlyThePerfectCounterFractures(float hitAfter, bool perfect)
        {
            using var play = new Play();
            play.Meters.Blue = 600; play.Meters.Pink = 300;
            play.Do("sp 60", "press4");
            // A negative hitAfter means no hit at all, so the parry runs out its window and
            // counters on its own.
            if (hitAfter >= 0) { play.Wait(hitAfter); Assert.Equal("blocked", play.Attack(40)); }
            int before = play.Hits.Count;
            // The loop is capped at 200 ticks so a counter that never starts ends in a failed
            // assert instead of a hang.
            for (int i = 0; i < 200 && !(play.StateOf("Weapon") is "DeltaCounter"); i++) play.Tick();
            Assert.True(play.Meters.Frenzy);
            Assert.Equal(CorePlugin.FrenzyInitial.Value, play.Meters.Energy);
            // Entering frenzy moves both bars into the saved pair and empties the current ones.
            Assert.Equal((0f, 0f, 600f, 300f), (play.Meters.Blue, play.Meters.Pink, play.Meters.SavedBlue, play.Meters.SavedPink));
            Assert.Equal(perfect, Has(play.Target, DeltaContent.FractureBuff));
            // Unlike the perfect dodge, the parry's fracture brings no immobilise.
            Assert.False(Has(play.Target, DeltaContent.ImmobilizeBuff));
            Assert.Equal(perfect ? CorePlugin.PerfectParryFracture.Value : 0, play.Delta.FractureRemaining, 3);
            play.Do("wait 1");
            var kind = perfect ? DeltaSourceKind.PerfectCounter : DeltaSourceKind.Counter;
            float total = perfect ? CorePlugin.PerfectCounterDamage.Value : CorePlugin.CounterDamage.Value;
            // The expected total is rebuilt from the configured counter damage and the rules' own
            // multiplier, so the assert follows changes to those values instead of fixed numbers.
            Assert.Equal(play.Body.damage * total * DeltaPassiveRules.DamageMultiplier(0, perfect, true, true, true, kind), Damages(play, before).Sum(), 2);
            Assert.Equal(155, Health(play));
        }

        [Fact]
        public void ACounterInFrenzyAddsEnergyUpToFrenzyMaxAndKeepsTheFirstSavedBars()
        {
            using var play = new Play();
            play.Meters.Blue = 600;
            // Frenzy is already running, so the perfect parry's counter is a second counter within
            // one frenzy.
            play.Meters.BeginFrenzy(4000, 4800, true);
            play.Do("sp 60", "press4", "attack 10", "wait 0.1");
            Assert.Equal("DeltaCounter", play.StateOf("Weapon"));
            Assert.Equal(CorePlugin.FrenzyMax.Value, play.Meters.Energy);
            // The bar saved when frenzy began stays as it was, and the second counter saves
            // nothing over it.
            Assert.Equal(600, play.Meters.SavedBlue);
        }

        [Fact]
        public void AFracturedEnemyRunsAtAFifthUntilItsBuffEndsAndOwnFrenzyDrainPauses()
        {
            using var play = new Play();
            // Frenzy is started so the test can see whether energy drains while the fracture
            // lasts.
            play.Meters.BeginFrenzy(2400, 4800, true);
            play.Do("press2", "attack 20");
            var animator = play.Target.GetComponentInChildren<Animator>();
            var skill = play.Target.skillLocator.primary;
            play.Tick();
            var state = TargetState(play);
            // Snapshot taken one tick after the perfect dodge, once the fracture is in effect.
            float energy = play.Meters.Energy, age = state.age, fixedAge = state.fixedAge, recharge = skill.rechargeStopwatch;
            play.Do("wait 1");
            // Over 1 s the enemy's state age, fixed age, skill recharge and animator all advance
            // at 0.2 speed.
            Assert.Equal(.2f, state.age - age, 3);
            Assert.Equal(.2f, state.fixedAge - fixedAge, 3);
            Assert.Equal(.2f, skill.rechargeStopwatch - recharge, 3);
            Assert.Equal(.2f, animator.speed, 3);
            Assert.Equal(0, play.Target.moveSpeed);
            // Energy doesn't move while the enemy is fractured, so the frenzy drain is paused.
            Assert.Equal(energy, play.Meters.Energy);
            // The enemy's object leaving and coming back keeps one slowdown, not one more per update.
            play.Target.gameObject.SetActive(false);
            play.Target.gameObject.SetActive(true);
            play.Do("wait 0.1");
            Assert.Equal(.2f, animator.speed, 3);
            // Once the fracture buff is gone, the animator returns to full speed and energy starts
            // falling again.
            play.Do("wait 2.3");
            Assert.False(Has(play.Target, DeltaContent.FractureBuff));
            Assert.Equal(1, animator.speed);
            Assert.True(play.Meters.Energy < energy);
            age = state.age; recharge = skill.rechargeStopwatch;
            play.Do("wait 0.5");
            // After the fracture, 0.5 s of waiting advances the enemy a full 0.5 s.
            Assert.Equal(.5f, state.age - age, 3);
            Assert.Equal(.5f, skill.rechargeStopwatch - recharge, 3);
            // The immobilise outlasts the fracture by a little, and after another 0.5 s the base
            // move speed of 7 is back.
            Assert.Equal(0, play.Target.moveSpeed);
            play.Do("wait 0.5");
            Assert.Equal(7, play.Target.moveSpeed);
            Assert.False(Has(play.Target, DeltaContent.ImmobilizeBuff));
        }

        [Fact]
        public void APerfectParryFractureSlowsMoveSpeedToAFifthAndReachesOnlyEnemiesWithinFractureRadius()
        {
            using (var play = new Play())
            {
                play.Do("sp 60", "press4", "attack 10", "wait 0.1");
                // The parry's fracture slows without stopping: 7 × 0.2 = 1.4.
                Assert.Equal(7 * .2f, play.Target.moveSpeed, 3);
                play.Do("wait", (CorePlugin.PerfectParryFracture.Value + .1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal(7, play.Target.moveSpeed, 3);
            }
            using (var play = new Play())
            {
                // The target is placed one unit beyond FractureRadius before the perfect dodge.
                play.Do("target 0 " + (CorePlugin.FractureRadius.Value + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "press2", "attack 10");
                Assert.Equal(600, play.Meters.Pink);
                Assert.False(Has(play.Target, DeltaContent.FractureBuff) || Has(play.Target, DeltaContent.ImmobilizeBuff));
                // The perfect dodge still pays pink and starts its own fracture timer, but the
                // distant target gets neither buff.
                Assert.Equal(CorePlugin.FractureDuration.Value, play.Delta.FractureRemaining, 3);
            }
        }
    }
}
