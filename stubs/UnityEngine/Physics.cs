/*
 * Stand-in for Unity's physics (colliders, Rigidbody, Physics queries): colliders and bodies keep
 * their settings and MovePosition moves the body's transform; nothing is simulated. The overlap
 * queries test the colliders' world boxes. The casts meet the triangles of mesh colliders (a
 * sphere's radius aside) and the world boxes of the other colliders, which they don't start in.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse }
    public enum RigidbodyInterpolation { None, Interpolate }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        internal virtual Bounds WorldBounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds WorldBounds
        {
            get { return Physics.WorldBox(transform, new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f))); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds
        {
            get { return sharedMesh == null ? base.WorldBounds : Physics.WorldBox(transform, sharedMesh.bounds); }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        /// <summary>
        /// The body jumps at once here, while in Unity MovePosition moves it during the next
        /// physics step, and with interpolation the transform follows smoothly.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        /// <summary>
        /// This does nothing in this stub, as no body sleeps, while Unity wakes a sleeping
        /// Rigidbody.
        /// </summary>
        public void WakeUp() { }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 away = position - explosionPosition;
            float falloff = 1f - Mathf.Clamp01(away.magnitude / Mathf.Max(0.001f, explosionRadius));
            // Here the push goes straight into velocity with a linear falloff, and both mode and
            // mass are ignored, while Unity applies it as a force through the physics step, so the
            // body's mass and the ForceMode change the result.
            velocity = velocity + (away.normalized + Vector3.up * upwardsModifier).normalized * (explosionForce * falloff);
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The world box around a local box under the transform.</summary>
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            return b;
        }

        private static List<Collider> Overlapping(Vector3 center, Vector3 half, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.WorldBounds;
                // Distance from the query's centre to the box, per axis, beyond the query's half size.
                Vector3 lo = b.min, hi = b.max;
                float dx = Mathf.Max(0f, Mathf.Max(lo.x - center.x, center.x - hi.x) - half.x);
                float dy = Mathf.Max(0f, Mathf.Max(lo.y - center.y, center.y - hi.y) - half.y);
                float dz = Mathf.Max(0f, Mathf.Max(lo.z - center.z, center.z - hi.z) - half.z);
                if (dx * dx + dy * dy + dz * dz <= radius * radius) found.Add(c);
            }
            return found;
        }

        /// <summary>
        /// The stub tests each collider's world box rather than its shape, and ignores the trigger
        /// option, while Unity tests the colliders' real shapes.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return Overlapping(position, Vector3.zero, radius, layerMask).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            // The orientation is ignored here, so the box stays aligned to the world axes, unlike
            // Unity, which rotates it.
            List<Collider> found = Overlapping(center, halfExtents, 0f, mask);
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        /// <summary>The colliders a ray, swollen to a sphere of the radius, meets within maxDistance.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.WorldBounds;
                b.Expand(Vector3.one * (radius * 2f));
                float t = BoxEntry(b, origin, d, c is MeshCollider);
                if (t <= maxDistance && c is MeshCollider mc) t = TriangleEntry(mc, origin, d, maxDistance);
                if (t <= maxDistance) hits.Add(new RaycastHit { collider = c, point = origin + d * t, distance = t });
            }
            return hits;
        }

        /// <summary>How far along the ray it enters the box (slabs: after the last entry, before the first exit); infinity for a miss or, unless inside counts, a start inside.</summary>
        private static float BoxEntry(Bounds b, Vector3 origin, Vector3 d, bool insideCounts)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                if (Mathf.Abs(v) < 1e-9f) { if (o < lo || o > hi) return float.PositiveInfinity; continue; }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            if (near > far || far < 0f || (near < 0f && !insideCounts)) return float.PositiveInfinity;
            return Mathf.Max(0f, near);
        }

        /// <summary>A mesh's triangles with their boxes (min and max corners), made again when its vertices change.</summary>
        private sealed class Triangles
        {
            internal Vector3[] Vertices;
            internal readonly List<int> Corners = new List<int>();
            internal readonly List<float> Boxes = new List<float>();
        }

        private static readonly ConditionalWeakTable<Mesh, Triangles> MeshTriangles = new ConditionalWeakTable<Mesh, Triangles>();

        /// <summary>How far along the ray, up to maxDistance, it meets the mesh's nearest triangle (Moller-Trumbore, in the mesh's space); infinity for none.</summary>
        private static float TriangleEntry(MeshCollider c, Vector3 origin, Vector3 d, float maxDistance)
        {
            Mesh mesh = c.sharedMesh;
            Triangles tris = MeshTriangles.GetOrCreateValue(mesh);
            Vector3[] v = mesh._vertices;
            if (tris.Vertices != v)
            {
                tris.Vertices = v;
                tris.Corners.Clear();
                tris.Boxes.Clear();
                foreach (int[] sub in mesh._indices)
                    for (int i = 0; i + 2 < sub.Length; i += 3)
                    {
                        var box = new Bounds(v[sub[i]], Vector3.zero);
                        box.Encapsulate(v[sub[i + 1]]);
                        box.Encapsulate(v[sub[i + 2]]);
                        tris.Corners.Add(sub[i]); tris.Corners.Add(sub[i + 1]); tris.Corners.Add(sub[i + 2]);
                        Vector3 bl = box.min, bh = box.max;
                        tris.Boxes.AddRange(new[] { bl.x, bl.y, bl.z, bh.x, bh.y, bh.z });
                    }
            }
            Vector3 o = c.transform.InverseTransformPoint(origin), dl = c.transform.InverseTransformPoint(origin + d) - o;
            var span = new Bounds(o, Vector3.zero);
            span.Encapsulate(o + dl * maxDistance);
            Vector3 lo = span.min, hi = span.max;
            float best = float.PositiveInfinity;
            List<float> b = tris.Boxes;
            for (int k = 0; k < tris.Corners.Count / 3; k++)
            {
                int j = 6 * k;
                if (b[j] > hi.x || b[j + 3] < lo.x || b[j + 1] > hi.y || b[j + 4] < lo.y || b[j + 2] > hi.z || b[j + 5] < lo.z) continue;
                best = Mathf.Min(best, TriangleHit(o, dl, v[tris.Corners[3 * k]], v[tris.Corners[3 * k + 1]], v[tris.Corners[3 * k + 2]]));
            }
            return best;
        }

        /// <summary>Where the line from o along d meets the triangle abc, in lengths of d from o (Moller-Trumbore); infinity behind o or for none.</summary>
        internal static float TriangleHit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return float.PositiveInfinity;
            Vector3 s = o - a, q = Vector3.Cross(s, e1);
            float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
            return u >= 0f && w >= 0f && u + w <= 1f && t >= 0f ? t : float.PositiveInfinity;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit();
            foreach (RaycastHit h in hits)
                if (hitInfo.collider == null || h.distance < hitInfo.distance) hitInfo = h;
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Nearest(Cast(origin, 0f, direction, maxDistance, layerMask), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Nearest(Cast(origin, radius, direction, maxDistance, layerMask), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask).ToArray();
        }
    }
}
