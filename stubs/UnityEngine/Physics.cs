// Stand-in for the engine's physics (Physics, colliders, Ray, RaycastHit, Collision2D, Cloth) and
// LayerMask. Nothing is simulated and no collision message is ever sent. Collider bounds are real
// boxes from the transform, and Physics.Raycast really tests the ray against the enabled
// BoxColliders of the active objects (but for the Ignore Raycast layer); the nearest hit wins.
// Physics.CheckBox and CheckSphere really test the shape for overlap with the enabled box and
// sphere colliders of the active objects on the mask's layers.
using System.Linq;

namespace UnityEngine
{
    // A set of layers as bits. The layers are the engine's built-in ones and the user layers the
    // project's settings name.
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Arrows", "Eop", "GhostBrick", "Avatar", "AvatarPicker", "Snapshot" };
        int mask;

        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int bits) => new LayerMask { mask = bits };
        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
    }

    public struct Ray
    {
        internal readonly Vector3 origin, direction;

        internal Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider.transform;
        internal float distance;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // An axis-aligned box around the collider's shape, in world space.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The point of the shape nearest to p (p itself when inside), in world space.
        internal virtual Vector3 ClosestPoint(Vector3 p) => transform.position;

        // Whether the shape overlaps a world box given by its center, half extents and rotation.
        internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion rotation) =>
            Physics.BoxContains(center, halfExtents, rotation, transform.position);

        internal static Vector3 ClosestPointOnBox(Vector3 center, Vector3 halfExtents, Quaternion rotation, Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - center);
            local = new Vector3(Mathf.Clamp(local.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(local.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(local.z, -halfExtents.z, halfExtents.z));
            return center + rotation * local;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 HalfExtents => Vector3.Scale(size * 0.5f, transform.lossyScale);

        public override Bounds bounds => transform.TransformBounds(new Bounds(Vector3.zero, size));

        internal override Vector3 ClosestPoint(Vector3 p) => ClosestPointOnBox(transform.position, HalfExtents, transform.rotation, p);

        // Separating axis test of two oriented boxes: the three axes of each and their nine cross
        // products.
        internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            Quaternion r = transform.rotation;
            Vector3 e = HalfExtents, d = transform.position - center;
            Vector3[] a = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            Vector3[] b = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            var axes = a.Concat(b).Concat(a.SelectMany(x => b.Select(y => Vector3.Cross(x, y))));
            foreach (Vector3 axis in axes.Where(x => x.sqrMagnitude > 1e-10f))
            {
                float ra = Mathf.Abs(Vector3.Dot(a[0], axis)) * halfExtents.x + Mathf.Abs(Vector3.Dot(a[1], axis)) * halfExtents.y + Mathf.Abs(Vector3.Dot(a[2], axis)) * halfExtents.z;
                float rb = Mathf.Abs(Vector3.Dot(b[0], axis)) * e.x + Mathf.Abs(Vector3.Dot(b[1], axis)) * e.y + Mathf.Abs(Vector3.Dot(b[2], axis)) * e.z;
                if (Mathf.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }

        // Slab test in the collider's own space; the distance is measured back in world space.
        internal bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyPoint3x4(ray.origin + ray.direction) - o;
            Vector3 min = size * -0.5f, max = size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Mathf.Abs(di) < 1e-8f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            if (near > far || far < 0f) return false;
            Vector3 point = transform.TransformPoint(o + d * Mathf.Max(near, 0f));
            hit = new RaycastHit { collider = this, distance = Vector3.Distance(ray.origin, point) };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override Vector3 ClosestPoint(Vector3 p) =>
            Vector3.Distance(p, WorldCenter) <= WorldRadius ? p : WorldCenter + (p - WorldCenter).normalized * WorldRadius;

        internal override bool OverlapsBox(Vector3 boxCenter, Vector3 halfExtents, Quaternion rotation) =>
            Vector3.Distance(ClosestPointOnBox(boxCenter, halfExtents, rotation, WorldCenter), WorldCenter) <= WorldRadius;
    }

    // Kept as values: the cloth colliders are never simulated.
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public struct ClothSphereColliderPair
    {
        public SphereCollider first { get; set; }
        public SphereCollider second { get; set; }

        public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; }
        public ClothSphereColliderPair[] sphereColliders { get; set; }
    }

    public class Collider2D : Behaviour
    {
        // An axis-aligned box around the collider's shape, in world space.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds => transform.TransformBounds(new Bounds(Vector3.zero, size), 4);
    }

    public class Collision2D { }

    public static class Physics
    {
        static System.Collections.Generic.IEnumerable<Collider> Colliders(int layerMask) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        internal static bool BoxContains(Vector3 center, Vector3 halfExtents, Quaternion rotation, Vector3 p) =>
            Vector3.Distance(Collider.ClosestPointOnBox(center, halfExtents, rotation, p), p) < 1e-5f;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            Colliders(layerMask).Any(c => c.OverlapsBox(center, halfExtents, orientation));

        public static bool CheckSphere(Vector3 position, float radius, int layerMask) =>
            Colliders(layerMask).Any(c => Vector3.Distance(c.ClosestPoint(position), position) <= radius);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, ~(1 << 2));

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (BoxCollider c in Colliders(layerMask).OfType<BoxCollider>())
                if (c.Raycast(ray, out RaycastHit h) && h.distance <= maxDistance && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
            return found;
        }
    }
}
