/*
 * Finds the longest aim time still owned by another skill state on a body and sets the body's aim
 * timer to it when one skill state exits.
 */
using RoR2;
using UnityEngine;

namespace FendaVel {
internal static class DeltaFacing {
    // A base of 0 makes overlapping ability transitions expire. Preserve
    // ownership by the highest independent aim timer left on this body.
    internal static void ReleaseSkillAim(CharacterBody body, DeltaSkillState exiting) {
        if (!(bool)body) return;
        float remaining = 0f;
        // The exiting state is skipped by reference, so it cannot keep its own aim alive; with no
        // other skill state left, the timer drops to 0.
        foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) {
            if (machine.state is DeltaSkillState active && !object.ReferenceEquals(active, exiting))
                remaining = Mathf.Max(remaining, active.RemainingOwnedAim);
        }
        body.SetAimTimer(remaining);
    }
}
}
