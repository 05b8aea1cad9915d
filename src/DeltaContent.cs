/*
 * Builds a new playable character as a content pack by cloning an existing fighter's body, master
 * and menu display prefabs. The clones are parked under an inactive holder object.
 * LoadStaticContentAsync waits for the three source prefabs, then edits the body's stats, meter
 * buffs, components, state machines and skills, wraps the body in a SurvivorDef and adds
 * difficulty-tier unlockables. Everything it creates is collected in one shared ContentPack, which
 * GenerateContentPackAsync later copies out. The skill definitions gate readiness on the Body
 * machine's current dodge state and, for the special, on the controller's SP.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.ContentManagement;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;
using KinematicCharacterController;

namespace FendaVel {
/// <summary>
/// Built prefabs and buffs are kept in static fields so the character's other components can reach
/// them after loading.
/// </summary>
public sealed class DeltaContent : IContentPackProvider {
 GameObject holder;
 public static GameObject BodyPrefab, MasterPrefab, DisplayPrefab;
 public static SurvivorDef Survivor;
 internal static RoR2.BuffDef BlueMeterBuff, PinkMeterBuff, SpMeterBuff, FrenzyMeterBuff;
 public static RoR2.BuffDef FractureBuff, ImmobilizeBuff;
 public string identifier { get { return "local.FendaVelDelta"; } }
 /// <summary>
 /// The ContentPack identifier has a non-public setter, so the constructor invokes it through
 /// reflection (GetSetMethod(true)) to stamp the provider's identifier onto the pack.
 /// </summary>
 readonly ContentPack pack = new ContentPack(); public DeltaContent(){typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack,new object[]{identifier});}
 public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args){
  AsyncOperationHandle<GameObject> body=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab"), master=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercMonsterMaster.prefab"), display=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercDisplay.prefab");
  // Yielding each handle suspends the coroutine until that load finishes, so the Result reads
  // below happen only after all three are done.
  yield return body; yield return master; yield return display;
  // Unity's object truthiness treats a null or destroyed asset as false, so any failed load stops
  // the build here before anything is cloned.
  if(!body.Result||!master.Result||!display.Result) throw new InvalidOperationException("Required movement skeleton prefab unavailable.");
  // Because the holder is inactive, clones parented under it stay inactive in the hierarchy even
  // after their own SetActive(true). DontDestroyOnLoad keeps them across scene changes.
  holder = new GameObject("FendaVelDelta_PrefabHolder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
  // Steps the nested loader by hand and re-yields each value, so this coroutine waits on whatever
  // that loader waits on; the item loads before any body work starts.
  var itemLoad = DeltaRedItem.Load(holder.transform, pack); while(itemLoad.MoveNext()) yield return itemLoad.Current;
  BodyPrefab = UnityEngine.Object.Instantiate(body.Result, holder.transform, false); BodyPrefab.name = "FendaVelDeltaBody"; BodyPrefab.SetActive(true);
  // A fixed asset id lets host and clients resolve the same spawned prefab over the network.
  AssignNetworkId(BodyPrefab,"fde14cf47bba4b329048cde5a3245a81");
  // Looks the source fighter's controller up by type name and removes it at once, so later
  // component queries no longer see it.
  var controller = BodyPrefab.GetComponent("MercController"); if(controller) UnityEngine.Object.DestroyImmediate(controller);
  CharacterBody profile = BodyPrefab.GetComponent<CharacterBody>(); profile.baseNameToken="DELTA_NAME"; profile.subtitleNameToken="DELTA_SUBTITLE";
  profile.baseMaxHealth=155f; profile.levelMaxHealth=46.5f; profile.baseRegen=1f; profile.levelRegen=.2f; profile.baseDamage=13f; profile.levelDamage=2.6f; profile.baseArmor=20f; profile.levelArmor=0f;
  profile.baseMoveSpeed=7f; profile.baseJumpCount=2; profile.baseCrit=CorePlugin.Positive(CorePlugin.DreamCrit,0f); profile.levelCrit=0f; profile.bodyFlags=0;
  // The six buffs are all created stackable with the passive icon, but Fracture and Immobilize are
  // then switched to non-stacking debuffs. They are registered before DeltaFracture.Install
  // receives them. Blanking the SfxLocator sounds leaves vocal output to the added voice
  // component.
  profile.portraitIcon=DeltaAssets.GetPortrait(); BlueMeterBuff=MeterBuff("DeltaBlueEnergy",new Color(.2f,.65f,1f)); PinkMeterBuff=MeterBuff("DeltaPinkEnergy",new Color(1f,.35f,.65f)); SpMeterBuff=MeterBuff("DeltaSP",new Color(.9f,.8f,.25f)); FrenzyMeterBuff=MeterBuff("DeltaFrenzyEnergy",new Color(.72f,.4f,.95f)); FractureBuff=MeterBuff("DeltaSourceTimeFracture",new Color(.8f,.6f,1f)); FractureBuff.canStack=false; FractureBuff.isDebuff=true; ImmobilizeBuff=MeterBuff("DeltaSourceImmobilize",new Color(.8f,.2f,.7f)); ImmobilizeBuff.canStack=false; ImmobilizeBuff.isDebuff=true; pack.buffDefs.Add(new []{BlueMeterBuff,PinkMeterBuff,SpMeterBuff,FrenzyMeterBuff,FractureBuff,ImmobilizeBuff}); DeltaFracture.Install(FractureBuff,ImmobilizeBuff); BodyPrefab.AddComponent<DeltaPassives>(); BodyPrefab.AddComponent<DeltaController>(); BodyPrefab.AddComponent<DeltaAirbornePresentation>(); BodyPrefab.AddComponent<DeltaFrenzyPresentation>(); BodyPrefab.AddComponent<DeltaFrenzyHairParticles>(); BodyPrefab.AddComponent<DeltaFractureVisuals>(); BodyPrefab.AddComponent<DeltaFractureAudio>(); DeltaFractureAudio.Preload(); DeltaFractureCameraEffect.Preload(); DeltaVoice.LoadOriginalVoices(); BodyPrefab.AddComponent<DeltaVoice>(); DeltaCombatAudio.LoadOriginalSfx(); BodyPrefab.AddComponent<DeltaCombatAudio>(); var sfx=BodyPrefab.GetComponent<RoR2.SfxLocator>(); if(sfx){sfx.barkSound="";sfx.deathSound="";}
  // Only the machine named Body starts in DeltaSpawn and falls back to GenericCharacterMain. Every
  // other machine, such as Weapon, idles until a skill targets it.
  foreach(var machine in BodyPrefab.GetComponents<EntityStateMachine>()) if(machine.customName == "Body"){ machine.initialStateType = new SerializableEntityStateType(typeof(DeltaSpawn)); machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain)); } else { machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle)); }
  // Skills are rebuilt before the model is set up and aligned. Facing then rotates the model's
  // parent rather than the model, and the method throws if that parent or CharacterDirection is
  // missing. All four effect registrations share the same pack.
  BuildSkills(BodyPrefab); DeltaAssets.SetupBody(BodyPrefab); DeltaFrenzyWeapon.Install(BodyPrefab); DeltaMeshPresentation.Install(BodyPrefab); DeltaSelectionPortrait.Apply(BodyPrefab); DeltaModelAnchor.Align(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject); var modelLocator = BodyPrefab.GetComponent<ModelLocator>(); var direction=BodyPrefab.GetComponent<CharacterDirection>(); if(!modelLocator||!modelLocator.modelTransform||!modelLocator.modelTransform.parent||!direction) throw new InvalidOperationException("Native Delta facing frame unavailable."); direction.targetTransform=modelLocator.modelTransform.parent; pack.effectDefs.Add(new []{DeltaEffects.CreateDreamBonusDefinition()}); pack.effectDefs.Add(DeltaImpactEffects.CreateDefinitions()); pack.effectDefs.Add(new []{DeltaParryEffects.CreateDefinition()}); pack.effectDefs.Add(new []{DeltaDodgeEffects.CreateDefinition()}); DeltaEffects.PreloadHairParticles(BodyPrefab.GetComponentInChildren<DeltaRig>(true));
  // The display comes from DeltaAssets.BuildDisplay, not a plain clone. A null result aborts the
  // load, and the display is only reparented under the holder after it is checked.
  DisplayPrefab = DeltaAssets.BuildDisplay(display.Result); if(!DisplayPrefab) throw new InvalidOperationException("Delta display adapter did not provide its real model."); DeltaSelectionPortrait.Apply(DisplayPrefab); DeltaModelAnchor.Align(DisplayPrefab.GetComponentInChildren<DeltaRig>(true).gameObject); DisplayPrefab.name="FendaVelDeltaDisplay"; DisplayPrefab.transform.SetParent(holder.transform,false); DeltaDisplayIdlePresentation.Init(DisplayPrefab); DeltaMeshPresentation.Install(DisplayPrefab); DisplayPrefab.SetActive(true);
  // bodyPrefab and originalBodyPrefab both point at the new body, so a master spawned from this
  // prefab brings up this character rather than the source fighter.
  MasterPrefab = UnityEngine.Object.Instantiate(master.Result, holder.transform, false); MasterPrefab.name="FendaVelDeltaMaster"; MasterPrefab.SetActive(true); var characterMaster=MasterPrefab.GetComponent<CharacterMaster>(); characterMaster.bodyPrefab=BodyPrefab; characterMaster.originalBodyPrefab=BodyPrefab; AssignNetworkId(MasterPrefab,"f52c3e119ff34ae6a17710fd6c4b9103");
  // A null unlockableDef together with hidden=false makes the character selectable from the start.
  // The sort position places it among the existing survivors.
  Survivor = ScriptableObject.CreateInstance<SurvivorDef>(); Survivor.cachedName="FendaVelDelta"; Survivor.bodyPrefab=BodyPrefab; Survivor.displayPrefab=DisplayPrefab; Survivor.displayNameToken="DELTA_NAME"; Survivor.descriptionToken="DELTA_DESC"; Survivor.outroFlavorToken="DELTA_OUTRO"; Survivor.mainEndingEscapeFailureFlavorToken="DELTA_FAIL"; Survivor.primaryColor=new Color(.79f,.34f,.65f); Survivor.desiredSortPosition=18f; Survivor.hidden=false; Survivor.unlockableDef=null; Survivor.unlockableName="";
  pack.bodyPrefabs.Add(new []{BodyPrefab}); pack.masterPrefabs.Add(new []{MasterPrefab}); pack.survivorDefs.Add(new []{Survivor});
  // Must run after the SurvivorDef exists, because the unlockable names are built from
  // Survivor.cachedName.
  RegisterEclipseUnlockables();
  // Lists every custom entity state used by the machines and skills so the content system knows
  // these types.
  pack.entityStateTypes.Add(new []{typeof(DeltaSpawn),typeof(DeltaPrimary),typeof(DeltaCharge),typeof(DeltaDodge),typeof(DeltaDreamWeapon),typeof(DeltaParry),typeof(DeltaCounter)});
  CorePlugin.LogInfo("Delta content built: independent Body/Master/Survivor, primary six-hit combo with passive charge, secondary dodge, utility Dream weapon, special parry.");
  args.ReportProgress(1f);
 }
/// <summary>
/// Creates one hidden unlockable per tier from minimum to maxEclipseLevel+1 inclusive, named
/// "Eclipse.FendaVelDelta.&lt;level&gt;". For example, with minimum 2 and max level 8, maximum
/// is 9, so the array holds 8 entries and level 2 lands at index 0. The levels are formatted with
/// the invariant culture so the names never depend on locale.
/// </summary>
void RegisterEclipseUnlockables(){int minimum=EclipseRun.minUnlockableEclipseLevel,maximum=EclipseRun.maxEclipseLevel+1;var unlocks=new UnlockableDef[maximum-minimum+1];for(int level=minimum;level<=maximum;level++){var unlock=ScriptableObject.CreateInstance<UnlockableDef>();unlock.cachedName="Eclipse."+Survivor.cachedName+"."+level.ToString(CultureInfo.InvariantCulture);unlock.nameToken=Survivor.displayNameToken;unlock.hidden=true;unlocks[level-minimum]=unlock;}pack.unlockableDefs.Add(unlocks);CorePlugin.LogInfo("Delta Eclipse progression registered in native content: "+Survivor.cachedName+", levels "+minimum+"-"+maximum+".");}
 static RoR2.BuffDef MeterBuff(string name, Color color){var buff=ScriptableObject.CreateInstance<RoR2.BuffDef>();buff.name=name;buff.buffColor=color;buff.canStack=true;buff.isDebuff=false;buff.iconSprite=DeltaAssets.GetSkillIcon("PASSIVE");return buff;}
 /// <summary>
 /// Removes the source fighter's GenericSkill components first so no stale slots remain beside the
 /// new ones. The primary consumes no stock, so the combo never runs dry. The secondary holds 2
 /// charges. The dodge and Dream weapon run on the Body machine, while the combo and parry run on
 /// the Weapon machine.
 /// </summary>
 void BuildSkills(GameObject body){ var locator=body.GetComponent<SkillLocator>(); foreach(var oldSkill in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(oldSkill); var primary=MakeSkill<DeltaPrimarySkillDef>("PRIMARY",typeof(DeltaPrimary),"Weapon",0f,1); primary.stockToConsume=0; primary.mustKeyPress=true; primary.cancelSprintingOnActivation=true; primary.interruptPriority=InterruptPriority.Any; var secondary=MakeSkill<SkillDef>("SECONDARY",typeof(DeltaDodge),"Body",CorePlugin.Positive(CorePlugin.DodgeCooldown,.1f),2); secondary.interruptPriority=InterruptPriority.PrioritySkill; secondary.isCombatSkill=false; secondary.cancelSprintingOnActivation=false; var utility=MakeSkill<DeltaDreamWeaponSkillDef>("UTILITY",typeof(DeltaDreamWeapon),"Body",CorePlugin.Positive(CorePlugin.DreamCooldown,.1f),1); utility.interruptPriority=InterruptPriority.PrioritySkill; utility.cancelSprintingOnActivation=false; var special=MakeSkill<DeltaSpecialSkillDef>("SPECIAL",typeof(DeltaParry),"Weapon",CorePlugin.Positive(CorePlugin.SpecialCooldown,.1f),1); special.interruptPriority=InterruptPriority.PrioritySkill; locator.primary=AddSlot(body,primary); locator.secondary=AddSlot(body,secondary); locator.utility=AddSlot(body,utility); locator.special=AddSlot(body,special); locator.passiveSkill=new SkillLocator.PassiveSkill{enabled=true,skillNameToken="DELTA_PASSIVE_NAME",skillDescriptionToken="DELTA_PASSIVE_DESC",icon=DeltaAssets.GetSkillIcon("PASSIVE")}; pack.skillDefs.Add(new []{primary,secondary,utility,special}); }
 /// <summary>
 /// Sets shared defaults: one stock recharged and consumed per use, full restock when assigned, and
 /// key-press activation. Token and asset names derive from the slot string, for example
 /// "SECONDARY" gives "DELTA_SECONDARY_NAME" and "FendaVelDeltaSECONDARY".
 /// </summary>
 SkillDef MakeSkill<T>(string slot, Type state, string machine, float cooldown, int stocks) where T:SkillDef { var skill=ScriptableObject.CreateInstance<T>(); skill.name="FendaVelDelta"+slot; skill.skillName=skill.name; skill.skillNameToken="DELTA_"+slot+"_NAME"; skill.skillDescriptionToken="DELTA_"+slot+"_DESC"; skill.activationState=new SerializableEntityStateType(state); skill.activationStateMachineName=machine; skill.baseRechargeInterval=cooldown; skill.baseMaxStock=stocks; skill.rechargeStock=1; skill.requiredStock=1; skill.stockToConsume=1; skill.fullRestockOnAssign=true; skill.resetCooldownTimerOnUse=false; skill.beginSkillCooldownOnSkillEnd=false; skill.cancelSprintingOnActivation=true; skill.interruptPriority=InterruptPriority.Skill; skill.isCombatSkill=true; skill.mustKeyPress=true; skill.keywordTokens=new string[0]; skill.icon=DeltaAssets.GetSkillIcon(slot); return skill; }
 /// <summary>
 /// GenericSkill exposes no setter for its family, so the private _skillFamily field is written by
 /// reflection. Each slot gets its own single-variant family, which is also added to the pack.
 /// </summary>
 GenericSkill AddSlot(GameObject body,SkillDef skill){var slot=body.AddComponent<GenericSkill>(); slot.skillName=skill.skillName; var family=ScriptableObject.CreateInstance<SkillFamily>(); family.name=skill.skillName+"Family"; family.variants=new[]{new SkillFamily.Variant{skillDef=skill,unlockableDef=null}}; typeof(GenericSkill).GetField("_skillFamily",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(slot,family); pack.skillFamilies.Add(new[]{family}); return slot; }
 /// <summary>
 /// Throws if the prefab lacks a NetworkIdentity. Otherwise it overwrites the private asset id with
 /// the parsed hex id, so the value must stay a valid 32-character hex string.
 /// </summary>
 static void AssignNetworkId(GameObject prefab, string stableId) { NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>(); if (!identity) throw new InvalidOperationException("Custom network prefab missing NetworkIdentity."); typeof(NetworkIdentity).GetField("m_AssetId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(identity, NetworkHash128.Parse(stableId)); }
 /// <summary>
 /// Copies everything the static load accumulated into the output pack; it relies on
 /// LoadStaticContentAsync having already finished.
 /// </summary>
 public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args){ ContentPack.Copy(pack,args.output); args.ReportProgress(1f); yield break; }
 public IEnumerator FinalizeAsync(FinalizeAsyncArgs args){ args.ReportProgress(1f); yield break; }
}
/// <summary>
/// CanExecute repeats IsReady so the dodge-cancel gate also applies at the moment of activation,
/// not only to the readiness display.
/// </summary>
public sealed class DeltaDreamWeaponSkillDef:SkillDef{public override bool IsReady(GenericSkill slot){return base.IsReady(slot)&&DeltaSkillReadiness.BodyReady(slot);}public override bool CanExecute(GenericSkill slot){return base.CanExecute(slot)&&IsReady(slot);}}
/// <summary>
/// Also requires a DeltaController whose SP meets the configured special cost. A body without that
/// controller is never ready.
/// </summary>
public sealed class DeltaSpecialSkillDef:SkillDef{public override bool IsReady(GenericSkill slot){var controller=slot.GetComponent<DeltaController>();return base.IsReady(slot)&&DeltaSkillReadiness.BodyReady(slot)&&controller!=null&&controller.Meters.Sp>=CorePlugin.Positive(CorePlugin.SpecialSp,0f);}public override bool CanExecute(GenericSkill slot){return base.CanExecute(slot)&&IsReady(slot);}}
public sealed class DeltaPrimarySkillDef:SkillDef{public override bool IsReady(GenericSkill slot){return base.IsReady(slot)&&DeltaSkillReadiness.BodyReady(slot);}public override bool CanExecute(GenericSkill slot){return base.CanExecute(slot)&&IsReady(slot);}}
internal static class DeltaSkillReadiness{
 /// <summary>
 /// Blocks the skill only while the Body machine is in DeltaDodge and that dodge is not yet
 /// cancelable. If there is no Body machine or it holds any other state, the body counts as ready.
 /// </summary>
 internal static bool BodyReady(GenericSkill slot){EntityStateMachine body=EntityStateMachine.FindByCustomName(slot.gameObject,"Body");DeltaDodge dodge=body?body.state as DeltaDodge:null;return dodge==null||dodge.CanCancelForSkill;}
}
}
