/*
 * Checks the weapon active, the damage, crit, combo, defence and healing passives, and the red
 * item, partly by playing a run through Play and partly by calling DeltaPassiveRules and
 * DeltaPassives directly. The helpers turn recorded hits into expected and actual damage lists:
 * SelfHits keeps hits on the survivor, Swings scales each normal swing's planned hits, Strike
 * lands a hit from the target, and TickUntil ticks until a condition holds, with a cap. One test
 * replaces the shared Util.random and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVel;
using HostExample;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace FendaVel.Tests
{
    // Weapon active, passives and the red item in a run (jobs 7, 8 and 10).
    public class ItemTests : PlayTestBase
    {
        /// <summary>
        /// NextDouble always returns 0, the lowest possible roll, so any chance check made against
        /// it succeeds. The crit test installs it to force a crit.
        /// </summary>
        sealed class AlwaysCrit : Random { public override double NextDouble() => 0; }
        /// <summary>
        /// Damage dealt to the survivor, in the order the hits were recorded.
        /// </summary>
        static float[] SelfHits(Play play) => play.Hits.Where(h => h.victimBody == play.Body).Select(h => h.damageDealt).ToArray();
        // Each hit of the normal swings' plans, scaled to the configured totals.
        static float[] Swings(Play play, float multiplier, params int[] swings) => swings.SelectMany(i => Plan(play, "attack" + (i + 1), Normal[i], multiplier)).ToArray();
        // The target strikes the survivor.
        static void Strike(Play play, float damage) => play.Body.healthComponent.TakeDamage(new DamageInfo { attacker = play.Target.gameObject, inflictor = play.Target.gameObject, damage = damage });
        /// <summary>
        /// After at most 500 ticks the loop stops even if the condition never holds, and the next
        /// assert then fails instead of hanging.
        /// </summary>
        static void TickUntil(Play play, Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) play.Tick(); }

        [Fact]
        public void TheWeaponActiveHurtsItsOwnerNonLethallyThenBlastsAndItsHitsAddBonusBlasts()
        {
            using var play = new Play();
            // The self damage is set well above the 155 health so the test can show the hit is
            // non-lethal. Nothing has happened yet at 0.3 s.
            play.Do("set DreamSelfDamage 500", "press3", "wait 0.3");
            Assert.Empty(play.Hits);
            play.Do("wait 0.3");
            var self = Assert.Single(play.Hits, h => h.victimBody == play.Body).damageInfo;
            Assert.True(self.damageType.Has(DamageType.NonLethal) && self.damageType.Has(DamageType.BypassArmor));
            // NonLethal leaves the survivor at 1 health.
            Assert.Equal(1, play.Body.healthComponent.health);
            Assert.Equal(play.Body.damage * CorePlugin.DreamDamage.Value, Assert.Single(Damages(play)), 2);
            Assert.Equal(0, play.Body.skillLocator.utility.stock);
            play.Do("press1", "wait 0.7");
            // Skipping the first two hits, the self hit and the blast, leaves swing one's planned
            // hits followed by one bonus blast of DreamBonus.
            Near(Swings(play, 1f, 0).Append(play.Body.damage * CorePlugin.DreamBonus.Value).ToArray(), Damages(play, 2));
        }

        [Fact]
        public void BonusBlastsComeAtMostOncePerIntervalAndOnlyWhileTheActiveLasts()
        {
            using var play = new Play();
            play.Do("press3", "wait 0.6");
            int before = play.Hits.Count;
            UnityEngine.Vector3 at = play.Target.corePosition;
            // Two calls at the same moment produce only one blast.
            play.Delta.TryDreamBonus(at); play.Delta.TryDreamBonus(at);
            Assert.Single(Damages(play, before));
            play.Do("wait 0.9"); play.Delta.TryDreamBonus(at);
            Assert.Single(Damages(play, before));
            // No blast 0.9 s after the first, one at 1.1 s, so the interval lies between those two
            // times.
            play.Do("wait 0.2"); play.Delta.TryDreamBonus(at);
            Assert.Equal(2, Damages(play, before).Length);
            // Four seconds later the active has ended and calls produce nothing.
            play.Do("wait 4"); play.Delta.TryDreamBonus(at);
            Assert.Equal(2, Damages(play, before).Length);
        }

        [Fact]
        public void TheSelfHitInsideAnOpenDodgeOrParryWindowIsAPerfectDodgeOrParry()
        {
            using (var play = new Play())
            {
                // The dodge starts at 0.36 s and the self hit comes at 0.6 s, inside the perfect
                // window. The hit is absorbed, pink is dodge plus perfect, and the target is
                // fractured.
                play.Do("press3", "wait 0.36", "press2", "wait 0.5");
                Assert.Empty(SelfHits(play));
                Assert.Equal(CorePlugin.DodgePink.Value + CorePlugin.PerfectPink.Value, play.Meters.Pink);
                Assert.True(DeltaFracture.IsAffected(play.Target));
                // Crit is the active's bonus plus the base chance plus the perfect dodge's 25.
                Assert.Equal(CorePlugin.DreamCrit.Value + DeltaPassiveRules.BaseCritChance + 25f, play.Body.crit);
            }
            using (var play = new Play())
            {
                play.Meters.Sp = 50;
                // 50 SP is enough for the parry, and the self hit at 0.6 s lands in its perfect
                // window, leading into frenzy.
                play.Do("press3", "wait 0.3", "press4", "wait 1.5");
                Assert.Empty(SelfHits(play));
                Assert.True(play.Delta.ParryPerfect);
                Assert.True(play.Meters.Frenzy);
            }
        }

        [Fact]
        public void RecalculatedCritStatsCarryTheBaseUltimateAndCritTriggeredBonuses()
        {
            using var play = new Play();
            var passives = play.Body.GetComponent<DeltaPassives>();
            // Baseline crit with the active equipped, before any combat bonus.
            float crit = CorePlugin.DreamCrit.Value + DeltaPassiveRules.BaseCritChance;
            Assert.Equal(crit, play.Body.crit);
            Assert.Equal(2f + DeltaPassiveRules.BaseCritDamage, play.Body.critMultiplier, 3);
            var random = Util.random;
            Util.random = new AlwaysCrit();
            try { play.Do("press1", "wait 0.7"); }
            finally { Util.random = random; }
            Assert.True(play.Hits.Last().damageInfo.crit);
            // A crit adds CritTriggeredDamage on top of the base crit damage.
            Assert.Equal(2f + DeltaPassiveRules.BaseCritDamage + DeltaPassiveRules.CritTriggeredDamage, play.Body.critMultiplier, 3);
            play.Meters.Sp = 50;
            play.Do("press4", "wait 0.1");
            Assert.Equal(crit + DeltaPassiveRules.UltimateCritChance, play.Body.crit);
            // The per-kind bonus is read as the difference from Normal, so any bonus common to all
            // kinds cancels out.
            Assert.Equal(DeltaPassiveRules.PerfectCounterCritChance, passives.CriticalChanceBonus(DeltaSourceKind.PerfectCounter) - passives.CriticalChanceBonus(DeltaSourceKind.Normal));
            Assert.Equal(DeltaPassiveRules.PerfectCounterCritDamage, passives.CriticalDamageBonus(DeltaSourceKind.PerfectCounter) - passives.CriticalDamageBonus(DeltaSourceKind.Normal), 3);
            // After 9.5 s the ultimate and the crit-triggered bonus have both ended, and the
            // baseline returns.
            play.Do("wait 9.5");
            Assert.Equal(crit, play.Body.crit);
            Assert.Equal(2f + DeltaPassiveRules.BaseCritDamage, play.Body.critMultiplier, 3);
        }

        [Fact]
        public void DamageMultipliersStackAdditiveBonusesThenUltimateAndFrenzy()
        {
            // From these asserts: combo 10 adds nothing, 11 to 30 adds 0.2 and 31 or more adds
            // 0.5. The second flag adds 0.4. The third adds 0.5 for counter, perfect counter,
            // charge and frenzy kinds but not normal. Then the fifth flag multiplies by 1.15 and
            // the fourth by 1.18, for example (1 + .2 + .4 + .5) × 1.15 × 1.18 ≈ 2.85.
            Assert.Equal(1f, DeltaPassiveRules.DamageMultiplier(10, false, true, false, false, DeltaSourceKind.Normal));
            Assert.Equal(1.2f, DeltaPassiveRules.DamageMultiplier(11, false, false, false, false, DeltaSourceKind.Normal), 4);
            Assert.Equal(1.2f, DeltaPassiveRules.DamageMultiplier(30, false, false, false, false, DeltaSourceKind.Normal), 4);
            Assert.Equal(1.5f, DeltaPassiveRules.DamageMultiplier(31, false, false, false, false, DeltaSourceKind.Normal), 4);
            Assert.Equal(1.5f, DeltaPassiveRules.DamageMultiplier(0, false, true, false, false, DeltaSourceKind.Counter), 4);
            Assert.Equal(1.5f, DeltaPassiveRules.DamageMultiplier(0, false, true, false, false, DeltaSourceKind.PerfectCounter), 4);
            Assert.Equal(1.5f * 1.18f, DeltaPassiveRules.DamageMultiplier(0, false, true, true, false, DeltaSourceKind.Charge), 4);
            Assert.Equal(1.18f, DeltaPassiveRules.DamageMultiplier(0, false, false, true, false, DeltaSourceKind.Frenzy), 4);
            Assert.Equal((1f + .2f + .4f + .5f) * 1.15f * 1.18f, DeltaPassiveRules.DamageMultiplier(12, true, true, true, true, DeltaSourceKind.Frenzy), 4);
        }

        [Fact]
        public void TheTargetsStateDecidesWeakFracturedAndBiologicalBonusesForEnemiesOnly()
        {
            using var play = new Play();
            var passives = play.Body.GetComponent<DeltaPassives>();
            float Multiplier(CharacterBody target, DeltaSourceKind kind) => passives.SourceDamageMultiplier(target, kind);
            // A weakened target makes swing one hit at 1.4 times its plan.
            play.Do("weaken 1", "press1", "wait 0.7");
            Near(Swings(play, 1.4f, 0), Damages(play));
            play.Do("wait 0.5");
            Assert.Equal(1f, Multiplier(play.Target, DeltaSourceKind.Normal));
            // Fracturing the target directly gives the same 1.4 to a normal hit.
            DeltaFracture.Apply(play.Target, 1f);
            Assert.Equal(1.4f, Multiplier(play.Target, DeltaSourceKind.Normal), 4);
            play.Do("wait 1.1");
            Assert.Equal(1.5f, Multiplier(play.Target, DeltaSourceKind.Counter), 4);
            // Once the target is marked mechanical, the 1.5 counter bonus is gone.
            play.Target.bodyFlags = CharacterBody.BodyFlags.Mechanical;
            Assert.Equal(1f, Multiplier(play.Target, DeltaSourceKind.Counter), 4);
            play.Do("ally 1.5 0");
            play.Ally.AddTimedBuff(RoR2Content.Buffs.Weak, 3f);
            // An ally with Weak gets no bonus, so these apply to enemies only.
            Assert.Equal(1f, Multiplier(play.Ally, DeltaSourceKind.Counter));
        }

        [Fact]
        public void TheComboCountsEnemyHitsAndLapsesFiveSecondsAfterTheLast()
        {
            using var play = new Play();
            var passives = play.Body.GetComponent<DeltaPassives>();
            play.Do("press1", "wait 0.7");
            Assert.Equal(1, passives.ComboCount);
            // A hit with proc coefficient 0 is not registered, and a hit on the survivor's own
            // body doesn't add to the combo.
            Assert.False(passives.TryRegisterHit(play.Target, new DamageInfo { attacker = play.Body.gameObject, damage = 5f, procCoefficient = 0f }, false));
            passives.OnRegisteredHit(play.Body, false, false);
            Assert.Equal(1, passives.ComboCount);
            // Ten more hits bring the combo to 11, the first count that gives the 1.2 multiplier
            // seen on the next swing.
            for (int i = 0; i < 10; i++) passives.OnRegisteredHit(play.Target, false, false);
            int before = play.Hits.Count;
            play.Do("wait 1.5", "press1", "wait 0.7");
            Near(Swings(play, 1.2f, 0), Damages(play, before));
            passives.OnRegisteredHit(play.Target, false, false);
            // At 4.9 s after the last hit the combo still holds. At 5.1 s it is 0 and the bonus is
            // gone.
            play.Do("wait 4.9");
            Assert.True(passives.ComboCount > 11);
            play.Do("wait 0.2");
            Assert.Equal(0, passives.ComboCount);
            Assert.Equal(1f, passives.SourceDamageMultiplier(play.Target, DeltaSourceKind.Normal));
        }

        [Fact]
        public void IncomingDamageIsCutDuringSwingsFourToSixAndInFrenzy()
        {
            using var play = new Play();
            // Armour factor 100/(100+armor), applied to every strike below.
            float armour = 100f / (100f + play.Body.armor);
            // The first strike lands during swing three at full damage, and the second during
            // swing four, cut to 0.6.
            play.Do("press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.1");
            Strike(play, 50f);
            play.Do("wait 0.6 press1", "wait 0.1");
            Strike(play, 50f);
            play.Do("wait 2");
            // In frenzy the strike is cut by DreamFrenzyReduction instead.
            play.Meters.BeginFrenzy(2400, 4800, true);
            Strike(play, 50f);
            Near(new[] { 50f * armour, 50f * armour * .6f, 50f * armour * (1f - CorePlugin.DreamFrenzyReduction.Value) }, SelfHits(play));
        }

        [Fact]
        public void HealingIsFifteenPerSecondOnlyWhileALivingEnemyIsWithinFifteenMetres()
        {
            using var play = new Play();
            var health = play.Body.healthComponent;
            // Counts ticks until health changes, capped at 500.
            int HealTicks() { float before = health.health; int ticks = 0; for (; health.health == before && ticks < 500; ticks++) play.Tick(); return ticks; }
            health.health = 100f;
            // The first heal raises 100 to 115. The next takes about 50 ticks, which the test
            // treats as the one-second heal interval.
            HealTicks();
            Assert.Equal(115f, health.health);
            Assert.InRange(HealTicks(), 49, 51);
            Assert.Equal(130f, health.health);
            // At 16 metres there is no healing for 2 s. At 14 it resumes, and a dead target stops
            // it again.
            play.Do("target 0 16", "wait 2");
            Assert.Equal(130f, health.health);
            play.Do("target 0 14");
            Assert.InRange(HealTicks(), 49, 51);
            Assert.Equal(145f, health.health);
            play.Target.healthComponent.health = 0f;
            play.Do("wait 2");
            Assert.Equal(145f, health.health);
        }

        [Fact]
        public void TheRedItemIsATier3ItemLoopingSwingsFourAndFiveForDeltaAndAddingFixedDamageForOthers()
        {
            // The item is found among the loaded ItemDefs by its internal name.
            ItemDef item = ContentManager.itemDefs.Single(i => i.name == DeltaRedItem.InternalName);
            Assert.Equal(ItemTier.Tier3, item.tier);
            Assert.Equal("孪星之徽", Language.GetString(item.nameToken));
            Assert.NotEqual(item.descriptionToken, Language.GetString(item.descriptionToken));
            using var play = new Play();
            // With one stack, the four presses are expected to play swings four, five, four, five.
            play.Do("give delta 1", "press1", "wait 0.7 press1", "wait 0.7 press1", "wait 0.7 press1", "wait 1");
            Near(Swings(play, 1f, 3, 4, 3, 4), Damages(play));
            int before = play.Hits.Count;
            // With two stacks, an ally's hit is followed by a fixed 200, 100 per stack.
            play.Do("ally 1.5 0", "give ally 2", "ally-hit");
            Assert.Equal(new[] { play.Ally.damage, 200f }, Damages(play, before));
        }

        [Fact]
        public void EachStackHalvesTheFrenzyDrainAgainAndAddsAnotherHundredArmourFree()
        {
            using var play = new Play();
            play.Do("give delta 2");
            play.Meters.BeginFrenzy(2400, 4800, true);
            float energy = play.Meters.Energy;
            TickUntil(play, () => play.Meters.Energy != energy);
            // Two stacks give a quarter of the base drain and three give an eighth, so each stack
            // halves it again.
            Assert.Equal(CorePlugin.FrenzyDrain.Value * .25f, energy - play.Meters.Energy);
            play.Do("give delta 1");
            energy = play.Meters.Energy;
            TickUntil(play, () => play.Meters.Energy != energy);
            Assert.Equal(CorePlugin.FrenzyDrain.Value * .125f, energy - play.Meters.Energy);

            play.Target.baseArmor = 100f;
            play.Target.MarkAllStatsDirty();
            // With 100 armour the ally's hit is halved (100/(100+100)), while the fixed 100 per
            // stack passes unreduced: none with no stacks, 100 with one, 300 with three.
            play.Do("ally 1.5 0", "ally-hit", "give ally 1", "ally-hit", "give ally 2", "ally-hit");
            float hit = play.Ally.damage / 2f;
            Assert.Equal(new[] { hit, hit, 100f, hit, 300f }, play.Hits.Where(h => h.attackerBody == play.Ally).Select(h => h.damageDealt));
        }
    }
}
