// Stand-in for the host game's own content reached by address: the source fighter's body, master and
// display prefabs, the standard shader and the Tier3 item tier, made in their plainest form.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2 {
    public static class HostContent {
        static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();
        static readonly Dictionary<string, Func<UnityEngine.Object>> makers = new Dictionary<string, Func<UnityEngine.Object>> {
            { "RoR2/Base/Shaders/HGStandard.shader", MakeStandardShader },
            { "RoR2/Base/Common/Tier3Def.asset", MakeTier3 },
            { "RoR2/Base/Merc/MercBody.prefab", MakeMercBody },
            { "RoR2/Base/Merc/MercMonsterMaster.prefab", MakeMercMaster },
            { "RoR2/Base/Merc/MercDisplay.prefab", MakeMercDisplay },
            { TargetBodyAddress, MakeTargetBody },
        };
        // The stand-in's own address of a plain target body the host example spawns (the plug-in loads none).
        public const string TargetBodyAddress = "HostStandIn/TargetBody.prefab";

        // Returns the content at an address (made once, then shared), or null for an unknown address.
        public static UnityEngine.Object Load(string address) {
            // An unknown address gives null here and the content is made synchronously, whereas an
            // Addressables load of an unknown key fails with an invalid-key error.
            if (address == null) return null;
            if (loaded.TryGetValue(address, out var asset) && asset) return asset;
            if (!makers.TryGetValue(address, out var make)) return null;
            return loaded[address] = make();
        }

        static Shader MakeStandardShader() {
            return new Shader("HGStandard", 1, true, new[] { "_MainTex", "_Color", "_Cull", "_DitherOn", "_EmPower", "_EnableCutout", "_NormalStrength", "_Smoothness", "_SpecularStrength" });
        }

        /// <summary>
        /// Only the tier is set; the game's tier definition also carries further settings, such as
        /// its color and whether it drops, which stay at their defaults here.
        /// </summary>
        static ItemTierDef MakeTier3() {
            var tier = ScriptableObject.CreateInstance<ItemTierDef>();
            tier.name = "Tier3Def"; tier.tier = ItemTier.Tier3;
            return tier;
        }

        // A prefab root stays inactive, so it never joins the scene; clones are activated by their owner.
        static GameObject Prefab(string name) { var root = new GameObject(name); root.SetActive(false); return root; }
        static GameObject Child(string name, Transform parent, Vector3 localPosition) {
            var child = new GameObject(name); child.transform.SetParent(parent, false); child.transform.localPosition = localPosition; return child;
        }

        // A model with one skinned renderer using the standard shader, its child locator and animator.
        static GameObject MakeModel(Transform parent, CharacterBody body) {
            var model = Child("mdlMerc", parent, Vector3.zero);
            var mesh = Child("MercMesh", model.transform, Vector3.zero);
            // The skinned renderer gets no mesh and no bones, so this model draws nothing, unlike
            // the game's fighter model.
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            var material = new Material((Shader)Load("RoR2/Base/Shaders/HGStandard.shader")) { name = "matMerc" };
            renderer.sharedMaterial = material;
            var locator = model.AddComponent<ChildLocator>();
            locator.AddChild("Chest", Child("Chest", model.transform, new Vector3(0f, 1.2f, 0f)).transform);
            locator.AddChild("Head", Child("Head", model.transform, new Vector3(0f, 1.7f, 0f)).transform);
            model.AddComponent<Animator>();
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On } };
            characterModel.SetMainSkinnedMeshRenderer(renderer);
            return model;
        }

        /// <summary>
        /// The slot's family has one variant, and its skill only enters Idle on the named machine,
        /// so using a skill here starts no attack, unlike the game fighter's skills.
        /// </summary>
        static GenericSkill MakeSlot(GameObject body, string name, string machine) {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name; skill.activationState = new SerializableEntityStateType(typeof(Idle)); skill.activationStateMachineName = machine;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family"; family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = name; slot.SetSkillFamily(family);
            return slot;
        }

        static GameObject MakeMercBody() {
            var root = Prefab("MercBody");
            root.AddComponent<NetworkIdentity>();
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "MERC_BODY_NAME"; body.subtitleNameToken = "MERC_BODY_SUBTITLE";
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            var kinematic = root.AddComponent<KinematicCharacterMotor>();
            root.AddComponent<CharacterMotor>().Motor = kinematic;
            var modelBase = Child("ModelBase", root.transform, Vector3.zero);
            var model = MakeModel(modelBase.transform, body);
            var hurtObject = Child("HurtBox", model.transform, new Vector3(0f, 1f, 0f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var collider = hurtObject.AddComponent<CapsuleCollider>();
            collider.radius = .4f; collider.height = 2f;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>(); hurtBox.hurtBoxGroup = group; hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            var direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase.transform; direction.modelAnimator = model.GetComponent<Animator>();
            var modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            root.AddComponent<CameraTargetParams>().cameraPivotTransform = Child("CameraPivot", model.transform, new Vector3(0f, 1.6f, 0f)).transform;
            var sfx = root.AddComponent<SfxLocator>();
            sfx.deathSound = "MercDeath"; sfx.barkSound = "MercBark";
            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterSpawnState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var skills = root.AddComponent<SkillLocator>();
            skills.primary = MakeSlot(root, "MercPrimary", "Weapon");
            skills.secondary = MakeSlot(root, "MercSecondary", "Weapon");
            skills.utility = MakeSlot(root, "MercUtility", "Body");
            skills.special = MakeSlot(root, "MercSpecial", "Weapon");
            return root;
        }

        /// <summary>
        /// The master has no AI components, so a body it spawns is never steered on its own, unlike
        /// the game's monster master, which drives its body through AI.
        /// </summary>
        static GameObject MakeMercMaster() {
            var root = Prefab("MercMonsterMaster");
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<Inventory>();
            var master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = master.originalBodyPrefab = (GameObject)Load("RoR2/Base/Merc/MercBody.prefab");
            return root;
        }

        // A target in its plainest form: body, health, team, and a model with one hurt box on a capsule collider.
        static GameObject MakeTargetBody() {
            var root = Prefab("TargetBody");
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "TARGET_BODY_NAME"; body.baseDamage = 0f;
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            var model = Child("mdlTarget", root.transform, Vector3.zero);
            var hurtObject = Child("HurtBox", model.transform, new Vector3(0f, 1f, 0f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var collider = hurtObject.AddComponent<CapsuleCollider>();
            collider.radius = .5f; collider.height = 2f;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = health; hurtBox.hurtBoxGroup = group; hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            root.AddComponent<ModelLocator>().modelTransform = model.transform;
            // Its running parts: an animator, a main state on "Body", and one skill (2 stocks, 2 s each) on "Weapon".
            model.AddComponent<Animator>();
            var main = root.AddComponent<EntityStateMachine>();
            main.customName = "Body"; main.initialStateType = main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = root.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon"; weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var skill = (root.AddComponent<SkillLocator>().primary = MakeSlot(root, "TargetStrike", "Weapon")).skillFamily.variants[0].skillDef;
            skill.baseRechargeInterval = 2f; skill.baseMaxStock = 2;
            return root;
        }

        static GameObject MakeMercDisplay() {
            var root = Prefab("MercDisplay");
            MakeModel(root.transform, null);
            return root;
        }
    }
}
