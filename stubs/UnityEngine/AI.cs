/*
 * Stand-in for Unity's navigation (UnityEngine.AI): a build is done at once, sampling answers the
 * point asked, a path is straight and complete, and a NavMeshAgent walks its transform straight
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
        public NavMeshData(int agentTypeID) { }
    }

    public struct NavMeshDataInstance
    {
        public bool valid { get; internal set; }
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

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) { return new NavMeshDataInstance { valid = true }; }
        public static void RemoveNavMeshData(NavMeshDataInstance handle) { }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public static class NavMeshBuilder
    {
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            return new NavMeshData(0);
        }

        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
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

        public bool isOnNavMesh { get { return enabled && gameObject.activeInHierarchy; } }
        public bool pathPending { get { return false; } }
        public bool hasPath { get { return _destination.HasValue; } }
        public Vector3 steeringTarget { get { return _destination ?? transform.position; } }
        public float remainingDistance { get { return _destination.HasValue ? Vector3.Distance(transform.position, _destination.Value) : 0f; } }
        public Vector3 nextPosition { get { return transform.position; } set { transform.position = value; } }

        public bool SetDestination(Vector3 target) { _destination = target; return true; }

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
                float step = Mathf.Min(a.speed * dt, to.magnitude);
                a.velocity = to.normalized * a.speed;
                a.transform.position = a.transform.position + to.normalized * step;
                if (a.updateRotation && (to.x != 0f || to.z != 0f)) a.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
            }
        }
    }
}
