// Stand-in for the engine's physics and navigation (UnityEngine, UnityEngine.AI): colliders with
// world bounds, rays and linecasts against them, and an open, flat navmesh whose agents walk
// straight to their destination, stopping at an enabled obstacle's box.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // The world-space box around the collider.
        public Bounds bounds => transform.WorldBox(LocalCenter, LocalSize);
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Physics
    {
        // The nearest enabled collider on a layer in the mask that the ray enters; a ray starting
        // inside a collider does not hit it, as in the engine.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                // UseGlobal skips triggers here, whereas the engine defers to
                // Physics.queriesHitTriggers, which is true by default.
                if (!c.enabled || (c.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                // Rays test only the collider's world-space box, so a sphere or capsule can be hit
                // at its box corners rather than at its curved surface as in the engine.
                if (b.Contains(origin) || !b.IntersectRay(origin, dir, out float d) || d > best) continue;
                best = d;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * d, distance = d, collider = c };
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);
    }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        // The navmesh is open and flat: every point is on it and every path is straight.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // This always succeeds at the same point and ignores maxDistance and areaMask; the
            // engine returns false when no navmesh lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always the complete two-corner straight line, with obstacles and
            // areaMask left out, unlike the engine, which routes around them.
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; } = true;
        // The box it cuts out of the navmesh, in its own space (none until the host's part sizes it).
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        internal bool Blocks(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center;
            return enabled && Mathf.Abs(l.x) < size.x * 0.5f && Mathf.Abs(l.y) < size.y * 0.5f && Mathf.Abs(l.z) < size.z * 0.5f;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = -1;
        public Vector3 velocity { get; set; }
        public bool pathPending => false;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        bool hasPath;
        Vector3 target;

        public bool SetDestination(Vector3 target)
        {
            // This is always accepted, even for a disabled agent or one off the navmesh, where the
            // engine's SetDestination fails and returns false.
            this.target = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        // The navmesh is flat: the agent keeps its height and distances are on the flat.
        Vector3 Gap => new Vector3(target.x - transform.position.x, 0f, target.z - transform.position.z);
        public float remainingDistance => hasPath ? Gap.magnitude : 0f;
        public Vector3 desiredVelocity => hasPath && remainingDistance > stoppingDistance + 0.01f ? Gap.normalized * speed : Vector3.zero;

        // Walks straight toward the destination at its speed, turning to face its way when
        // updateRotation is on; it stands still rather than step into an obstacle.
        internal void Move(float dt)
        {
            // The agent reaches full speed at once: acceleration, autoBraking, radius and the
            // avoidance settings take no part in how it moves.
            Vector3 step = desiredVelocity * dt;
            float left = remainingDistance - stoppingDistance;
            if (step.magnitude > left) step = step.normalized * Mathf.Max(0f, left);
            velocity = dt > 0f ? step / dt : Vector3.zero;
            if (step.sqrMagnitude <= 0f) return;
            foreach (NavMeshObstacle o in Object.FindObjectsOfType<NavMeshObstacle>())
                if (o.Blocks(transform.position + step) && !o.Blocks(transform.position)) { velocity = Vector3.zero; return; }
            transform.position = transform.position + step;
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
