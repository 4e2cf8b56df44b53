// Stand-in for the engine's physics (Physics, colliders, Ray, RaycastHit, Collision2D) and LayerMask.
// Nothing is simulated and no collision message is ever sent. Collider bounds are real boxes from
// the transform, and Physics.Raycast really tests the ray against the enabled BoxColliders of the
// active objects (but for the Ignore Raycast layer); the nearest hit wins.
using System.Linq;

namespace UnityEngine
{
    // A set of layers as bits. The layers are the engine's built-in ones and the user layers the
    // project's settings name.
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Arrows", "Eop", "GhostBrick" };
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
        internal float distance;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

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

    public class Collider2D : Behaviour
    {
        // An axis-aligned box around the collider's shape, in world space.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.position, Vector3.zero);
                for (int i = 0; i < 4; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector2(size.x * ((i & 1) - 0.5f), size.y * ((i >> 1) - 0.5f))));
                return b;
            }
        }
    }

    public class Collision2D { }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>().Where(c => c.enabled && c.gameObject.layer != 2))
                if (c.Raycast(ray, out RaycastHit h) && (!found || h.distance < hitInfo.distance)) { hitInfo = h; found = true; }
            return found;
        }
    }
}
