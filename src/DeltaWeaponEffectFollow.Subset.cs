/*
 * Makes the world-space particles of two named weapon effects move with the effect by switching
 * them to a custom simulation space. Attach makes a hidden frame object at the effect's position
 * and points those particle systems at it. The added component then copies the effect's position
 * to the frame each frame, and destroys the frame along with itself.
 */
using RoR2;
using UnityEngine;

namespace FendaVel
{
    [DefaultExecutionOrder(1_100)]
    internal sealed class DeltaWeaponEffectFollow : MonoBehaviour
    {
        private Transform simulationFrame;

        internal static void Attach(GameObject effect, string sourceName)
        {
            if (!effect || (sourceName != "Twins_Weapon_Skill_ClaymoreH29_SelfAttackHint" && sourceName != "Twins_Weapon_Skill_ClaymoreH29_Buff"))
                return;

            var particles = effect.GetComponentsInChildren<ParticleSystem>(true);
            var anyWorldSpace = false;
            foreach (var particle in particles)
            {
                if (particle.main.simulationSpace != ParticleSystemSimulationSpace.World)
                    continue;
                anyWorldSpace = true;
                break;
            }
            // With no world-space particle system, no component or frame is created.
            if (!anyWorldSpace)
                return;

            var follow = effect.AddComponent<DeltaWeaponEffectFollow>();

            var frame = new GameObject("Delta H29 translation space");
            frame.hideFlags = HideFlags.HideInHierarchy;
            follow.simulationFrame = frame.transform;
            frame.transform.position = effect.transform.position;
            // Identity rotation and unit scale mean the particles follow the effect's position
            // only, not its rotation or scale.
            frame.transform.rotation = Quaternion.identity;
            frame.transform.localScale = Vector3.one;
            foreach (var particle in particles)
            {
                var main = particle.main;
                if (main.simulationSpace != ParticleSystemSimulationSpace.World)
                    continue;

                main.customSimulationSpace = frame.transform;
                main.simulationSpace = ParticleSystemSimulationSpace.Custom;
            }
        }

        /// <summary>
        /// Execution order 1100 runs this after default-order scripts.
        /// </summary>
        private void Update()
        {
            MoveFrame();
        }

        private void LateUpdate()
        {
            MoveFrame();
        }

        private void MoveFrame()
        {
            if (simulationFrame)
                simulationFrame.position = transform.position;
        }

        /// <summary>
        /// The frame is a separate root object, so it must be destroyed here or it would outlive
        /// the effect.
        /// </summary>
        private void OnDestroy()
        {
            if (simulationFrame)
                Object.Destroy(simulationFrame.gameObject);
            simulationFrame = null;
        }
    }
}
