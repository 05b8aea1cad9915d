// Stand-in for the host game's entity states: the state base classes the plug-in's skill states derive
// from (age/fixedAge through the hookable Update and GetDeltaTime), so the plug-in's code runs.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates {
    public struct SerializableEntityStateType {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState {
        public EntityStateMachine outer;
        public float age { get; protected set; }
        public float fixedAge { get; protected set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += GetDeltaTime(); }
        protected internal virtual void Update() => On.EntityStates.EntityState.Run_Update(s => s.age += Time.deltaTime, this);
        protected virtual float GetDeltaTime() => On.EntityStates.EntityState.Run_GetDeltaTime(s => Time.fixedDeltaTime, this);
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState {
        protected float attackSpeedStat = 1f, damageStat, moveSpeedStat, critStat;
        public override void OnEnter() {
            base.OnEnter();
            var body = characterBody;
            if (body) { attackSpeedStat = body.attackSpeed; damageStat = body.damage; moveSpeedStat = body.moveSpeed; critStat = body.crit; }
        }
        public TeamIndex GetTeam() { var team = GetComponent<TeamComponent>(); return team ? team.teamIndex : TeamIndex.None; }
        protected void StartAimMode(float duration = 2f, bool snap = false) { if (characterBody) characterBody.SetAimTimer(duration); }
    }

    public class BaseSkillState : BaseState {
        public GenericSkill activatorSkillSlot;
        public DamageTypeCombo GetSkillDamageSource() => DamageType.Generic;
    }

    // The body's main state: the move input steers the motor and each held skill button executes its slot
    // (skill1 primary, skill2 secondary, skill3 utility, skill4 special); a mustKeyPress skill needs a fresh press.
    public class GenericCharacterMain : BaseState {
        public override void FixedUpdate() {
            base.FixedUpdate();
            var input = inputBank;
            if (!isAuthority || !input) return;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            // A fresh jump press leaves the ground while the body has jumps left.
            if (characterMotor && characterBody && input.jump.justPressed && characterMotor.jumpCount < characterBody.maxJumpCount) {
                characterMotor.Jump(12f); characterBody.InvokeJump();
            }
            var skills = skillLocator;
            if (!skills) return;
            Execute(skills.primary, input.skill1); Execute(skills.secondary, input.skill2);
            Execute(skills.utility, input.skill3); Execute(skills.special, input.skill4);
        }
        static void Execute(GenericSkill slot, InputBankTest.ButtonState button) {
            if (slot && slot.skillDef && button.down && (!slot.skillDef.mustKeyPress || button.justPressed)) slot.ExecuteIfReady();
        }
    }

    public class GenericCharacterSpawnState : BaseState {
        public float duration = 2f;
        public string spawnSoundString;
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }
}
