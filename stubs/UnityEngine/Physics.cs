/*
 * Stand-in for Unity's physics (colliders, Rigidbody, Physics queries): colliders and bodies keep
 * their settings and MovePosition moves the body's transform; nothing is simulated. The overlap
 * queries test the colliders' world boxes; the casts answer plainly with no hits.
 */
using System.Collections.Generic;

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

        public void MovePosition(Vector3 position) { transform.position = position; }
        public void WakeUp() { }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 away = position - explosionPosition;
            float falloff = 1f - Mathf.Clamp01(away.magnitude / Mathf.Max(0.001f, explosionRadius));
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

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            return Overlapping(position, Vector3.zero, radius, layerMask).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            List<Collider> found = Overlapping(center, halfExtents, 0f, mask);
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = new RaycastHit();
            return false;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return new RaycastHit[0];
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = new RaycastHit();
            return false;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return new RaycastHit[0];
        }
    }
}
