/*
 * Wraps a two-word generator state in an instance that can be seeded from a string of hex digits
 * and then drawn from for integers, floats and raw 64-bit values. SetSeed packs up to 16
 * characters into a 64-bit seed, expands it into the two state words and keeps the packed value
 * for GetSeed. Every draw goes through the static methods, which read and rewrite the state by
 * reference. The sequence therefore depends only on the seed and on the number and order of calls.
 */
using UnityEngine;

namespace Client.Game
{
    public class RandomGenerator
    {
        RNGState state;
        ulong initialSeed;

        /// <summary>
        /// Maps a lowercase hex digit to its value: '7' gives 7, and 'f' gives 10 plus its offset
        /// from 'a', so 15.
        /// </summary>
        ulong Get4BitCode(char c)
        {
            if(c<'a')
                return (ulong)(c - '0');
            else
                return (ulong)(c - 'a') + 10;
        }

        public void SetSeed(string seedString)
        {
            ulong seed = 0;
            int seedStringLength = Mathf.Min(16, seedString.Length);
            for (int i = 0; i < seedStringLength; ++i)
            {
                // Character i fills bits 4i to 4i+3, so the first character is the lowest nibble;
                // for example, "a1" gives 10 | (1 << 4) = 26.
                seed |= Get4BitCode(seedString[i]) << 4*i;
            }

            RandomXoroshiro.Seed(ref state, seed);
            initialSeed = seed;
        }

        public ulong GetSeed()
        {
            return initialSeed;
        }

        public int NextInt(int min, int max)
        {
            // The result lies in [min, max), with max exclusive, and max must exceed min because a
            // zero range becomes a modulo by zero.
            return min + RandomXoroshiro.NextInt(ref state, max-min);
        }

        public float NextFloat()
        {
            return RandomXoroshiro.NextFloat(ref state);
        }

        public float NextFloat(float min, float max)
        {
            return min + RandomXoroshiro.NextFloat(ref state) * (max - min);
        }

        public ulong NextUlong()
        {
            return RandomXoroshiro.Next(ref state);
        }
    }

    public static class RandomXoroshiro
    {

        public static void Seed(ref RNGState state, ulong seed)
        {
            SetStateNum(ref state.s0, ref seed);
            SetStateNum(ref state.s1, ref seed);
        }

        static void SetStateNum(ref ulong stateVal, ref ulong seed)
        {
            // Each call advances the caller's seed by a fixed increment through the ref parameter
            // before mixing, so the second call in Seed produces a different state word.
            ulong z = (seed += 0x9E3779B97F4A7C15);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            stateVal = z ^ (z >> 31);
        }

        static ulong Rotl(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }

        public static ulong Next(ref RNGState state)
        {
            ulong s0 = state.s0;
            ulong s1 = state.s1;
            // The output is the sum of the two words as they were before this step updates them.
            var result = s0 + s1;

            s1 ^= s0;
            state.s0 = Rotl(s0, 55) ^ s1 ^ (s1 << 14);
            state.s1 = Rotl(s1, 36);

            return result;
        }

        public static int NextInt(ref RNGState state)
        {
            // Keeping only the low 31 bits makes the result non-negative.
            return (int)(Next(ref state) & 0x7FFFFFFF);
        }

        public static int NextInt(ref RNGState state, int maxValue)
        {
            // maxValue must be positive, and the result is 0 to maxValue-1.
            return (int)Next(ref state, (ulong)maxValue);
        }

        public static ulong Next(ref RNGState state, ulong min, ulong max)
        {
            return min + (Next(ref state) % (max - min));
        }

        public static ulong Next(ref RNGState state, ulong max)
        {
            return Next(ref state) % max;
        }

        public static float NextFloat(ref RNGState state)
        {
            // Dividing by the largest ulong gives a value from 0 to 1 inclusive, and rounding to
            // float can produce exactly 1 even when the raw value is below the maximum.
            return (float)Next(ref state) / ulong.MaxValue;
        }
    }
}
