// Stand-in for the host game's skill definitions and skill families, so the plug-in's code runs.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills {
    public class SkillDef : ScriptableObject {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress;
        public bool suppressSkillActivation;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot) {
            var machine = EntityStateMachine.FindByCustomName(skillSlot.gameObject, activationStateMachineName);
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }
    }

    public class SkillFamily : ScriptableObject {
        [Serializable] public struct Variant {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }
        public Variant[] variants = new Variant[0];
    }
}
