/*
 * When one DeltaSkillState ends, sets the body's aim timer to the longest remaining owned aim
 * among the other DeltaSkillState instances on its state machines.
 */
using RoR2;
using UnityEngine;

namespace FendaVel
{
    internal static class DeltaFacing
    {
        internal static void ReleaseSkillAim(CharacterBody body, DeltaSkillState exiting)
        {
            if (!body)
            {
                return;
            }

            // Stays 0 when no other such state is running, so the timer is set to 0.
            float remaining = 0f;
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
            {
                DeltaSkillState state = machine.state as DeltaSkillState;
                if (state != null && !ReferenceEquals(state, exiting))
                {
                    remaining = Mathf.Max(remaining, state.RemainingOwnedAim);
                }
            }

            body.SetAimTimer(remaining);
        }
    }
}
