// Stand-in for the host's kinematic character controller: the motor settings the plug-in reads.
using UnityEngine;

namespace KinematicCharacterController {
    public class KinematicCharacterMotor : MonoBehaviour {
        public float MaxStableSlopeAngle = 60f;
    }

    public class BaseCharacterController : MonoBehaviour {
        public KinematicCharacterMotor Motor;
    }
}
