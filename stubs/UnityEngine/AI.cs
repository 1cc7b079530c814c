/*
 * Stand-in for Unity's navigation (UnityEngine.AI): a build is done at once and keeps the walls of
 * its sources, sampling answers the point asked, a path is straight and complete unless a wall of
 * the added navigation data stands across it, and a NavMeshAgent walks its transform straight
 * toward its destination at its speed each frame.
 */
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh }
    public enum NavMeshObstacleShape { Capsule }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public int area { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        /// <summary>The steep triangles of the sources, three world points each.</summary>
        private readonly List<Vector3> _walls = new List<Vector3>();
        private float _climb;

        public NavMeshData(int agentTypeID) { }

        internal void Bake(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources)
        {
            _walls.Clear();
            _climb = settings.agentClimb;
            foreach (NavMeshBuildSource s in sources)
            {
                if (!(s.sourceObject is Mesh mesh)) continue;
                Vector3[] v = mesh.vertices;
                int[] t = mesh.triangles;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = s.transform.MultiplyPoint3x4(v[t[i]]), b = s.transform.MultiplyPoint3x4(v[t[i + 1]]), c = s.transform.MultiplyPoint3x4(v[t[i + 2]]);
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    if (Mathf.Abs(n.y) < 0.7f * n.magnitude) { _walls.Add(a); _walls.Add(b); _walls.Add(c); }
                }
            }
        }

        /// <summary>Whether a wall crosses the straight way from a to b, above what an agent climbs.</summary>
        internal bool Blocks(Vector3 a, Vector3 b)
        {
            Vector3 lift = Vector3.up * (_climb + 0.1f), from = a + lift, d = b - a;
            for (int i = 0; i < _walls.Count; i += 3)
                if (Physics.TriangleHit(from, d, _walls[i], _walls[i + 1], _walls[i + 2]) <= 1f) return true;
            return false;
        }
    }

    public struct NavMeshDataInstance
    {
        public bool valid { get; internal set; }
        internal NavMeshData Data;
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            return new NavMeshBuildSettings { agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.4f };
        }

        private static readonly List<NavMeshData> Added = new List<NavMeshData>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            Added.Add(navMeshData);
            return new NavMeshDataInstance { valid = true, Data = navMeshData };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) { Added.Remove(handle.Data); }

        /// <summary>
        /// Unlike Unity, which looks for the nearest NavMesh point within maxDistance and can fail,
        /// this stub always succeeds and returns the point it was given, ignoring maxDistance and
        /// areaMask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        /// <summary>
        /// Unity walks the baked mesh and fills in corners; this stub always returns true, ignores
        /// areaMask, and only marks the path partial when a baked wall crosses the straight line.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = Added.Exists(d => d.Blocks(sourcePosition, targetPosition)) ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public static class NavMeshBuilder
    {
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(0);
            data.Bake(buildSettings, sources);
            return data;
        }

        /// <summary>
        /// Unity bakes across later frames; this stub bakes right away and returns an operation
        /// that is already done.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Bake(buildSettings, sources);
            return new AsyncOperation { Done = true };
        }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3? _destination;

        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; set; }

        /// <summary>
        /// Unity reports whether the agent is actually placed on a NavMesh; this stub only checks
        /// that the agent is enabled and its object active.
        /// </summary>
        public bool isOnNavMesh { get { return enabled && gameObject.activeInHierarchy; } }
        public bool pathPending { get { return false; } }
        public bool hasPath { get { return _destination.HasValue; } }
        public Vector3 steeringTarget { get { return _destination ?? transform.position; } }
        public float remainingDistance { get { return _destination.HasValue ? Vector3.Distance(transform.position, _destination.Value) : 0f; } }
        public Vector3 nextPosition { get { return transform.position; } set { transform.position = value; } }

        public bool SetDestination(Vector3 target) { _destination = target; return true; }

        /// <summary>
        /// Unity's Warp fails off the NavMesh; this stub always moves the agent and returns true.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _destination = null;
            velocity = Vector3.zero;
            return true;
        }

        /// <summary>Every enabled agent takes its step of the frame.</summary>
        internal static void StepAll(float dt)
        {
            foreach (NavMeshAgent a in Object.FindObjectsOfType<NavMeshAgent>())
            {
                if (!a.enabled || !a._destination.HasValue) continue;
                Vector3 to = a._destination.Value - a.transform.position;
                if (a.isStopped || to.magnitude <= Mathf.Max(a.stoppingDistance, 0.01f)) { a.velocity = Vector3.zero; continue; }
                // Unlike Unity's agents, these ignore acceleration, angularSpeed, avoidance and
                // the mesh itself; they go straight at full speed.
                float step = Mathf.Min(a.speed * dt, to.magnitude);
                a.velocity = to.normalized * a.speed;
                a.transform.position = a.transform.position + to.normalized * step;
                if (a.updateRotation && (to.x != 0f || to.z != 0f)) a.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
            }
        }
    }
}
