// The host example's weapon active, passives and red item: words that give the red item to a body, spawn a second,
// plain attacker on the player team and let it strike the target, and weaken the target. Each hit's line shows the
// multipliers in force; a line after each word shows crit stats, health, combo, buffs and items.
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVel;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace HostExample
{
    public sealed partial class Play
    {
        /// <summary>
        /// Add, Line and HitNote each register their entry and return 1, so the sum is stored only
        /// to make these calls run when the class's static fields initialize. "ally-hit" fires the
        /// blast and then advances one fixed frame, and "weaken" gives the target the game's Weak
        /// buff for the given seconds.
        /// </summary>
        private static readonly int itemWords = Add("give", 2, (p, a) => p.Give(a[0], (int)Number(a[1])))
            + Add("ally", 2, (p, a) => p.SpawnAlly(new Vector3(Number(a[0]), 0f, Number(a[1]))))
            + Add("ally-hit", 0, (p, a) => { p.AllyHit(); p.Tick(); })
            + Add("weaken", 1, (p, a) => p.Target.AddTimedBuff(RoR2Content.Buffs.Weak, Number(a[0])))
            + Line(p => p.PassiveLine()) + HitNote((p, r) => p.HitNote(r));

        /// <summary>
        /// Stays null until the word "ally" has run, so "give ally" and "ally-hit" need an earlier
        /// "ally".
        /// </summary>
        public CharacterBody Ally { get; private set; }

        // The game's way: the item's index in the catalogue, given to the body's inventory (its master's).
        public void Give(string who, int count)
        {
            // First throws if no loaded item definition carries the red item's internal name.
            ItemDef item = ContentManager.itemDefs.First(i => i.name == DeltaRedItem.InternalName);
            Who(who).inventory.GiveItem(item.itemIndex, count);
        }

        /// <summary>
        /// Case-insensitive match: "Delta" and "ALLY" both work, and any other name throws with the
        /// usage text.
        /// </summary>
        public CharacterBody Who(string who) => who.Equals("ally", StringComparison.OrdinalIgnoreCase) ? Ally
            : who.Equals("delta", StringComparison.OrdinalIgnoreCase) ? Body : throw new ArgumentException("give delta|ally <count>");

        public void SpawnAlly(Vector3 position)
        {
            // Each "ally" word replaces the reference, so only the newest ally is used by later
            // words.
            Ally = Run.SpawnAttacker(position, 12f);
            Tick();
        }

        // The ally's attack: a blast landing on the target, through the game's damage path and its on-hit event.
        public void AllyHit()
        {
            // A 1 m blast centred on the target's core with no falloff deals the ally's full base
            // damage. Its crit comes from the ally's own roll.
            new BlastAttack
            {
                attacker = Ally.gameObject, inflictor = Ally.gameObject, teamIndex = Ally.teamComponent.teamIndex, position = Target.corePosition,
                radius = 1f, baseDamage = Ally.damage, crit = Ally.RollCrit(), procCoefficient = 1f, falloffModel = BlastAttack.FalloffModel.None,
            }.Fire();
        }

        private string PassiveLine()
        {
            var health = Body.healthComponent;
            var passives = Body.GetComponent<DeltaPassives>();
            var utility = Body.skillLocator.utility;
            // The utility is "ready" with any stock. Otherwise the time left is the recharge
            // interval minus the stopwatch, e.g. 8 - 3.2 gives "in 4.8s". The ally's count appears
            // only while an ally exists.
            return F($"passives: crit {Body.crit:0.#}% x{Body.critMultiplier:0.##} | health {health.health:0.##}/{health.fullHealth:0.##} barrier {health.barrier:0.#} | combo {passives.ComboCount} | ultimate {passives.UltimateRemaining:0.#}s crit buff {passives.CritTriggeredRemaining:0.#}s | utility {(utility.stock > 0 ? "ready" : F($"in {utility.skillDef.baseRechargeInterval - utility.rechargeStopwatch:0.#}s"))} | red items: delta {DeltaRedItem.Count(Body)}{(Ally ? F($", ally {DeltaRedItem.Count(Ally)}") : "")}");
        }

        // The multipliers in force for one hit, as the plug-in's damage hook applied them just before.
        private string HitNote(DamageReport report)
        {
            DamageInfo info = report.damageInfo;
            CharacterBody attacker = report.attackerBody;
            var notes = new List<string>();
            DeltaController victim = report.victimBody ? report.victimBody.GetComponent<DeltaController>() : null;
            if (victim && info.attacker == victim.gameObject) notes.Add("self-hit" + (info.damageType.Has(DamageType.NonLethal) ? ", non-lethal" : ""));
            else if (victim)
            {
                // Shows the kept share after the configured reduction, e.g. a reduction of 0.3
                // prints "frenzy x0.7".
                if (victim.IsFrenzy) notes.Add(F($"frenzy x{1f - CorePlugin.DreamFrenzyReduction.Value:0.##}"));
                if (victim.Normal4To6Active) notes.Add("swing 4-6 x0.6");
            }
            DeltaController dealer = attacker ? attacker.GetComponent<DeltaController>() : null;
            var passives = dealer ? dealer.GetComponent<DeltaPassives>() : null;
            // Only hits dealt by a body with the plug-in's passives, and not on itself, get the
            // breakdown.
            if (passives && report.victimBody != attacker)
            {
                DeltaSourceKind kind = dealer.CurrentSourceKind;
                CharacterBody target = report.victimBody;
                // Starts from the passives' own multiplier for this target and source. The frenzy
                // swing and counter crit factors are folded in below.
                float amount = passives.SourceDamageMultiplier(target, kind);
                bool frenzy = passives.FrenzyActive || kind == DeltaSourceKind.Frenzy;
                notes.Add(kind == DeltaSourceKind.Weapon ? info.procCoefficient > 0f ? "dream blast" : "dream bonus" : kind.ToString());
                float combo = DeltaPassiveRules.ComboTotalDamageBonus(passives.ComboCount);
                if (combo > 0f) notes.Add(F($"combo {passives.ComboCount} +{combo:0%}"));
                if (DeltaPassives.HasWeakOrTimeSlowAdaptation(target)) notes.Add(DeltaFracture.IsAffected(target) ? "fractured +40%" : "weak +40%");
                if (DeltaPassives.IsBiologicalAdaptation(target) && (frenzy || DeltaPassiveRules.HasBiologicalSkill(kind))) notes.Add("biological +50%");
                if (passives.UltimateBuffActive) notes.Add("ultimate x1.15");
                if (frenzy) notes.Add("frenzy x1.18");
                if (kind == DeltaSourceKind.Frenzy)
                {
                    // Removes the ultimate's share from the bonus. With FrenzyBonus 1.3 and the
                    // ultimate active, (1.3 + .15) / 1.15 gives x1.261; without it, x1.3.
                    float extra = passives.UltimateBuffActive ? .15f : 0f, bonus = (CorePlugin.FrenzyBonus.Value + extra) / (1f + extra);
                    notes.Add(F($"frenzy swing x{bonus:0.###}"));
                    amount *= bonus;
                }
                if (kind == DeltaSourceKind.PerfectCounter && info.crit)
                {
                    // Adds 0.2 to the crit multiplier, e.g. a multiplier of 2 gives 2.2 / 2 =
                    // x1.1.
                    float counterCrit = (attacker.critMultiplier + .2f) / attacker.critMultiplier;
                    notes.Add(F($"counter crit x{counterCrit:0.###}"));
                    amount *= counterCrit;
                }
                // Recovers the damage before the multiplier, e.g. 120 damage with x1.5 prints "=
                // 80 x1.5".
                notes.Add(F($"= {info.damage / amount:0.##} x{amount:0.###}"));
            }
            else if (attacker && !dealer && attacker.inventory)
                notes.Add(info.procCoefficient > 0f ? F($"{attacker.name} with {DeltaRedItem.Count(attacker)} red item(s)") : F($"red item bonus {DeltaRedItem.Count(attacker)} x 100, fixed"));
            float armor = report.victimBody ? report.victimBody.armor : 0f;
            // Positive armour scales by 100/(100+armor), e.g. 50 gives x0.667; negative armour
            // gives 2 - 100/(100-armor), e.g. -50 gives x1.333.
            if (armor != 0f && !info.damageType.Has(DamageType.BypassArmor)) notes.Add(F($"armour x{(armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor)):0.###}"));
            if (info.crit && attacker) notes.Add(F($"crit x{attacker.critMultiplier:0.##}"));
            // An empty string leaves the hit line unchanged when no note applies.
            return notes.Count == 0 ? "" : " [" + string.Join(", ", notes) + "]";
        }
    }
}
