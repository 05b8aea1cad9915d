// Stand-in for the host game's run, local users, cameras, HUD and pause screen, so the plug-in's code runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2 {
    public class Run : MonoBehaviour {
        public static Run instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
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
    }

    public class SceneCamera : MonoBehaviour {
        public Camera camera => GetComponent<Camera>();
        public CameraRigController cameraRigController => GetComponentInParent<CameraRigController>();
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
