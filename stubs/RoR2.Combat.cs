// Stand-in for the host game's combat: damage info and types, damage reports, the global hit events,
// area blasts, rolls, effect spawning, so the plug-in's code runs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2 {
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1 << 0, BypassArmor = 1 << 1 }
    [Flags] public enum DamageTypeExtended : ulong { Generic = 0, AppliesFractureStacks = 1UL << 18 }
    public enum DamageColorIndex { Default, Bleed }

    public struct DamageTypeCombo {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
        public bool Has(DamageType type) => (damageType & type) != 0;
    }

    public struct ProcChainMask { public uint mask; }

    public class DotController : MonoBehaviour {
        public enum DotIndex { None = -1 }
    }

    public class DamageInfo {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public ProcChainMask procChainMask;
    }

    public class DamageReport {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public TeamIndex victimTeamIndex = TeamIndex.None, attackerTeamIndex = TeamIndex.None;
        public float damageDealt, combinedHealthBeforeDamage;
        public bool isFriendlyFire;
    }

    public class DamageDealtMessage {
        public GameObject victim, attacker;
        public float damage;
        public Vector3 position;
        public bool crit;
    }

    public class GlobalEventManager : MonoBehaviour {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// With no hook attached, this stub does nothing on a hit. The game's version runs the
        /// on-hit item effects from here.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => On.RoR2.GlobalEventManager.Run_OnHitEnemy((s, d, v) => { }, this, damageInfo, victim);

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf }

    public class BlastAttack {
        public enum FalloffModel { None }
        public struct BlastAttackFilterStruct { public HurtBox hurtBox; public HealthComponent healthComponent; }
        public delegate bool FilterCallback(BlastAttackFilterStruct hit);
        public struct Result { public int hitCount; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;
        public FilterCallback filterCallback;

        // Every live hurt box within the radius whose owner is an enemy of teamIndex (the attacker itself
        // only when AlwaysHit) and passes filterCallback; each health component is hit once, at full damage.
        public Result Fire() {
            var hits = new List<(HealthComponent health, Vector3 point)>();
            var own = attacker ? attacker.GetComponent<HealthComponent>() : null;
            foreach (var box in UnityEngine.Object.FindObjectsOfType<HurtBox>()) {
                var health = box.healthComponent;
                if (!box.enabled || !health || !health.alive || hits.Exists(h => h.health == health)) continue;
                var collider = box.collider;
                Vector3 point = collider && collider.enabled ? collider.ClosestPoint(position) : box.transform.position;
                if ((point - position).sqrMagnitude > radius * radius) continue;
                var team = health.GetComponent<TeamComponent>();
                bool hit = health == own ? attackerFiltering == AttackerFiltering.AlwaysHit : teamIndex == TeamIndex.None || !team || team.teamIndex != teamIndex;
                if (!hit || (filterCallback != null && !filterCallback(new BlastAttackFilterStruct { hurtBox = box, healthComponent = health }))) continue;
                hits.Add((health, point));
            }
            foreach (var (health, point) in hits) {
                var info = new DamageInfo {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, procCoefficient = procCoefficient, damageType = damageType,
                    position = point, force = (point - position).normalized * baseForce + bonusForce,
                };
                health.TakeDamage(info);
                if (!info.rejected && GlobalEventManager.instance) GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            }
            return new Result { hitCount = hits.Count };
        }
    }

    public static class Util {
        public static System.Random random = new System.Random(1);
        /// <summary>
        /// The effectOriginMaster argument is ignored here, so luck never rerolls a result as it
        /// does in the game. The generator is seeded with 1, so the rolls repeat from run to run.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
            percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
    }

    public class EffectData {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject rootObject;
        GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject gameObject) { networkedObject = gameObject; }
        public GameObject ResolveNetworkedObjectReference() => networkedObject;
        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour {
        public EffectData effectData;
        public bool applyScale, positionAtReferencedTransform, parentToReferencedTransform;
    }

    public class VFXAttributes : MonoBehaviour {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour {
        public float duration;
        float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public static class EffectManager {
        public static event Action<GameObject, EffectData> onEffectSpawned;
        /// <summary>
        /// The transmit flag is ignored, and only position, rotation and the copied data are
        /// applied. The game's version can also send the effect to clients and apply scale and
        /// pooling.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) {
            if (!effectPrefab) return;
            var data = effectData.Clone();
            var instance = UnityEngine.Object.Instantiate(effectPrefab);
            instance.transform.position = data.origin;
            instance.transform.rotation = data.rotation;
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = data;
            onEffectSpawned?.Invoke(effectPrefab, data);
        }
    }

    public struct LayerIndex {
        public int intVal;
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 20 };
    }
}
