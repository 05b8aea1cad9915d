/*
 * Gives one character its passive combat bonuses and registers a Tier3 item with its hit bonus and
 * visuals. A DeltaPassives component sits on one body: hits reported through TryRegisterHit build
 * a combo that lapses 5 seconds after the last hit and can start a crit buff, and
 * OnUltimateStarted starts a 9 second buff. Stat code reads the component's multiplier and crit
 * methods, and its FixedUpdate heals the body on the server while an enemy is near.
 * DeltaRedItem.Init hooks enemy hits and fills text tokens, but the hook adds nothing until the
 * Load coroutine has set Definition. Load builds the ItemDef from an Addressables tier and shader,
 * with a model and icon that DeltaRedItemVisuals reads from hash-checked local files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HG;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace FendaVel
{
    /// <summary>
    /// Tracks one body's combo and timed buffs and answers stat queries about them. Every public
    /// query returns a neutral value (0, 1 or false) while the component is disabled or has no
    /// body.
    /// </summary>
    public sealed class DeltaPassives : MonoBehaviour
    {
        /// <summary>
        /// The enemy search radius in HasNearbyEnemy.
        /// </summary>
        public const float NearEnemyRadiusAdaptation = 15f;
        public const float ComboTimeoutAdaptation = 5f;

        private RoR2.CharacterBody body;
        private int combo;
        /// <summary>
        /// The timed fields hold absolute Time.fixedTime deadlines, so a buff is active while its
        /// deadline is still ahead of the current fixed time.
        /// </summary>
        private float comboUntil;
        private float critUntil;
        private float ultimateUntil;
        private bool frenzyActive;
        /// <summary>
        /// Set while OnRegisteredHit runs so that a hit reported from inside that work is dropped
        /// instead of counted twice.
        /// </summary>
        private bool registering;
        /// <summary>
        /// Buff states seen on the previous FixedUpdate; a change from these is what triggers a
        /// stat refresh when a buff runs out.
        /// </summary>
        private bool priorCritBuff;
        private bool priorUltimateBuff;
        /// <summary>
        /// Seconds of near-enemy time not yet turned into healing; it is cleared whenever the
        /// healing conditions fail.
        /// </summary>
        private float healingAccumulator;

        public RoR2.CharacterBody Body { get { return body; } }
        public bool PassivesActive { get { return enabled && body; } }
        public int ComboCount { get { return PassivesActive ? combo : 0; } }
        public bool CritTriggeredBuffActive { get { return PassivesActive && critUntil > Time.fixedTime; } }
        public bool UltimateBuffActive { get { return PassivesActive && ultimateUntil > Time.fixedTime; } }
        public float CritTriggeredRemaining { get { return PassivesActive ? Math.Max(0f, critUntil - Time.fixedTime) : 0f; } }
        public float UltimateRemaining { get { return PassivesActive ? Math.Max(0f, ultimateUntil - Time.fixedTime) : 0f; } }
        public bool FrenzyActive { get { return PassivesActive && frenzyActive; } }

        public void Configure(RoR2.CharacterBody characterBody)
        {
            // Attaching the same body again keeps the combo and buffs and only asks for a stat
            // recalculation.
            if (body == characterBody)
            {
                MarkStatsDirty();
                return;
            }
            RoR2.CharacterBody old = body;
            body = characterBody;
            ResetState();
            // The old body is marked dirty as well so that it drops bonuses it no longer gets from
            // this component.
            if (old) old.MarkAllStatsDirty();
            MarkStatsDirty();
        }

        public void SetFrenzyState(bool active)
        {
            if (PassivesActive) frenzyActive = active;
        }

        public void OnUltimateStarted()
        {
            if (!PassivesActive) return;
            ultimateUntil = Time.fixedTime + DeltaPassiveRules.UltimateSeconds;
            MarkStatsDirty();
        }

        public void OnRegisteredHit(RoR2.CharacterBody target, bool crit, bool isFrenzyAttack)
        {
            // Filtering happens before the flag is set, so a hit on an ally, a neutral target or
            // the body itself never touches the combo.
            if (!PassivesActive || registering || !IsEnemyTarget(target)) return;
            registering = true;
            try
            {
                // A lapsed combo restarts, so a hit 6 seconds after the last one gives combo 1,
                // not the old count plus one.
                if (Time.fixedTime > comboUntil) combo = 0;
                if (combo < int.MaxValue) combo++;
                comboUntil = Time.fixedTime + ComboTimeoutAdaptation;
                if (crit)
                {
                    // Stats are marked dirty only when the crit buff starts; refreshing an active
                    // buff changes no stat value.
                    bool wasActive = CritTriggeredBuffActive;
                    critUntil = Time.fixedTime + DeltaPassiveRules.CritTriggeredSeconds;
                    if (!wasActive) MarkStatsDirty();
                }
            }
            finally { registering = false; }
        }

        public bool TryRegisterHit(RoR2.CharacterBody target, RoR2.DamageInfo damageInfo,
            bool isFrenzyAttack)
        {
            // Only real damage from this body counts: rejected hits, zero damage, zero proc
            // coefficient and hits from any other attacker return false and leave the combo
            // unchanged.
            if (!PassivesActive || damageInfo == null || damageInfo.rejected || damageInfo.damage <= 0f ||
                damageInfo.procCoefficient <= 0f || damageInfo.attacker != body.gameObject || !IsEnemyTarget(target)) return false;
            if (registering) return false;
            OnRegisteredHit(target, damageInfo.crit, isFrenzyAttack);
            return true;
        }

        public void ResetCombo() { combo = 0; comboUntil = 0f; }

        public float IncomingMultiplier(bool normal4To6)
        {
            // Incoming damage is cut to 60 percent, but only when the caller reports the
            // normal4To6 case and the passives are active.
            return PassivesActive && normal4To6 ? DeltaPassiveRules.Normal4To6Incoming : 1f;
        }

        public float SourceDamageMultiplier(RoR2.CharacterBody target, DeltaSourceKind kind)
        {
            if (!PassivesActive || !IsEnemyTarget(target)) return 1f;
            // A combo whose window has lapsed counts as 0 even before FixedUpdate clears it, and a
            // Frenzy source is treated as frenzy even when the frenzy flag is off.
            return DeltaPassiveRules.DamageMultiplier(
                Time.fixedTime > comboUntil ? 0 : combo,
                HasWeakOrTimeSlowAdaptation(target),
                IsBiologicalAdaptation(target),
                frenzyActive || kind == DeltaSourceKind.Frenzy,
                UltimateBuffActive,
                kind);
        }

        public float CriticalChanceBonus(DeltaSourceKind kind)
        {
            if (!PassivesActive) return 0f;
            // Chance bonus in percent: 15 always, another 15 during the ultimate buff and 30 more
            // for a PerfectCounter, so a counter during the ultimate gets 60.
            return DeltaPassiveRules.BaseCritChance +
                (UltimateBuffActive ? DeltaPassiveRules.UltimateCritChance : 0f) +
                (kind == DeltaSourceKind.PerfectCounter ? DeltaPassiveRules.PerfectCounterCritChance : 0f);
        }

        public float CriticalDamageBonus(DeltaSourceKind kind)
        {
            if (!PassivesActive) return 0f;
            // Added crit damage: 0.15 always, 0.15 more while the crit buff lasts and 0.2 more for
            // a PerfectCounter, reaching 0.5 when all three apply.
            return DeltaPassiveRules.BaseCritDamage +
                (CritTriggeredBuffActive ? DeltaPassiveRules.CritTriggeredDamage : 0f) +
                (kind == DeltaSourceKind.PerfectCounter ? DeltaPassiveRules.PerfectCounterCritDamage : 0f);
        }

        public static bool IsBiologicalAdaptation(RoR2.CharacterBody target)
        {
            // Any live target without the Mechanical body flag counts as biological.
            return target && (target.bodyFlags & CharacterBody.BodyFlags.Mechanical) == 0;
        }
        public static bool HasWeakOrTimeSlowAdaptation(RoR2.CharacterBody target)
        {
            if (!target) return false;
            return (RoR2Content.Buffs.Weak && target.HasBuff(RoR2Content.Buffs.Weak)) ||
                DeltaFracture.IsAffected(target);
        }
        private bool IsEnemyTarget(RoR2.CharacterBody target)
        {
            // The target's team is compared with this body's team; targets on the same team, on
            // Neutral or on None are not enemies.
            if (!target || target == body || !body || !body.teamComponent || !target.teamComponent) return false;
            RoR2.TeamIndex targetTeam = target.teamComponent.teamIndex;
            return targetTeam != body.teamComponent.teamIndex && targetTeam != TeamIndex.Neutral && targetTeam != TeamIndex.None;
        }
        private bool HasNearbyEnemy()
        {
            if (!body || !body.teamComponent) return false;
            float radiusSqr = NearEnemyRadiusAdaptation * NearEnemyRadiusAdaptation;
            // Walks team index values 0 through 5, skipping this body's own team, Neutral and
            // None, and stops at the first living body within 15 units.
            for (int teamValue = 0; teamValue < 6; teamValue++)
            {
                RoR2.TeamIndex team = (RoR2.TeamIndex)(sbyte)teamValue;
                if (team == body.teamComponent.teamIndex || team == TeamIndex.Neutral || team == TeamIndex.None) continue;
                foreach (RoR2.TeamComponent member in RoR2.TeamComponent.GetTeamMembers(team))
                {
                    RoR2.CharacterBody enemy = member ? member.GetComponent<RoR2.CharacterBody>() : null;
                    if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive) continue;
                    if ((enemy.corePosition - body.corePosition).sqrMagnitude <= radiusSqr) return true;
                }
            }
            return false;
        }

        private void FixedUpdate()
        {
            if (!PassivesActive) return;
            bool currentCrit = CritTriggeredBuffActive;
            bool currentUltimate = UltimateBuffActive;
            // A buff that expires produces no event, so the state change is detected here by
            // comparing with the previous step.
            if (currentCrit != priorCritBuff || currentUltimate != priorUltimateBuff) MarkStatsDirty();
            priorCritBuff = currentCrit;
            priorUltimateBuff = currentUltimate;
            if (Time.fixedTime > comboUntil) ResetCombo();

            // Healing runs only on the server and only for a living body; every other case also
            // clears the partial second.
            if (!NetworkServer.active || !body.healthComponent || !body.healthComponent.alive)
            {
                healingAccumulator = 0f;
                return;
            }
            if (!HasNearbyEnemy())
            {
                healingAccumulator = 0f;
                return;
            }
            // Each full second near an enemy heals 15 health; with a 0.02 second fixed step that
            // is one heal every 50 steps, and the while loop handles a step longer than one
            // second.
            healingAccumulator += Time.fixedDeltaTime;
            while (healingAccumulator >= 1f)
            {
                healingAccumulator -= 1f;
                body.healthComponent.Heal(DeltaPassiveRules.NearEnemyHealingPerSecond, default(ProcChainMask), false);
            }
        }

        private void OnEnable() { MarkStatsDirty(); }
        /// <summary>
        /// State is cleared before the stat refresh, and since the component is already disabled
        /// the refreshed stats see no passive bonuses.
        /// </summary>
        private void OnDisable() { ResetState(); MarkStatsDirty(); }
        private void ResetState()
        {
            combo = 0; comboUntil = critUntil = ultimateUntil = healingAccumulator = 0f;
            frenzyActive = registering = priorCritBuff = priorUltimateBuff = false;
        }
        private void MarkStatsDirty() { if (body) body.MarkAllStatsDirty(); }
    }

    internal static class DeltaRedItem
    {
        /// <summary>
        /// Stays null until Load finishes, so Count returns 0 and the hit hook adds nothing before
        /// then.
        /// </summary>
        internal static ItemDef Definition { get; private set; }
        internal const string InternalName = "FendaVelDeltaChromaticFinale";

        private static bool initialized;
        /// <summary>
        /// Set during the bonus TakeDamage call so that any hit event raised inside it does not add
        /// another bonus.
        /// </summary>
        private static bool applyingBonus;

        internal static void Init()
        {
            // Init is idempotent, so the hook is never attached twice; Shutdown clears the flag so
            // a later Init can attach it again.
            if (initialized) return;
            initialized = true;
            On.RoR2.GlobalEventManager.OnHitEnemy += OnHitEnemy;
            CorePlugin.Tokens["DELTA_CHROMATIC_FINALE_NAME"] = "孪星之徽";
            CorePlugin.Tokens["DELTA_CHROMATIC_FINALE_PICKUP"] =
                "德尔塔：普通攻击改为第四、第五段循环，狂热动能消耗减半。其他角色：命中附加固定伤害。";
            CorePlugin.Tokens["DELTA_CHROMATIC_FINALE_DESC"] =
                "持有者为<style=cIsUtility>狂热蓝调Δ</style>时：普通形态的普攻只循环<style=cIsDamage>第四段与第五段</style>，狂热动能消耗速度<style=cIsUtility>降低50%</style>" +
                "<style=cStack>（每层再次减半，2层为原速度25%）</style>。" +
                "<br><br>其他角色每次有效攻击命中额外造成<style=cIsDamage>100点固定伤害</style><style=cStack>（每层+100点）</style>。附加伤害不受攻击力、暴击与护甲影响，不触发命中特效；持续伤害不触发。";
            CorePlugin.Tokens["DELTA_CHROMATIC_FINALE_LORE"] = "两颗星，沿着同一条轨迹闪耀。";
        }

        internal static IEnumerator Load(Transform holder, RoR2.ContentManagement.ContentPack pack)
        {
            // Both loads start before either is awaited, so they run at the same time.
            var tierLoad = Addressables.LoadAssetAsync<ItemTierDef>("RoR2/Base/Common/Tier3Def.asset");
            var shaderLoad = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            yield return tierLoad;
            yield return shaderLoad;
            // The loaded tier must really be Tier3 and the shader must exist, or registration
            // stops with an exception.
            if (!tierLoad.Result || tierLoad.Result.tier != ItemTier.Tier3 || !shaderLoad.Result)
                throw new InvalidOperationException("Native Tier3 definition or item shader unavailable.");

            ItemDef item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = InternalName;
            // The tier definition is stored through a non-public field, and the field's type is
            // checked first so that a changed ItemDef layout throws instead of writing the wrong
            // field.
            FieldInfo tierField = typeof(ItemDef).GetField("_itemTierDef",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (tierField == null || tierField.FieldType != typeof(ItemTierDef))
                throw new MissingFieldException(typeof(ItemDef).FullName, "_itemTierDef");
            tierField.SetValue(item, tierLoad.Result);
            item.nameToken = "DELTA_CHROMATIC_FINALE_NAME";
            item.pickupToken = "DELTA_CHROMATIC_FINALE_PICKUP";
            item.descriptionToken = "DELTA_CHROMATIC_FINALE_DESC";
            item.loreToken = "DELTA_CHROMATIC_FINALE_LORE";
            item.hidden = false;
            item.canRemove = true;
            item.unlockableDef = null;
            item.requiredExpansion = null;
            item.tags = new[] { ItemTag.Damage, ItemTag.Utility };

            // Serves only as a base for the model's materials, which are built from it, so it is
            // destroyed once the model exists.
            Material template = new Material(shaderLoad.Result);
            template.name = "DeltaChromaticFinale_NativeTemplate";
            if (template.HasProperty("_MainTex")) template.SetTexture("_MainTex", Texture2D.whiteTexture);
            item.pickupModelPrefab = DeltaRedItemVisuals.CreatePickupModel(holder, template);
            item.pickupIconSprite = DeltaRedItemVisuals.CreateIcon();
            UnityEngine.Object.Destroy(template);
            // item.tier is read back from the assigned tier definition, which confirms the
            // reflection write took effect.
            if (!item.pickupModelPrefab || !item.pickupIconSprite || item.tier != ItemTier.Tier3)
                throw new InvalidOperationException("Chromatic Finale item definition is incomplete.");

            Definition = item;
            pack.itemDefs.Add(new[] { item });
            CorePlugin.LogInfo("Delta red item registered: FendaVelDeltaChromaticFinale / Tier3; Delta A4-A5 and 0.5^stacks drain, other survivors +100 fixed hit damage per stack.");
        }

        internal static int Count(RoR2.CharacterBody body)
        {
            // Returns 0 rather than throwing while the item is unregistered, has no index yet, or
            // the body has no inventory.
            if (!Definition || !body || !body.inventory || Definition.itemIndex == ItemIndex.None) return 0;
            return body.inventory.GetItemCount(Definition.itemIndex);
        }

        private static void OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, RoR2.GlobalEventManager self,
            RoR2.DamageInfo hit, UnityEngine.GameObject victim)
        {
            // The normal hit processing always runs first; the bonus is added afterwards and only
            // on the server.
            orig.Invoke(self, hit, victim);
            // Damage over time ticks, zero proc hits and self hits get no bonus, and the bonus hit
            // itself has proc coefficient 0, so it would also fail this check.
            if (!NetworkServer.active || applyingBonus || hit == null || hit.rejected || hit.damage <= 0f ||
                hit.procCoefficient <= 0f || hit.dotIndex != DotController.DotIndex.None || !hit.attacker || !victim ||
                hit.attacker == victim) return;
            RoR2.CharacterBody attacker = hit.attacker.GetComponent<RoR2.CharacterBody>();
            // Bodies with a DeltaController get the item's effect elsewhere, so they are excluded
            // here.
            if (!attacker || attacker.GetComponent<DeltaController>()) return;
            int count = Count(attacker);
            if (count <= 0) return;
            RoR2.HealthComponent target = victim.GetComponent<RoR2.HealthComponent>();
            // Colliders can sit below the object that holds health, so the parent chain is
            // searched when the victim has none.
            if (!target) target = victim.GetComponentInParent<RoR2.HealthComponent>();
            if (!target || !target.alive || target.gameObject == hit.attacker) return;

            // The bonus ignores armor and applies fracture stacks, never crits, and has no proc
            // coefficient, so it triggers no on-hit item effects.
            var damageType = (RoR2.DamageTypeCombo)DamageType.BypassArmor;
            damageType.damageTypeExtended |= DamageTypeExtended.AppliesFractureStacks;
            RoR2.DamageInfo bonus = new RoR2.DamageInfo
            {
                attacker = hit.attacker,
                inflictor = hit.inflictor ? hit.inflictor : hit.attacker,
                damage = DeltaRedItemRules.BonusDamage(count),
                crit = false,
                procCoefficient = 0f,
                position = hit.position,
                force = Vector3.zero,
                damageType = damageType,
                damageColorIndex = DamageColorIndex.Bleed,
                dotIndex = DotController.DotIndex.None,
                procChainMask = hit.procChainMask,
            };
            applyingBonus = true;
            try { target.TakeDamage(bonus); }
            finally { applyingBonus = false; }
        }

        internal static void Shutdown()
        {
            if (initialized) On.RoR2.GlobalEventManager.OnHitEnemy -= OnHitEnemy;
            initialized = false;
            applyingBonus = false;
        }
    }

    internal static class DeltaRedItemRules
    {
        internal const float BonusDamagePerStack = 100f;

        internal static int RestrictNormalIndex(int next, int count)
        {
            // With the item only attack indices 3 and 4 are allowed; any other index is replaced
            // by 3.
            if (count <= 0 || next == 3 || next == 4) return next;
            return 3;
        }

        internal static int NextNormalIndex(int current, int count)
        {
            // Without the item the index cycles 0 to 5 and wraps back to 0; with it the index
            // alternates, so 3 leads to 4 and any other value leads to 3.
            if (count <= 0) return (current + 1) % 6;
            return current != 3 ? 3 : 4;
        }

        internal static int NormalAfterDodge(int next, int previous, bool withinCombo, int count)
        {
            // With the item a dodge outside a combo restarts at 3, and inside a combo the next
            // index is restricted to 3 or 4.
            if (count > 0)
                return withinCombo ? RestrictNormalIndex(next, count) : 3;
            if (!withinCombo) return next;
            // Without the item a dodge inside a combo continues from the previous attack, so
            // previous 1 gives 2, while previous 3, 4 or 5 gives 3.
            return previous > 2 ? 3 : previous + 1;
        }

        internal static float FrenzyDrainMultiplier(int count)
        {
            if (count <= 0) return 1f;
            // Halves the drain rate for each stack: 1 stack gives 0.5, 2 stacks 0.25.
            return (float)Math.Pow(0.5, count);
        }

        internal static float BonusDamage(int count)
        {
            if (count <= 0) return 0f;
            return BonusDamagePerStack * count;
        }
    }

    internal static class DeltaRedItemVisuals
    {
        /// <summary>
        /// Cached after the first build so that every pickup model shares one mesh and one material
        /// array, and the icon is created only once.
        /// </summary>
        private static Mesh sourceMesh;
        private static Material[] sourceMaterials;
        private static Sprite sourceIcon;
        private static JObject manifest;
        private static string directory;

        internal static Sprite CreateIcon()
        {
            if (sourceIcon) return sourceIcon;
            EnsureManifest();
            // The icon file's hash has to match the manifest before the image is decoded.
            Texture2D texture = LoadTexture("icon.png", (string)manifest["iconSha256"], false);
            texture.name = "DeltaTwinStarEmblem_SwanLake_Icon";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            if (texture.width != 256 || texture.height != 256)
                throw new InvalidDataException("Swan Lake item icon must be 256 by 256 pixels.");
            // With a centered pivot and 128 pixels per unit, the 256 pixel icon spans 2 by 2 world
            // units.
            sourceIcon = Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 128f);
            sourceIcon.name = "DeltaTwinStarEmblem_SwanLake_Icon";
            return sourceIcon;
        }

        internal static GameObject CreatePickupModel(Transform holder, Material nativeTemplate)
        {
            EnsureModel(nativeTemplate);
            // A new object tree is built on every call and parented under the holder without
            // keeping world position, while the mesh and materials are shared.
            var root = new GameObject("mdlDeltaTwinStarEmblem_SwanLakePickup");
            root.transform.SetParent(holder, false);
            var child = new GameObject("SwanLake_PMX_2330Vertices");
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = sourceMesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = sourceMaterials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            root.SetActive(true);
            return root;
        }

        private static void EnsureManifest()
        {
            if (manifest != null) return;
            // Assets are looked up in a folder next to the plugin assembly, and all later file
            // reads use this directory.
            directory = Path.Combine(Path.GetDirectoryName(typeof(DeltaRedItemVisuals).Assembly.Location),
                "Assets", "Items", "TwinStarEmblem");
            JObject value = JObject.Parse(File.ReadAllText(Path.Combine(directory, "source-manifest.json")));
            // Only manifest version 1 pointing at the expected mesh file is accepted.
            if ((int)value["version"] != 1 || (string)value["meshFile"] != "swan-lake.json")
                throw new InvalidDataException("Invalid Swan Lake item asset manifest.");
            manifest = value;
        }

        private static void EnsureModel(Material nativeTemplate)
        {
            // Runs the full build only once; later calls reuse the cached mesh and materials and
            // ignore the template.
            if (sourceMesh && sourceMaterials != null) return;
            if (!nativeTemplate) throw new ArgumentNullException("nativeTemplate");
            EnsureManifest();
            byte[] bytes = ReadAsset("swan-lake.json", (string)manifest["meshSha256"]);
            JObject root = JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // The mesh file must state version 1, Y-up coordinates and a length of 1.2 meters
            // before any vertex data is read.
            if ((int)root["version"] != 1 || (string)root["coordinates"] != "UnityYUp" ||
                Mathf.Abs((float)root["lengthMeters"] - 1.2f) > 0.00001f)
                throw new InvalidDataException("Invalid Swan Lake PMX coordinate contract.");

            Vector3[] positions = Vectors3((JArray)root["positions"]);
            Vector3[] normals = Vectors3((JArray)root["normals"]);
            JArray uv = (JArray)root["uv"];
            JArray materials = (JArray)root["materials"];
            // UVs are a flat list of u, v pairs, so 2330 vertices need 4660 numbers, and exactly
            // one material is expected.
            if (positions.Length != 2330 || normals.Length != positions.Length || uv.Count != positions.Length * 2 ||
                materials.Count != 1)
                throw new InvalidDataException("Swan Lake PMX vertex, UV or material count changed.");
            Vector2[] uvs = new Vector2[positions.Length];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(Finite(uv[i * 2]), Finite(uv[i * 2 + 1]));

            Mesh mesh = new Mesh();
            mesh.name = "DeltaTwinStarEmblem_SwanLake_SourcePMX";
            // 16-bit indices are enough because 2330 vertices is well below 65536.
            mesh.indexFormat = IndexFormat.UInt16;
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.subMeshCount = materials.Count;
            var loaded = new List<Material>(materials.Count);
            int triangleIndices = 0;
            for (int i = 0; i < materials.Count; i++)
            {
                JObject data = (JObject)materials[i];
                JArray jsonIndices = (JArray)data["indices"];
                // Each material's index list must split into whole triangles, and each index must
                // point at an existing vertex.
                if (jsonIndices.Count % 3 != 0) throw new InvalidDataException("Swan Lake PMX triangle list is incomplete.");
                int[] indices = new int[jsonIndices.Count];
                for (int j = 0; j < indices.Length; j++)
                {
                    indices[j] = (int)jsonIndices[j];
                    if (indices[j] < 0 || indices[j] >= positions.Length)
                        throw new InvalidDataException("Swan Lake PMX index is outside its vertex array.");
                }
                // Bounds are not computed per submesh here; they are recalculated once after all
                // triangles are set.
                mesh.SetTriangles(indices, i, false);
                // This counts indices, not triangles, so the 7398 checked below equals 2466
                // triangles.
                triangleIndices += indices.Length;

                Material material = new Material(nativeTemplate);
                material.name = "DeltaTwinStarEmblem_SwanLake_" + (string)data["name"];
                Color diffuse = Color4((JArray)data["diffuse"]);
                string textureName = (string)data["texture"];
                Texture2D texture = string.IsNullOrEmpty(textureName) ? null : LoadTexture(textureName, (string)data["textureSha256"], true);
                // Each property is set only if the shader has it; a material with no texture name
                // falls back to plain white.
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture ? texture : Texture2D.whiteTexture);
                if (material.HasProperty("_Color")) material.SetColor("_Color", diffuse);
                if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
                if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.3f);
                if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.2f);
                if (material.HasProperty("_IgnoreDiffuseAlpha")) material.SetFloat("_IgnoreDiffuseAlpha", 1f);
                // The doubleSided flag turns backface culling off; otherwise back faces are
                // culled.
                if (material.HasProperty("_Cull")) material.SetInt("_Cull", (bool)data["doubleSided"] ? (int)CullMode.Off : (int)CullMode.Back);
                loaded.Add(material);
            }
            if (triangleIndices != 7398) throw new InvalidDataException("Swan Lake PMX triangle count changed.");
            mesh.RecalculateBounds();
            Bounds bounds = mesh.bounds;
            // The model must be 1.2 units tall within 0.001 and centered on the origin; a squared
            // center length of 0.000001 is a distance of 0.001.
            if (Mathf.Abs(bounds.size.y - 1.2f) > 0.001f || mesh.bounds.center.sqrMagnitude > 0.000001f)
                throw new InvalidDataException("Swan Lake pickup bounds are not centered at the documented size.");
            sourceMesh = mesh;
            sourceMaterials = loaded.ToArray();
            CorePlugin.LogInfo("Twin Star Emblem presentation: original Swan Lake PMX, 2330 vertices / 2466 triangles, source texture and rendered icon.");
        }

        private static byte[] ReadAsset(string name, string expectedHash)
        {
            // The name must be a bare file name with no directory part, and a hash must be given.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || string.IsNullOrEmpty(expectedHash))
                throw new InvalidDataException("Invalid Swan Lake item asset filename or digest.");
            byte[] bytes = File.ReadAllBytes(Path.Combine(directory, name));
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives dash-separated uppercase hex, so the dashes are removed and
                // the comparison ignores case.
                string actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Swan Lake item asset digest changed: " + name);
            }
            return bytes;
        }

        private static Texture2D LoadTexture(string name, string digest, bool mipmaps)
        {
            // The 2 by 2 size is only a starting size; LoadImage resizes the texture to the
            // decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, false);
            texture.name = "DeltaTwinStarEmblem_" + name;
            if (!ImageConversion.LoadImage(texture, ReadAsset(name, digest), false))
                throw new InvalidDataException("Could not decode Swan Lake item texture: " + name);
            texture.wrapMode = TextureWrapMode.Repeat;
            // Mipmapped textures get trilinear filtering and anisotropy 4; the icon, loaded
            // without mipmaps, stays bilinear and later gets Clamp wrap from CreateIcon.
            texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
            texture.anisoLevel = mipmaps ? 4 : 1;
            return texture;
        }

        private static Vector3[] Vectors3(JArray values)
        {
            // A null array or a count that is not a multiple of three is rejected before any
            // vectors are built.
            if (values == null || values.Count % 3 != 0) throw new InvalidDataException("Invalid Swan Lake PMX vector array.");
            var result = new Vector3[values.Count / 3];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Vector3(Finite(values[i * 3]), Finite(values[i * 3 + 1]), Finite(values[i * 3 + 2]));
            return result;
        }

        private static float Finite(JToken value)
        {
            float floatValue = (float)value;
            // Every number read from the mesh file passes through here, so one NaN or infinity
            // rejects the whole asset.
            if (float.IsNaN(floatValue) || float.IsInfinity(floatValue)) throw new InvalidDataException("Nonfinite Swan Lake PMX value.");
            return floatValue;
        }

        private static Color Color4(JArray values)
        {
            // A diffuse color needs exactly four finite components, in red, green, blue, alpha
            // order.
            if (values == null || values.Count != 4) throw new InvalidDataException("Invalid Swan Lake PMX diffuse color.");
            return new Color(Finite(values[0]), Finite(values[1]), Finite(values[2]), Finite(values[3]));
        }
    }
}
