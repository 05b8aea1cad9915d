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

        /// <summary>
        /// Nothing in this stub sets the level, so it stays 1 and the per-level fields never add
        /// anything; in the game the level follows the team's experience.
        /// </summary>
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
        /// <summary>
        /// This stub counts a body with no NetworkIdentity as having authority. The game's check
        /// gives false without an identity, and also grants authority to a server-side object that
        /// has no client owner.
        /// </summary>
        public bool hasEffectiveAuthority { get { var identity = GetComponent<UnityEngine.Networking.NetworkIdentity>(); return !identity || identity.hasAuthority; } }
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
        /// <summary>
        /// Only the base and per-level fields and the 1.45 sprint multiplier feed these stats. The
        /// game's version also applies inventory items and active buffs, so here a buff change
        /// marks the stats dirty but alters none of them.
        /// </summary>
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

        /// <summary>
        /// Only barrier decays here. This stub never heals by the body's regen and never recharges
        /// shield, while the game's health component does both on every fixed tick.
        /// </summary>
        void FixedUpdate() {
            if (!alive) return;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - GetBarrierDecayRate() * Time.fixedDeltaTime);
        }

        float GetBarrierDecayRate() => On.RoR2.HealthComponent.Run_GetBarrierDecayRate(s => s.fullCombinedHealth / 30f, this);

        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth); }
        /// <summary>
        /// The procChainMask and nonRegen arguments are ignored here. The game's Heal uses them,
        /// for example letting items scale healing that is not regeneration.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) {
            if (!alive || amount <= 0f) return 0f;
            float before = health; health = Mathf.Min(health + amount, fullHealth); return health - before;
        }

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);
        void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run_TakeDamageProcess((s, d) => s.TakeDamageProcessBody(d), this, damageInfo);
        // Rejected hits are skipped; crit multiplies by the attacker's critMultiplier, armour reduces unless
        // bypassed, then barrier, shield and health take it in turn; NonLethal leaves at least 1 health.
        void TakeDamageProcessBody(DamageInfo damageInfo) {
            if (!alive || damageInfo.rejected) return;
            var victim = body;
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            if (victim && !damageInfo.damageType.Has(DamageType.BypassArmor))
                damage *= victim.armor >= 0f ? 100f / (100f + victim.armor) : 2f - 100f / (100f - victim.armor);
            float before = combinedHealth, rest = damage, healthBefore = health;
            float take = Mathf.Min(barrier, rest); barrier -= take; rest -= take;
            take = Mathf.Min(shield, rest); shield -= take; rest -= take;
            health = Mathf.Max(0f, health - rest);
            if (damageInfo.damageType.Has(DamageType.NonLethal)) health = Mathf.Max(health, Mathf.Min(1f, healthBefore));
            var attackerTeam = damageInfo.attacker ? damageInfo.attacker.GetComponent<TeamComponent>() : null;
            var team = GetComponent<TeamComponent>();
            var report = new DamageReport {
                damageInfo = damageInfo, victim = this, victimBody = victim, attackerBody = attackerBody, damageDealt = damage, combinedHealthBeforeDamage = before,
                victimTeamIndex = team ? team.teamIndex : TeamIndex.None, attackerTeamIndex = attackerTeam ? attackerTeam.teamIndex : TeamIndex.None,
            };
            report.isFriendlyFire = damageInfo.attacker && damageInfo.attacker != gameObject && report.attackerTeamIndex == report.victimTeamIndex && report.victimTeamIndex != TeamIndex.None;
            GlobalEventManager.ServerDamageDealt(report);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { victim = gameObject, attacker = damageInfo.attacker, damage = damage, position = damageInfo.position, crit = damageInfo.crit });
            if (!alive && victim) victim.InvokeDeath();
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
        public TeamIndex teamIndex = TeamIndex.Monster;
        GameObject bodyInstanceObject;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
        internal void SetBody(GameObject body) { bodyInstanceObject = body; }

        // Clones the body prefab at a place, joined to this master and its team, then wakes it.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) {
            bool wasActive = bodyPrefab.activeSelf;
            bodyPrefab.SetActive(false);
            var clone = Instantiate(bodyPrefab);
            bodyPrefab.SetActive(wasActive);
            clone.name = bodyPrefab.name;
            clone.transform.position = position; clone.transform.rotation = rotation;
            var body = clone.GetComponent<CharacterBody>();
            body.master = this;
            var team = clone.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var direction = clone.GetComponent<CharacterDirection>();
            if (direction) direction.forward = rotation * Vector3.forward;
            var input = clone.GetComponent<InputBankTest>();
            if (input) input.aimDirection = rotation * Vector3.forward;
            SetBody(clone);
            clone.SetActive(true);
            return body;
        }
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
        public int jumpCount;
        internal void InvokeMovementHit(ref MovementHitInfo hit) => onMovementHit?.Invoke(ref hit);
        // Plain motion: walks along moveDirection at the body's move speed, falls at 30 m/s² while airborne onto the
        // ground plane y = 0, and adds the animation's root motion once.
        void FixedUpdate() {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            Vector3 walk = moveDirection * (body ? body.moveSpeed : 0f);
            velocity = new Vector3(walk.x, isGrounded ? 0f : velocity.y - 30f * dt, walk.z);
            Vector3 next = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (!isGrounded && next.y <= 0f) { next.y = 0f; velocity.y = 0f; isGrounded = true; jumpCount = 0; }
            transform.position = next;
        }
        internal void Jump(float speed) { velocity.y = speed; isGrounded = false; jumpCount++; }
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
        /// <summary>
        /// The base recharge interval is used as is. The game shortens it by the body's cooldown
        /// scaling and flat cooldown reduction, so stubbed cooldowns run at their longest.
        /// </summary>
        void RunRecharge(float deltaTime) {
            if (!skillDef || stock >= maxStock || skillDef.baseRechargeInterval <= 0f) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += deltaTime;
            if (rechargeStopwatch >= skillDef.baseRechargeInterval) { rechargeStopwatch -= skillDef.baseRechargeInterval; stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock); }
        }

        // Puts the skill's activation state on its named machine at the skill's interrupt priority and spends stock.
        public bool ExecuteIfReady() {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            var machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            var state = skillDef.activationState.Instantiate();
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!machine.SetInterruptState(state, skillDef.interruptPriority)) return false;
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            var owner = characterBody;
            if (owner) owner.OnSkillActivated(this);
            return true;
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
        public bool CanInterruptState(InterruptPriority priority) => state == null || state.GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority) {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState); return true;
        }
    }
}
