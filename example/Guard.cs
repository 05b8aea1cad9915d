// The host example's dodge, parry and time fracture. Word: `attack <damage>` (the target uses its skill, 2 stocks of
// 2 s, and its blow reaches the survivor's TakeDamage: "blocked", "taken N" or "not ready"); with press2 (dodge),
// press4 (special) and sp <n>. Two lines follow each word: the survivor's guard (dodge stocks, special, barrier, crit,
// fracture left) and the target (its buffs, move speed, state age/fixed age per machine, skill recharge, animator speed).
// E.g. `press2 attack 30 wait 1 wait 2.2 wait 1` (perfect dodge), `press2 wait 0.3 attack 30 wait 0.2 attack 30` (late),
// `sp 60 press4 attack 20 wait 1` (perfect counter), `sp 60 press4 wait 0.4 attack 20 wait 1`, `sp 60 press4 wait 2`.
using System.Linq;
using FendaVel;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace HostExample
{
    public sealed partial class Play
    {
        private static readonly int guardWords = Add("attack", 1, (p, a) => p.output.WriteLine("   target attacks: " + p.Attack(Number(a[0]))))
            + Line(p => p.GuardLine()) + Line(p => p.TargetLine());

        // The last attack's outcome: "blocked", the damage taken, or "not ready".
        public string LastAttack { get; private set; }

        // The target's skill fires (a stock spent, its cooldown running) and its blow reaches the survivor's TakeDamage.
        public string Attack(float damage)
        {
            if (!Target.skillLocator.primary.ExecuteIfReady()) return LastAttack = "not ready";
            var info = new DamageInfo { attacker = Target.gameObject, inflictor = Target.gameObject, damage = damage, position = Body.corePosition };
            float health = Body.healthComponent.combinedHealth;
            Body.healthComponent.TakeDamage(info);
            return LastAttack = info.rejected ? "blocked" : F($"taken {health - Body.healthComponent.combinedHealth:0.##}");
        }

        private static string Recharge(GenericSkill skill) => F($"{skill.stock}/{skill.maxStock}{(skill.stock < skill.maxStock ? F($" (+1 in {skill.skillDef.baseRechargeInterval - skill.rechargeStopwatch:0.##}s)") : "")}");

        private string GuardLine()
        {
            var skills = Body.skillLocator;
            var health = Body.healthComponent;
            return F($"guard: dodge {Recharge(skills.secondary)} | special {(skills.special.skillDef.IsReady(skills.special) ? "ready" : "not ready")} {Recharge(skills.special)} | barrier {health.barrier:0.##}{(Delta.OwnBarrierActive ? " own" : "")} crit {Body.crit:0.#}% | fracture {Delta.FractureRemaining:0.##}s");
        }

        private string TargetLine()
        {
            var machines = Target.GetComponents<EntityStateMachine>().Select(m => F($"{m.customName}={m.state?.GetType().Name} age {m.state?.age:0.###}/{m.state?.fixedAge:0.###}"));
            var animator = Target.GetComponentInChildren<Animator>();
            return F($"target: buffs [{string.Join(", ", ContentManager.buffDefs.Where(Target.HasBuff).Select(b => b.name))}] | move speed {Target.moveSpeed:0.##} | {string.Join(" ", machines)} | skill {Recharge(Target.skillLocator.primary)} | animator x{animator.speed:0.##}");
        }
    }
}
