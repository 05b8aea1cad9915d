/*
 * Moves a model's SourceRig child to the model's horizontal origin and keeps its height. It first
 * checks that the rig's RootNode attachment sits directly under SourceRig with horizontal offsets
 * within 0.00001, and throws otherwise.
 */
using System;
using UnityEngine;

namespace FendaVel {
    public static class DeltaModelAnchor {
        public static void Align(GameObject model) {
            if (model == null) throw new ArgumentNullException("model");
            DeltaRig rig = model.GetComponent<DeltaRig>();
            Transform sourceModel = model.transform.Find("SourceRig");
            Transform adaptedRoot = rig ? rig.GetSourceAttachment("RootNode") : null;
            if (!rig || !sourceModel || !adaptedRoot || adaptedRoot.parent != sourceModel) throw new InvalidOperationException("Original Delta Avatar/source visual anchor missing.");
            if (Mathf.Abs(adaptedRoot.localPosition.x) > 0.00001f || Mathf.Abs(adaptedRoot.localPosition.z) > 0.00001f) throw new InvalidOperationException("Original Delta Avatar no longer has its authored horizontal origin.");
            // Only y is kept, so a SourceRig at (0.3, 1.2, -0.1) ends at (0, 1.2, 0).
            Vector3 visualOffset = sourceModel.localPosition;
            visualOffset.x = 0f;
            visualOffset.z = 0f;
            sourceModel.localPosition = visualOffset;
        }
    }
}
