// Stand-in for the Unity engine (UnityEngine.AI): NavMeshAgent, NavMeshPath and OffMeshLinkData. There is no navmesh: every place is
// on it, a path is the straight line to its end, and the agent's Update moves it along that line at its speed.
namespace UnityEngine.AI
{
    public sealed class NavMeshPath
    {
        internal Vector3[] corners = new Vector3[0];
    }

    public struct OffMeshLinkData
    {
        public Vector3 endPos { get; internal set; }
    }

    // A MonoBehaviour (a Behaviour in Unity) so that the player loop calls its Update.
    public class NavMeshAgent : MonoBehaviour
    {
        private Vector3 simulatedPosition;
        private bool hasPath;
        private Vector3 target;
        private bool updatePositionValue = true;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>
        /// In this stub it is true whenever the agent is active and enabled, wherever it stands;
        /// Unity checks that it is on a baked navmesh.
        /// </summary>
        public bool isOnNavMesh { get { return isActiveAndEnabled; } }
        /// <summary>
        /// Always false in this stub, and CompleteOffMeshLink does nothing; Unity reports and
        /// finishes real links.
        /// </summary>
        public bool isOnOffMeshLink { get { return false; } }
        public OffMeshLinkData currentOffMeshLinkData { get { return default(OffMeshLinkData); } }
        public Vector3 pathEndPosition { get { return hasPath ? target : nextPosition; } }

        // Turned on again, it brings the transform to the agent's position, as in Unity.
        public bool updatePosition
        {
            get { return updatePositionValue; }
            set
            {
                if (value == updatePositionValue)
                    return;
                if (value)
                    transform.position = simulatedPosition;
                else
                    simulatedPosition = transform.position;
                updatePositionValue = value;
            }
        }

        public Vector3 nextPosition
        {
            get { return updatePosition ? transform.position : simulatedPosition; }
            set
            {
                simulatedPosition = value;
                if (updatePosition)
                    transform.position = value;
            }
        }

        private void OnEnable()
        {
            simulatedPosition = transform.position;
        }

        private void OnDisable()
        {
            ResetPath();
        }

        public bool SetDestination(Vector3 destination)
        {
            if (!isOnNavMesh)
                return false;
            target = destination;
            hasPath = true;
            return true;
        }

        /// <summary>
        /// In this stub the path is always the straight pair from the agent to the target and
        /// always succeeds; Unity routes over the navmesh and can fail.
        /// </summary>
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.corners = new[] { nextPosition, targetPosition };
            return true;
        }

        public bool SetPath(NavMeshPath path)
        {
            return path.corners.Length > 0 && SetDestination(path.corners[path.corners.Length - 1]);
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public void Move(Vector3 offset)
        {
            nextPosition += offset;
        }

        public void CompleteOffMeshLink()
        {
        }

        private void Update()
        {
            if (!hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            var from = nextPosition;
            var toTarget = target - from;
            if (toTarget.magnitude <= Mathf.Max(stoppingDistance, 1e-4f))
            {
                velocity = Vector3.zero;
                return;
            }
            velocity = toTarget.normalized * speed;
            nextPosition = Vector3.MoveTowards(from, target, Mathf.Min(speed * Time.deltaTime, toTarget.magnitude - stoppingDistance));
            var flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
