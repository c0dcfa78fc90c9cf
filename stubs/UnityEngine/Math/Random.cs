// Stand-in for the Unity engine (UnityEngine): Random, real math.
using System;

namespace UnityEngine
{
    // Xorshift128 generator seeded like Unity's; the same seed gives the same sequence.
    public static class Random
    {
        /// <summary>
        /// The lock lets any thread draw numbers in this stub, unlike Unity, whose Random may be
        /// called only from the main thread.
        /// </summary>
        private static readonly object sync = new object();
        private static uint s0, s1, s2, s3;

        static Random()
        {
            InitState(System.Random.Shared.Next());
        }

        public static void InitState(int seed)
        {
            lock (sync)
            {
                s0 = (uint)seed;
                s1 = s0 * 1812433253u + 1u;
                s2 = s1 * 1812433253u + 1u;
                s3 = s2 * 1812433253u + 1u;
            }
        }

        private static uint Next()
        {
            lock (sync)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // Uniform in [0, 1], both ends inclusive.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return (1f - t) * minInclusive + t * maxInclusive;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint dif = (uint)(maxExclusive - minInclusive);
                return unchecked(minInclusive + (int)(Next() % dif));
            }
            if (minInclusive > maxExclusive)
            {
                uint dif = (uint)(minInclusive - maxExclusive);
                return unchecked(minInclusive - (int)(Next() % dif));
            }
            return minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float theta = Range(0f, 2f * Mathf.PI);
                float radius = MathF.Sqrt(value);
                return new Vector2(radius * MathF.Cos(theta), radius * MathF.Sin(theta));
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = MathF.Sqrt(Math.Max(0f, 1f - z * z));
                Vector3 dir = new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
                return dir * MathF.Cbrt(value);
            }
        }
    }
}
