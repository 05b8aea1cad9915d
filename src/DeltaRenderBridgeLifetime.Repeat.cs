/*
 * Ties this GameObject's renderers to DeltaRenderBridge. Each enable registers every Renderer
 * component here. Destruction unregisters only the renderers passed to Track, then empties that
 * set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FendaVel
{
    public sealed class DeltaRenderBridgeLifetime : MonoBehaviour
    {
        readonly HashSet<Renderer> renderers = new HashSet<Renderer>();

        void OnEnable()
        {
            foreach (Renderer renderer in GetComponents<Renderer>())
                DeltaRenderBridge.Register(renderer);
        }

        internal void Track(Renderer renderer)
        {
            renderers.Add(renderer);
        }

        void OnDestroy()
        {
            foreach (Renderer renderer in renderers)
                DeltaRenderBridge.Unregister(renderer);
            renderers.Clear();
        }
    }
}
