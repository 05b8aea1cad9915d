/*
 * Sets up spawned effect objects and advances per-body effect timelines. When an effect starts,
 * its child renderers are registered with DeltaRenderBridge; if it should play on start, its
 * particles run and DeltaCombatAudio plays a sound when the effect belongs to a body carrying
 * DeltaController. A separate driver advances a body's slash and animation timelines every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using RoR2.Audio;
using Newtonsoft.Json;
using EntityStates;

namespace FendaVel
{
    public sealed class DeltaOriginalEffectInstance : MonoBehaviour
    {
        public string SourceName;
        public string SourceMotionKeyOnSpawn;
        public float SourceClipTimeOnSpawn;
        public float SourceClipStepOnSpawn;
        public float SourceWarmupClipSeconds;
        public int SourceFrameOnSpawn;
        public bool PlayOnStart;

        void Start()
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                DeltaRenderBridge.Register(renderer);
            // Renderers, inactive ones included, are registered even when PlayOnStart is false.
            if (!PlayOnStart) return;
            foreach (var particles in GetComponentsInChildren<ParticleSystem>(true))
                particles.Play(false);
            var effectComponent = GetComponent<EffectComponent>();
            if (effectComponent && effectComponent.effectData != null)
            {
                var root = effectComponent.effectData.rootObject;
                if (!root)
                    root = effectComponent.effectData.ResolveNetworkedObjectReference();
                var body = root ? root.GetComponent<CharacterBody>() : null;
                if (body && body.GetComponent<DeltaController>())
                    DeltaCombatAudio.TryPlayEffect(body, gameObject, SourceName, 1f, 0f);
            }
        }
    }

    /// <summary>
    /// The high execution order puts this LateUpdate after components with lower order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class DeltaEffectTimelineDriver : MonoBehaviour
    {
        internal CharacterBody Body;

        void LateUpdate()
        {
            // A missing or destroyed Body skips both advances.
            if (Body)
            {
                DeltaEffects.AdvanceSlashTimeline(Body);
                DeltaCombatAudio.AdvanceAnimationTimeline(Body);
            }
        }
    }
}
