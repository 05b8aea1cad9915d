// Stand-in for the host engine's colliders: plain shapes on a transform that keep what is set and answer
// ClosestPoint and bounds with real geometry, so the plug-in's melee reach tests run.
namespace UnityEngine {
    public class Collider : Component {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        protected virtual Vector3 LocalClosest(Vector3 p) => Vector3.zero;
        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        // The point itself when inside, else the nearest point on the shape's surface.
        public Vector3 ClosestPoint(Vector3 position) => transform.TransformPoint(LocalClosest(transform.InverseTransformPoint(position)));
        public Bounds bounds {
            get {
                Bounds b = LocalBounds; Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Sphere math runs in local space, so a non-uniform scale stretches this sphere into an
        /// ellipsoid; Unity keeps a sphere collider round, scaling its radius by the largest axis
        /// of the transform's scale.
        /// </summary>
        protected override Vector3 LocalClosest(Vector3 p) { Vector3 d = p - center; return d.magnitude <= radius ? p : center + d.normalized * radius; }
        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        protected override Vector3 LocalClosest(Vector3 p) {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(height * 0.5f - radius, 0f);
            Vector3 onAxis = center + axis * Mathf.Clamp(Vector3.Dot(p - center, axis), -half, half);
            Vector3 d = p - onAxis;
            return d.magnitude <= radius ? p : onAxis + d.normalized * radius;
        }
        protected override Bounds LocalBounds {
            get { Vector3 size = Vector3.one * (radius * 2f); size[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, size); }
        }
    }

    public class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalClosest(Vector3 p) => new Bounds(center, size).ClosestPoint(p);
        protected override Bounds LocalBounds => new Bounds(center, size);
    }
}
