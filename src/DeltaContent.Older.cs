/*
 * Builds a new survivor's content pack at load time. It loads three base prefabs by address,
 * clones the body and master under an inactive holder that survives scene loads, and replaces
 * their stats, skills, state machines and components. It then registers buffs, effects, skills,
 * entity states, the body, the master and the survivor in one ContentPack. LoadStaticContentAsync
 * does all of the building, and GenerateContentPackAsync only copies the finished pack, so the
 * game must call them in that order. The three SkillDef subclasses defer to DeltaSkillReadiness,
 * which blocks their skills while a DeltaDodge that cannot be cancelled runs on the Body state
 * machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.TitanMonster;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Animations;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace FendaVel
{
    public sealed class DeltaContent : IContentPackProvider
    {
        public string identifier => "local.FendaVelDelta";
        private readonly ContentPack pack = new ContentPack();
        private GameObject holder;
        public static GameObject BodyPrefab, MasterPrefab, DisplayPrefab;
        public static SurvivorDef Survivor;
        internal static BuffDef BlueMeterBuff, PinkMeterBuff, SpMeterBuff, FrenzyMeterBuff;
        public static BuffDef FractureBuff, ImmobilizeBuff;
        /// <summary>
        /// ContentPack's identifier has no public setter here, so its non-public setter is invoked
        /// through reflection to stamp the pack with this provider's identifier.
        /// </summary>
        public DeltaContent() => typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { identifier });
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            var bodyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab");
            var masterLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercMonsterMaster.prefab");
            var displayLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercDisplay.prefab");
            // Waits for all three loads before using any result. A missing prefab stops content
            // loading with an exception.
            yield return bodyLoad; yield return masterLoad; yield return displayLoad;
            if (!bodyLoad.Result || !masterLoad.Result || !displayLoad.Result) throw new InvalidOperationException("Required movement skeleton prefab unavailable.");
            // The holder is inactive, so clones parented under it keep their own active flag but
            // are not live in any scene. DontDestroyOnLoad keeps them across scene changes.
            holder = new GameObject("FendaVelDelta_PrefabHolder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
            BodyPrefab = UnityEngine.Object.Instantiate(bodyLoad.Result, holder.transform, false); BodyPrefab.name = "FendaVelDeltaBody"; BodyPrefab.SetActive(true);
            AssignNetworkId(BodyPrefab, "fde14cf47bba4b329048cde5a3245a81");
            // The component is looked up by its type-name string and destroyed only if it is
            // present.
            var skeletonController = BodyPrefab.GetComponent("MercController");
            if (skeletonController) UnityEngine.Object.DestroyImmediate(skeletonController);
            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "DELTA_NAME"; body.subtitleNameToken = "DELTA_SUBTITLE";
            body.baseMaxHealth = 155f; body.levelMaxHealth = 46.5f; body.baseRegen = 1f; body.levelRegen = .2f;
            body.baseDamage = 13f; body.levelDamage = 2.6f; body.baseArmor = 20f; body.levelArmor = 0f;
            body.baseMoveSpeed = 7f; body.baseJumpCount = 2; body.baseCrit = CorePlugin.Positive(CorePlugin.DreamCrit, 0f); body.levelCrit = 0f;
            body.bodyFlags = CharacterBody.BodyFlags.None; body.portraitIcon = DeltaAssets.GetPortrait();
            // The four meter buffs are stackable. DeltaController later writes meter percentages
            // and SP into their stack counts.
            BlueMeterBuff = MeterBuff("DeltaBlueEnergy", new Color(.2f,.65f,1f)); PinkMeterBuff = MeterBuff("DeltaPinkEnergy", new Color(1f,.35f,.65f)); SpMeterBuff = MeterBuff("DeltaSP", new Color(.9f,.8f,.25f)); FrenzyMeterBuff = MeterBuff("DeltaFrenzyEnergy", new Color(.72f,.4f,.95f));
            // Fracture and immobilize use the same factory, then are switched to single-stack
            // debuffs.
            FractureBuff = MeterBuff("DeltaSourceTimeFracture", new Color(.8f,.6f,1f)); FractureBuff.canStack = false; FractureBuff.isDebuff = true;
            ImmobilizeBuff = MeterBuff("DeltaSourceImmobilize", new Color(.8f,.2f,.7f)); ImmobilizeBuff.canStack = false; ImmobilizeBuff.isDebuff = true;
            pack.buffDefs.Add(new BuffDef[]{BlueMeterBuff,PinkMeterBuff,SpMeterBuff,FrenzyMeterBuff,FractureBuff,ImmobilizeBuff});
            // Installs the fracture handling only after both buffs exist.
            DeltaFracture.Install(FractureBuff, ImmobilizeBuff);
            BodyPrefab.AddComponent<DeltaPassives>(); BodyPrefab.AddComponent<DeltaController>();
            BodyPrefab.AddComponent<DeltaAirbornePresentation>();
            DeltaVoice.LoadOriginalVoices();
            BodyPrefab.AddComponent<DeltaVoice>();
            DeltaCombatAudio.LoadOriginalSfx();
            BodyPrefab.AddComponent<DeltaCombatAudio>();
            // Blanks the base body's bark and death sounds when a SfxLocator is present.
            var sfx = BodyPrefab.GetComponent<SfxLocator>(); if (sfx) { sfx.barkSound = ""; sfx.deathSound = ""; }
            // Only the machine named Body starts in DeltaSpawn and then runs the generic main
            // state. Every other machine, including Weapon, idles until a skill sets its next
            // state.
            foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body")
                {
                    machine.initialStateType = new SerializableEntityStateType(typeof(DeltaSpawn));
                    machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
                }
                else
                {
                    machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
                    machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
                }
            }
            BuildSkills(BodyPrefab);
            DeltaAssets.SetupBody(BodyPrefab);
            DeltaFrenzyWeapon.Install(BodyPrefab);
            DeltaSelectionPortrait.Apply(BodyPrefab);
            DeltaModelAnchor.Align(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject);
            var locator = BodyPrefab.GetComponent<ModelLocator>(); var facing = BodyPrefab.GetComponent<CharacterDirection>();
            // Facing rotates the model's parent transform, so loading fails unless the model and
            // its parent both exist.
            if (!locator || !locator.modelTransform || !locator.modelTransform.parent || !facing) throw new InvalidOperationException("Native Delta facing frame unavailable.");
            facing.targetTransform = locator.modelTransform.parent;
            pack.effectDefs.Add(new EffectDef[] { DeltaEffects.CreateDreamBonusDefinition() });
            pack.effectDefs.Add(DeltaImpactEffects.CreateDefinitions());
            DisplayPrefab = DeltaAssets.BuildDisplay(displayLoad.Result);
            if (!DisplayPrefab) throw new InvalidOperationException("Delta display adapter did not provide its real model.");
            DeltaSelectionPortrait.Apply(DisplayPrefab);
            DeltaModelAnchor.Align(DisplayPrefab.GetComponentInChildren<DeltaRig>(true).gameObject);
            DisplayPrefab.name = "FendaVelDeltaDisplay"; DisplayPrefab.transform.SetParent(holder.transform, false); DeltaDisplayIdlePresentation.Init(DisplayPrefab); DisplayPrefab.SetActive(true);
            // The master clone points at the new body as both its current and its original body
            // prefab.
            MasterPrefab = UnityEngine.Object.Instantiate(masterLoad.Result, holder.transform, false); MasterPrefab.name = "FendaVelDeltaMaster"; MasterPrefab.SetActive(true);
            var master = MasterPrefab.GetComponent<CharacterMaster>(); master.bodyPrefab = BodyPrefab; master.originalBodyPrefab = BodyPrefab;
            AssignNetworkId(MasterPrefab, "f52c3e119ff34ae6a17710fd6c4b9103");
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>(); Survivor.name = "FendaVelDelta"; Survivor.bodyPrefab = BodyPrefab; Survivor.displayPrefab = DisplayPrefab;
            Survivor.displayNameToken = "DELTA_NAME"; Survivor.descriptionToken = "DELTA_DESC"; Survivor.outroFlavorToken = "DELTA_OUTRO"; Survivor.mainEndingEscapeFailureFlavorToken = "DELTA_FAIL";
            Survivor.primaryColor = new Color(0.79f, 0.34f, 0.65f); Survivor.desiredSortPosition = 18f; Survivor.hidden = false; Survivor.unlockableDef = null; Survivor.unlockableName = "";
            pack.bodyPrefabs.Add(new[] { BodyPrefab }); pack.masterPrefabs.Add(new[] { MasterPrefab }); pack.survivorDefs.Add(new[] { Survivor });
            // Registers the seven state types that the skills and state machines enter.
            pack.entityStateTypes.Add(new[] { typeof(DeltaSpawn), typeof(DeltaPrimary), typeof(DeltaCharge), typeof(DeltaDodge), typeof(DeltaDreamWeapon), typeof(DeltaParry), typeof(DeltaCounter) });
            CorePlugin.LogInfo("Delta content built: independent Body/Master/Survivor, primary six-hit combo with passive charge, secondary dodge, utility Dream weapon, special parry.");
            args.ReportProgress(1f);
        }
        /// <summary>
        /// Creates a stackable, non-debuff BuffDef with the passive icon. Callers change the
        /// stacking and debuff flags afterwards where needed.
        /// </summary>
        private static BuffDef MeterBuff(string name, Color color)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>(); buff.name = name; buff.buffColor = color; buff.canStack = true; buff.isDebuff = false; buff.iconSprite = DeltaAssets.GetSkillIcon("PASSIVE"); return buff;
        }
        /// <summary>
        /// First destroys every GenericSkill left from the cloned base body, so the locator points
        /// only at the four slots made here. Primary and special run on the Weapon machine;
        /// secondary, with two stocks, and utility run on the Body machine. Cooldowns come from
        /// configuration through CorePlugin.Positive.
        /// </summary>
        private void BuildSkills(GameObject body)
        {
            var locator = body.GetComponent<SkillLocator>();
            foreach (var oldSkill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(oldSkill);
            var primary = MakeSkill<DeltaPrimarySkillDef>("PRIMARY", typeof(DeltaPrimary), "Weapon", 0f, 1);
            // A stockToConsume of 0 means the primary never runs out. InterruptPriority.Any is the
            // lowest interrupt priority.
            primary.stockToConsume = 0; primary.mustKeyPress = true; primary.cancelSprintingOnActivation = true; primary.interruptPriority = InterruptPriority.Any;
            var secondary = MakeSkill<SkillDef>("SECONDARY", typeof(DeltaDodge), "Body", CorePlugin.Positive(CorePlugin.DodgeCooldown, .1f), 2);
            secondary.interruptPriority = InterruptPriority.PrioritySkill; secondary.isCombatSkill = false; secondary.cancelSprintingOnActivation = false;
            var utility = MakeSkill<DeltaDreamWeaponSkillDef>("UTILITY", typeof(DeltaDreamWeapon), "Body", CorePlugin.Positive(CorePlugin.DreamCooldown, .1f), 1);
            utility.interruptPriority = InterruptPriority.PrioritySkill; utility.cancelSprintingOnActivation = false;
            var special = MakeSkill<DeltaSpecialSkillDef>("SPECIAL", typeof(DeltaParry), "Weapon", CorePlugin.Positive(CorePlugin.SpecialCooldown, .1f), 1); special.interruptPriority = InterruptPriority.PrioritySkill;
            locator.primary = AddSlot(body, primary); locator.secondary = AddSlot(body, secondary); locator.utility = AddSlot(body, utility); locator.special = AddSlot(body, special);
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, skillNameToken = "DELTA_PASSIVE_NAME", skillDescriptionToken = "DELTA_PASSIVE_DESC", icon = DeltaAssets.GetSkillIcon("PASSIVE") };
            pack.skillDefs.Add(new[] { primary, secondary, utility, special });
        }
        /// <summary>
        /// Applies shared defaults: one stock recharged and spent per use, a full restock on
        /// assign, a cooldown that starts on use, and a required key press. Names and tokens come
        /// from the slot, so "UTILITY" yields FendaVelDeltaUTILITY and DELTA_UTILITY_NAME.
        /// </summary>
        private SkillDef MakeSkill<T>(string slot, Type state, string machine, float cooldown, int stocks) where T : SkillDef
        {
            var skill = ScriptableObject.CreateInstance<T>(); skill.name = "FendaVelDelta" + slot; skill.skillName = "FendaVelDelta" + slot; skill.skillNameToken = "DELTA_" + slot + "_NAME"; skill.skillDescriptionToken = "DELTA_" + slot + "_DESC"; skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine; skill.baseRechargeInterval = cooldown; skill.baseMaxStock = stocks; skill.rechargeStock = 1; skill.requiredStock = 1; skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true; skill.resetCooldownTimerOnUse = false; skill.beginSkillCooldownOnSkillEnd = false; skill.cancelSprintingOnActivation = true; skill.interruptPriority = InterruptPriority.Skill; skill.isCombatSkill = true; skill.mustKeyPress = true; skill.keywordTokens = new string[0]; skill.icon = DeltaAssets.GetSkillIcon(slot); return skill;
        }
        /// <summary>
        /// Each slot gets its own one-variant SkillFamily. The family is written into
        /// GenericSkill's private _skillFamily field through reflection and registered in the pack.
        /// </summary>
        private GenericSkill AddSlot(GameObject body, SkillDef skill)
        {
            var slot = body.AddComponent<GenericSkill>(); slot.skillName = skill.skillName; var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = skill.skillName + "Family"; family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = skill, unlockableDef = null } };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family); pack.skillFamilies.Add(new[] { family }); return slot;
        }
        /// <summary>
        /// Throws when the prefab has no NetworkIdentity. The ID string is parsed and written into
        /// the identity's private asset-ID field.
        /// </summary>
        private static void AssignNetworkId(GameObject prefab, string stableId)
        {
            var identity = prefab.GetComponent<NetworkIdentity>();
            if (!identity) throw new InvalidOperationException("Custom network prefab missing NetworkIdentity.");
            // Stable identifiers keep every machine's custom prefab ordering identical.
            typeof(NetworkIdentity).GetField("m_AssetId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(identity, NetworkHash128.Parse(stableId));
        }
        /// <summary>
        /// Copies the pack built in LoadStaticContentAsync into the output.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
    public sealed class DeltaDreamWeaponSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && DeltaSkillReadiness.BodyReady(slot);
        /// <summary>
        /// CanExecute repeats IsReady, so the dodge check gates execution as well as readiness.
        /// </summary>
        public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && IsReady(slot);
    }
    public sealed class DeltaSpecialSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill slot)
        {
            var controller = slot.GetComponent<DeltaController>();
            // The special is also not ready when the body has no DeltaController or its SP is
            // below the configured cost. DeltaController.BeginParry spends that SP when the parry
            // starts.
            return base.IsReady(slot) && DeltaSkillReadiness.BodyReady(slot) && controller && controller.Meters.Sp >= CorePlugin.Positive(CorePlugin.SpecialSp, .0f);
        }
        public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && IsReady(slot);
    }

    public sealed class DeltaPrimarySkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && DeltaSkillReadiness.BodyReady(slot);
        public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && IsReady(slot);
    }

    internal static class DeltaSkillReadiness
    {
        /// <summary>
        /// A skill counts as ready when the Body machine is missing, when it is not in DeltaDodge,
        /// or when the dodge reports it can be cancelled.
        /// </summary>
        internal static bool BodyReady(GenericSkill skill)
        {
            var machine = EntityStateMachine.FindByCustomName(skill.gameObject, "Body");
            var dodge = machine ? machine.state as DeltaDodge : null;
            return dodge == null || dodge.CanCancelForSkill;
        }
    }
}
