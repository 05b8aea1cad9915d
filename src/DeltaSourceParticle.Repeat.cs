/*
 * Unity component whose only data is a public NodeId string, set per GameObject.
 */
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaSourceParticle : MonoBehaviour
    {
        public string NodeId;
    }
}
