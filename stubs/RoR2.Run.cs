// Stand-in for the host game's run, local users, cameras, HUD and pause screen, so the plug-in's code runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2 {
    public class Run : MonoBehaviour {
        public static Run instance { get; private set; }
        readonly List<GameObject> spawned = new List<GameObject>();
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        // Stand-in entry: the host starts a run as the server; the run object carries the global event manager.
        public static Run Begin() {
            UnityEngine.Networking.NetworkServer.active = true;
            return new GameObject("Run", typeof(Run), typeof(GlobalEventManager)).GetComponent<Run>();
        }

        // Stand-in entry: a player's master cloned from a master prefab, on the player team, spawning its body.
        public CharacterBody SpawnPlayer(GameObject masterPrefab, Vector3 position, Quaternion rotation) {
            var master = Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            var body = master.SpawnBody(position, rotation);
            body.isPlayerControlled = true;
            spawned.Add(master.gameObject); spawned.Add(body.gameObject);
            View(master, body);
            return body;
        }

        // The local player's view of its body: the local user, a camera rig following the body with its scene camera, and a HUD.
        void View(CharacterMaster master, CharacterBody body) {
            var users = LocalUserManager.readOnlyLocalUsersList;
            var user = users.Count > 0 ? users[0] : LocalUserManager.AddUser();
            var rig = new GameObject("CameraRig", typeof(CameraRigController)).GetComponent<CameraRigController>();
            var camera = new GameObject("SceneCamera", typeof(Camera), typeof(SceneCamera));
            camera.transform.SetParent(rig.transform, false);
            rig.sceneCam = camera.GetComponent<Camera>(); rig.targetBody = body; rig.localUserViewer = user;
            user.cachedMaster = master; user.cameraRigController = rig;
            var hud = new GameObject("HUD", typeof(RoR2.UI.HUD)).GetComponent<RoR2.UI.HUD>();
            hud.cameraRigController = rig;
            hud.mainUIPanel = new GameObject("MainUIPanel", typeof(RectTransform)); hud.mainUIPanel.transform.SetParent(hud.transform, false);
            spawned.Add(rig.gameObject); spawned.Add(hud.gameObject);
        }

        // Stand-in entry: the stand-in's plain target body (health, a hurt box with a collider) on the monster team.
        public CharacterBody SpawnTarget(Vector3 position, float maxHealth) {
            var prefab = (GameObject)HostContent.Load(HostContent.TargetBodyAddress);
            var clone = Instantiate(prefab);
            clone.name = prefab.name;
            clone.transform.position = position;
            clone.transform.rotation = Quaternion.LookRotation(-position.normalized);
            var body = clone.GetComponent<CharacterBody>();
            body.baseMaxHealth = maxHealth;
            clone.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            spawned.Add(clone);
            clone.SetActive(true);
            return body;
        }

        // Stand-in entry: a second attacker in its plainest form: the plain target body under a master with an
        // inventory, on the player team, dealing the given damage.
        public CharacterBody SpawnAttacker(Vector3 position, float damage) {
            var master = new GameObject("AttackerMaster", typeof(Inventory), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)HostContent.Load(HostContent.TargetBodyAddress);
            master.teamIndex = TeamIndex.Player;
            var body = master.SpawnBody(position, Quaternion.identity);
            body.gameObject.name = "AttackerBody";
            body.baseDamage = damage;
            spawned.Add(master.gameObject); spawned.Add(body.gameObject);
            return body;
        }

        // Stand-in entry: ends the run, removing what it spawned.
        public void End() {
            foreach (var g in spawned) if (g) DestroyImmediate(g);
            DestroyImmediate(gameObject);
        }
    }

    public class EclipseRun : Run {
        public static readonly int minUnlockableEclipseLevel = 2;
        public static readonly int maxEclipseLevel = 8;
    }

    public static class PauseManager {
        public static bool isPaused;
        public static bool PauseScreenIsOpen() => isPaused;
    }

    public class LocalUser {
        public CameraRigController cameraRigController;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;
    }

    public static class LocalUserManager {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static LocalUser AddUser() { var user = new LocalUser(); users.Add(user); return user; }
    }

    public class CameraRigController : MonoBehaviour {
        public Camera sceneCam;
        public CharacterBody targetBody;
        public GameObject firstPersonTarget;
        public LocalUser localUserViewer;
        // Keeps the scene camera 6 m behind and 2.5 m above the target, looking slightly down along +z.
        void LateUpdate() {
            if (!targetBody || !sceneCam) return;
            sceneCam.transform.position = targetBody.transform.position + new Vector3(0f, 2.5f, -6f);
            sceneCam.transform.rotation = Quaternion.Euler(15f, 0f, 0f);
        }
    }

    public class SceneCamera : MonoBehaviour {
        public Camera camera => GetComponent<Camera>();
        public CameraRigController cameraRigController => GetComponentInParent<CameraRigController>();
        // Before its camera renders, the character models update for it.
        void OnPreRender() => CharacterModel.OnSceneCameraPreRender(this);
    }

    public class VehicleSeat : MonoBehaviour {
        public static event Action<VehicleSeat, GameObject> onPassengerExitGlobal;
        internal static void PassengerExit(VehicleSeat seat, GameObject passenger) => onPassengerExitGlobal?.Invoke(seat, passenger);
    }

    public class ZiplineVehicle : MonoBehaviour { }
}

namespace RoR2.UI {
    public class HUD : MonoBehaviour {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public GameObject mainUIPanel, scoreboardPanel;
        public CameraRigController cameraRigController;
        public LocalUser localUserViewer => cameraRigController ? cameraRigController.localUserViewer : null;
        public GameObject targetBodyObject => cameraRigController && cameraRigController.targetBody ? cameraRigController.targetBody.gameObject : null;

        void Awake() => On.RoR2.UI.HUD.Run_Awake(self => { }, this);
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }
}
