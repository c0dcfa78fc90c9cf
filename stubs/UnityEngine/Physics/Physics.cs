// Stand-in for the Unity engine (UnityEngine): Physics queries and RaycastHit. Nothing is simulated: the queries test the live scene's
// enabled colliders (of active objects, on the layers of the mask) with their real geometry, so a query in an empty scene hits nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            // Transforms are read as they are at the moment of the call, so a collider moved this
            // frame is found at its new place at once; with Unity's default of not syncing
            // transforms automatically, a query sees the move only after the next simulation step
            // or a call to SyncTransforms.
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.HasShape && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        // Every collider the swept sphere (radius 0: a ray) enters within maxDistance, nearest first.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f)
                return hits;
            direction = direction.normalized;
            foreach (var collider in Colliders(layerMask))
                if (collider.Sweep(origin, direction, radius, out var distance, out var point, out var normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = point, normal = normal, distance = distance, collider = collider });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            var count = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return First(Cast(origin, direction, 0f, maxDistance, layerMask), out hitInfo);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            // Hits are copied nearest first here, but Unity makes no promise about the order of
            // the filled array, so code that depends on this order will behave differently in
            // Unity.
            return Fill(Cast(origin, direction, 0f, maxDistance, layerMask), results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
        {
            return Linecast(start, end, out _, layerMask);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers)
        {
            var line = end - start;
            return First(Cast(start, line, 0f, line.magnitude, layerMask), out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return First(Cast(origin, direction, radius, maxDistance, layerMask), out hitInfo);
        }

        // How far a sphere can go down, up to maxDistance, before it touches a collider other than the one left out (a character controller falling).
        internal static float DistanceBelow(Vector3 position, float radius, float maxDistance, Collider except)
        {
            var hit = Cast(position, Vector3.down, radius, maxDistance, AllLayers).FirstOrDefault(h => !Own(h.collider, except));
            return hit.collider != null ? hit.distance : maxDistance;
        }

        // The colliders touching the solid sphere, leaving out one collider (a character controller testing its own ground).
        internal static Collider[] Overlapping(Vector3 position, float radius, int layerMask, Collider except)
        {
            return Colliders(layerMask)
                .Where(c => !Own(c, except) && (c.ClosestPointOnShape(position) - position).sqrMagnitude <= radius * radius)
                .ToArray();
        }

        // The collider left out, or one on its object's children (they move with it: a character's hit collider).
        private static bool Own(Collider collider, Collider except)
        {
            for (var t = collider.transform; except != null && t != null; t = t.parent)
                if (t == except.transform)
                    return true;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            return Overlapping(position, radius, layerMask, null);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers)
        {
            var found = Overlapping(position, radius, layerMask, null);
            var count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers)
        {
            var inverse = Quaternion.Inverse(orientation);
            var half = Shapes.Abs(halfExtents);
            System.Func<Vector3, Vector3> closestOnBox = p => center + orientation * Shapes.ClampToBox(inverse * (p - center), half);
            return Colliders(layerMask).Any(c => Shapes.Overlap(closestOnBox, c.ClosestPointOnShape, center));
        }

        // Held only: nothing is simulated, and in Unity too the queries are not affected by it.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var pair = collider1.GetInstanceID() < collider2.GetInstanceID() ? (collider1, collider2) : (collider2, collider1);
            if (ignore)
                ignoredPairs.Add(pair);
            else
                ignoredPairs.Remove(pair);
        }
    }
}
