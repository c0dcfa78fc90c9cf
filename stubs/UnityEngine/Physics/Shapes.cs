// Stand-in for the Unity engine (UnityEngine): the geometry behind the physics queries (ray and sphere sweeps, closest points).
namespace UnityEngine
{
    internal static class Shapes
    {
        // Entry distance of a ray (unit direction) into a solid sphere; -1 when it misses or starts inside.
        internal static float RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius)
        {
            var m = origin - center;
            var b = Vector3.Dot(m, direction);
            var c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f || b > 0f)
                return -1f;
            var disc = b * b - c;
            return disc < 0f ? -1f : -b - Mathf.Sqrt(disc);
        }

        // Entry distance of a ray into a solid capsule around the segment a-b; -1 when it misses or starts inside.
        internal static float RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius)
        {
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude <= radius * radius)
                return -1f;
            var best = Min(RaySphere(origin, direction, a, radius), RaySphere(origin, direction, b, radius));
            var axis = b - a;
            var length = axis.magnitude;
            if (length < 1e-6f)
                return best;
            axis /= length;
            var oa = origin - a;
            var dPerp = direction - axis * Vector3.Dot(direction, axis);
            var oPerp = oa - axis * Vector3.Dot(oa, axis);
            var qa = Vector3.Dot(dPerp, dPerp);
            if (qa < 1e-12f)
                return best;
            var qb = Vector3.Dot(oPerp, dPerp);
            var disc = qb * qb - qa * (Vector3.Dot(oPerp, oPerp) - radius * radius);
            if (disc < 0f)
                return best;
            var t = (-qb - Mathf.Sqrt(disc)) / qa;
            var along = Vector3.Dot(oa + direction * t, axis);
            return t >= 0f && along >= 0f && along <= length ? Min(best, t) : best;
        }

        // Entry distance of a ray into the axis-aligned box [min, max]; -1 when it misses or starts inside.
        internal static float RayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            if (!Slab(origin.x, direction.x, min.x, max.x, ref near, ref far)
                || !Slab(origin.y, direction.y, min.y, max.y, ref near, ref far)
                || !Slab(origin.z, direction.z, min.z, max.z, ref near, ref far))
                return -1f;
            return near >= 0f ? near : -1f;
        }

        private static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (Mathf.Abs(d) < 1e-9f)
                return o >= min && o <= max;
            var t1 = (min - o) / d;
            var t2 = (max - o) / d;
            near = Mathf.Max(near, Mathf.Min(t1, t2));
            far = Mathf.Min(far, Mathf.Max(t1, t2));
            return near <= far;
        }

        // Entry distance of a ray into the box [-half, half] grown by radius (rounded edges and corners); -1 when it misses or starts inside.
        internal static float RayRoundedBox(Vector3 origin, Vector3 direction, Vector3 half, float radius)
        {
            if (radius <= 0f)
                return RayBox(origin, direction, -half, half);
            if ((origin - ClampToBox(origin, half)).sqrMagnitude <= radius * radius)
                return -1f;
            var best = -1f;
            var grown = new[] { new Vector3(radius, 0f, 0f), new Vector3(0f, radius, 0f), new Vector3(0f, 0f, radius) };
            foreach (var g in grown)
                best = Min(best, RayBox(origin, direction, -half - g, half + g));
            for (var sx = -1; sx <= 1; sx += 2)
            {
                for (var sy = -1; sy <= 1; sy += 2)
                {
                    best = Min(best, RayCapsule(origin, direction, new Vector3(-half.x, sx * half.y, sy * half.z), new Vector3(half.x, sx * half.y, sy * half.z), radius));
                    best = Min(best, RayCapsule(origin, direction, new Vector3(sx * half.x, -half.y, sy * half.z), new Vector3(sx * half.x, half.y, sy * half.z), radius));
                    best = Min(best, RayCapsule(origin, direction, new Vector3(sx * half.x, sy * half.y, -half.z), new Vector3(sx * half.x, sy * half.y, half.z), radius));
                }
            }
            return best;
        }

        // Outward normal of the box [-half, half] at a point on (or near) its surface.
        internal static Vector3 BoxNormal(Vector3 p, Vector3 half)
        {
            float dx = Mathf.Abs(p.x) - half.x, dy = Mathf.Abs(p.y) - half.y, dz = Mathf.Abs(p.z) - half.z;
            if (dx >= dy && dx >= dz)
                return new Vector3(Mathf.Sign(p.x), 0f, 0f);
            return dy >= dz ? new Vector3(0f, Mathf.Sign(p.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(p.z));
        }

        internal static Vector3 ClampToBox(Vector3 p, Vector3 half)
        {
            return new Vector3(Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y), Mathf.Clamp(p.z, -half.z, half.z));
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var lengthSq = ab.sqrMagnitude;
            return lengthSq < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSq);
        }

        // Closest point of a solid sphere to p (p itself when inside).
        internal static Vector3 ClosestOnSphere(Vector3 p, Vector3 center, float radius)
        {
            var offset = p - center;
            return offset.sqrMagnitude <= radius * radius ? p : center + offset.normalized * radius;
        }

        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        internal static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        // Whether two convex solids touch, by alternating projections between their closest-point functions.
        internal static bool Overlap(System.Func<Vector3, Vector3> closestA, System.Func<Vector3, Vector3> closestB, Vector3 start)
        {
            var a = start;
            for (var i = 0; i < 64; i++)
            {
                var b = closestB(a);
                var next = closestA(b);
                if ((next - b).sqrMagnitude < 1e-8f)
                    return true;
                if ((next - a).sqrMagnitude < 1e-12f)
                    return false;
                a = next;
            }
            return false;
        }

        private static float Min(float a, float b)
        {
            if (a < 0f)
                return b;
            return b < 0f ? a : Mathf.Min(a, b);
        }
    }
}
