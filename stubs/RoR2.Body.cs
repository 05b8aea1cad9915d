// Stand-in for the host game's character body and its parts (stats, buffs, health, team, master, input,
// motor, direction, model locator, skills, entity state machines), so the plug-in's code runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2 {
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum InterruptPriority { Any, Skill, PrioritySkill }

    public class TeamComponent : MonoBehaviour {
        static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        static readonly ReadOnlyCollection<TeamComponent> none = new List<TeamComponent>().AsReadOnly();
        TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex {
            get => _teamIndex;
            set { bool listed = List(_teamIndex).Remove(this); _teamIndex = value; if (listed) List(value).Add(this); }
        }
        static List<TeamComponent> List(TeamIndex t) { if (!members.TryGetValue(t, out var l)) members[t] = l = new List<TeamComponent>(); return l; }
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => members.TryGetValue(team, out var l) ? l.AsReadOnly() : none;
        void OnEnable() { if (!List(_teamIndex).Contains(this)) List(_teamIndex).Add(this); }
        void OnDisable() { List(_teamIndex).Remove(this); }
    }

    public class CharacterBody : MonoBehaviour {
        [Flags] public enum BodyFlags { None = 0, Mechanical = 1 << 0 }

        public string baseNameToken, subtitleNameToken;
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen, levelRegen, baseDamage = 12f, levelDamage;
        public float baseArmor, levelArmor, baseMoveSpeed = 7f, baseCrit = 1f, levelCrit, baseAttackSpeed = 1f;
        public int baseJumpCount = 1;
        public Texture portraitIcon;
        public Transform aimOriginTransform, overrideCoreTransform;
        public bool isSprinting;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; }
        public int maxJumpCount { get; private set; }
        public float aimTimer { get; private set; }
        public bool hasEffectiveAuthority => true;
        public bool isPlayerControlled { get; internal set; }
        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
        public Transform coreTransform => overrideCoreTransform ? overrideCoreTransform : transform;
        public Vector3 corePosition => coreTransform.position;

        public event Action<CharacterBody> OnBodyDeath;
        public event Action OnJump;

        int[] buffs = new int[0];
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        struct TimedBuff { public BuffIndex index; public float timer; }
        bool statsDirty = true;

        void Start() {
            RecalculateStats();
            var health = healthComponent;
            if (health && health.health <= 0f) health.health = maxHealth;
        }

        void FixedUpdate() {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--) {
                var t = timedBuffs[i]; t.timer -= dt; timedBuffs[i] = t;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); SetBuffCount(t.index, GetBuffCount(t.index) - 1); }
            }
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.Run_RecalculateStats(s => s.RecalculateStatsBody(), this);
        void RecalculateStatsBody() {
            statsDirty = false;
            float up = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * up;
            regen = baseRegen + levelRegen * up;
            damage = baseDamage + levelDamage * up;
            armor = baseArmor + levelArmor * up;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed * (isSprinting ? 1.45f : 1f);
            crit = baseCrit + levelCrit * up;
            critMultiplier = 2f;
            maxJumpCount = baseJumpCount;
        }
        public void MarkAllStatsDirty() { statsDirty = true; }

        public int GetBuffCount(BuffIndex index) => (int)index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void SetBuffCount(BuffIndex index, int count) {
            if ((int)index < 0) return;
            if ((int)index >= buffs.Length) Array.Resize(ref buffs, (int)index + 1);
            int value = Mathf.Max(0, count);
            if (buffs[(int)index] == value) return;
            buffs[(int)index] = value; statsDirty = true;
        }
        public void AddTimedBuff(BuffDef def, float duration) {
            if (!def || def.buffIndex == BuffIndex.None) return;
            if (!def.canStack && HasBuff(def)) {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].index == def.buffIndex) { var t = timedBuffs[i]; t.timer = Mathf.Max(t.timer, duration); timedBuffs[i] = t; return; }
                timedBuffs.Add(new TimedBuff { index = def.buffIndex, timer = duration });
                return;
            }
            timedBuffs.Add(new TimedBuff { index = def.buffIndex, timer = duration });
            SetBuffCount(def.buffIndex, GetBuffCount(def.buffIndex) + 1);
        }
        public void ClearTimedBuffs(BuffDef def) {
            if (!def) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].index == def.buffIndex) { timedBuffs.RemoveAt(i); SetBuffCount(def.buffIndex, GetBuffCount(def.buffIndex) - 1); }
        }

        public void SetAimTimer(float duration) { aimTimer = duration; }
        public bool RollCrit() => Util.CheckRoll(crit, master);
        public void OnSkillActivated(GenericSkill skill) {
            if (skill && skill.skillDef && skill.skillDef.cancelSprintingOnActivation) isSprinting = false;
        }
        internal void InvokeJump() => OnJump?.Invoke();
        internal void InvokeDeath() => OnBodyDeath?.Invoke(this);
    }

    public class HealthComponent : MonoBehaviour {
        public float health, shield, barrier;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        public float fullCombinedHealth => fullHealth + shield;
        public float combinedHealth => health + shield + barrier;
        public bool alive => health > 0f;
        public float Networkbarrier { get => barrier; set => barrier = value; }

        void FixedUpdate() {
            if (!alive) return;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - GetBarrierDecayRate() * Time.fixedDeltaTime);
        }

        float GetBarrierDecayRate() => On.RoR2.HealthComponent.Run_GetBarrierDecayRate(s => s.fullCombinedHealth / 30f, this);

        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth); }
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) {
            if (!alive || amount <= 0f) return 0f;
            float before = health; health = Mathf.Min(health + amount, fullHealth); return health - before;
        }

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);
        void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run_TakeDamageProcess((s, d) => s.TakeDamageProcessBody(d), this, damageInfo);
        void TakeDamageProcessBody(DamageInfo damageInfo) {
            // TODO(game, later phase): full damage rules (crit, armour, NonLethal, reports, events).
            if (!alive || damageInfo.rejected) return;
            float amount = damageInfo.damage;
            float fromBarrier = Mathf.Min(barrier, amount); barrier -= fromBarrier; amount -= fromBarrier;
            health = Mathf.Max(0f, health - amount);
        }
    }

    public class Inventory : MonoBehaviour {
        int[] counts = new int[0];
        public int GetItemCount(ItemIndex index) => (int)index >= 0 && (int)index < counts.Length ? counts[(int)index] : 0;
        public void GiveItem(ItemIndex index, int count = 1) {
            if ((int)index < 0) return;
            if ((int)index >= counts.Length) Array.Resize(ref counts, (int)index + 1);
            counts[(int)index] = Mathf.Max(0, counts[(int)index] + count);
        }
    }

    public class CharacterMaster : MonoBehaviour {
        public GameObject bodyPrefab, originalBodyPrefab;
        GameObject bodyInstanceObject;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
        internal void SetBody(GameObject body) { bodyInstanceObject = body; }
    }

    public class InputBankTest : MonoBehaviour {
        public struct ButtonState {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool value) { wasDown = down; down = value; }
        }
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
    }

    public class CharacterMotor : BaseCharacterController {
        public struct MovementHitInfo { public Vector3 velocity; public Vector3 hitNormal; public Collider hitCollider; }
        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);
        public event MovementHitDelegate onMovementHit;
        public Vector3 velocity, moveDirection, rootMotion;
        public bool isGrounded = true;
        internal void InvokeMovementHit(ref MovementHitInfo hit) => onMovementHit?.Invoke(ref hit);
    }

    public class CharacterDirection : MonoBehaviour {
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public Animator modelAnimator;
        public RootMotionAccumulator rootMotionAccumulator;
        public bool driveFromRootRotation;
        public float yaw;
        public Vector3 forward {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; }
        }
    }

    public class RootMotionAccumulator : MonoBehaviour { }

    public class ModelLocator : MonoBehaviour {
        public Transform modelTransform;
        public Animator forcedAnimatorAtStart;
        public RendererVisiblity modelVisibility;
        public bool compensateForInitialScale;
        public float desiredModelScale = 1f;
        public Animator animator { get; private set; }
        public void SetAnimator(Animator value) { animator = value; }
    }

    public class ChildLocator : MonoBehaviour {
        readonly List<KeyValuePair<string, Transform>> children = new List<KeyValuePair<string, Transform>>();
        public void AddChild(string childName, Transform child) { children.Add(new KeyValuePair<string, Transform>(childName, child)); }
        public Transform FindChild(string childName) {
            foreach (var pair in children) if (pair.Key == childName) return pair.Value;
            return null;
        }
    }

    public class CameraTargetParams : MonoBehaviour {
        public Transform cameraPivotTransform;
    }

    public class SfxLocator : MonoBehaviour {
        public string deathSound, barkSound;
    }

    public class HurtBoxGroup : MonoBehaviour {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class HurtBox : MonoBehaviour {
        public enum DamageModifier { Normal }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public int indexInGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public Collider collider => GetComponent<Collider>();
    }

    public class SkillLocator : MonoBehaviour {
        [Serializable] public struct PassiveSkill {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour {
        public string skillName;
        SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int stock;
        public float rechargeStopwatch;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        void Start() {
            if (!skillDef && _skillFamily && _skillFamily.variants.Length > 0) AssignSkill(_skillFamily.variants[0].skillDef);
        }
        internal void SetSkillFamily(SkillFamily family) { _skillFamily = family; }
        internal void AssignSkill(SkillDef def) {
            skillDef = def;
            if (def && def.fullRestockOnAssign) stock = def.baseMaxStock;
        }
        void FixedUpdate() => ManagedFixedUpdate(Time.fixedDeltaTime);
        void ManagedFixedUpdate(float deltaTime) => On.RoR2.GenericSkill.Run_ManagedFixedUpdate((s, dt) => s.RunRecharge(dt), this, deltaTime);
        void RunRecharge(float deltaTime) {
            // TODO(game, later phase): skill recharge and activation.
            if (!skillDef || stock >= maxStock || skillDef.baseRechargeInterval <= 0f) return;
            rechargeStopwatch += deltaTime;
            if (rechargeStopwatch >= skillDef.baseRechargeInterval) { rechargeStopwatch -= skillDef.baseRechargeInterval; stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock); }
        }
    }

    public class EntityStateMachine : MonoBehaviour {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) {
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>()) if (machine.customName == customName) return machine;
            return null;
        }

        void Start() { if (state == null) SetState(initialStateType.Instantiate() ?? new Idle()); }
        void FixedUpdate() {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        void Update() { state?.Update(); }
        void OnDestroy() { state?.OnExit(); state = null; }

        public void SetNextState(EntityState newNextState) { newNextState.outer = this; nextState = newNextState; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
        public bool HasPendingState() => nextState != null;
        public void SetState(EntityState newState) {
            nextState = null;
            newState.outer = this;
            if (state != null) { state.ModifyNextState(newState); state.OnExit(); }
            state = newState;
            state.OnEnter();
        }
        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority) {
            if (state == null || state.GetMinimumInterruptPriority() <= priority) { SetNextState(newNextState); return true; }
            return false;
        }
    }
}
