/*
 * Tests whether a melee cone from an origin reaches a live target. Intersects walks the target's
 * hurt-box group, or uses its main hurt box when there is no group. IntersectsHurtBox measures
 * from the origin to each usable collider's nearest point, rejects anything beyond range and
 * checks direction in the horizontal plane.
 */
using RoR2;
using UnityEngine;

namespace FendaVel {
    public static class DeltaMeleeGeometry {
        public static bool Intersects(HealthComponent target, Vector3 origin, Vector3 forward, float range, float cosine) {
            if (!target || !target.body || !target.alive) return false;
            HurtBoxGroup group = target.body.hurtBoxGroup;
            if (group && group.hurtBoxes != null) {
                foreach (HurtBox hurtBox in group.hurtBoxes) if (IntersectsHurtBox(hurtBox, target, origin, forward, range, cosine)) return true;
                return false;
            }
            return IntersectsHurtBox(target.body.mainHurtBox, target, origin, forward, range, cosine);
        }
        private static bool IntersectsHurtBox(HurtBox hurtBox, HealthComponent target, Vector3 origin, Vector3 forward, float range, float cosine) {
            if (!hurtBox || !hurtBox.enabled || !hurtBox.gameObject.activeInHierarchy || hurtBox.healthComponent != target) return false;
            Collider collider = hurtBox.collider;
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            Vector3 offset = collider.ClosestPoint(origin) - origin;
            if (offset.sqrMagnitude > range * range) return false;
            // Anything within 0.5 units, squared 0.25, hits in any direction.
            if (offset.sqrMagnitude < 0.25f) return true;
            offset.y = 0f;
            // With a unit forward, a cosine of 0.707 passes a 90 degree cone. A point within 0.1
            // units horizontally always hits.
            return offset.sqrMagnitude < 0.01f || Vector3.Dot(forward, offset.normalized) >= cosine;
        }
    }
}
