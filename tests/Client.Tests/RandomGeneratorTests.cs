using System.Collections.Generic;
using Client.Game;
using Xunit;

namespace Client.Tests
{
    public class RandomGeneratorTests
    {
        /// <summary>
        /// Ten values from a fresh generator, so two sequences compare element by element.
        /// </summary>
        static List<ulong> Sequence(string seed)
        {
            var random = new RandomGenerator();
            random.SetSeed(seed);
            var values = new List<ulong>();
            for (int i = 0; i < 10; i++)
                values.Add(random.NextUlong());
            return values;
        }

        [Fact]
        public void SameSeedGivesTheSameSequence()
        {
            Assert.Equal(Sequence("5be0a4c1d2"), Sequence("5be0a4c1d2"));
            // Seeds differing only in the last hex digit must give different sequences.
            Assert.NotEqual(Sequence("5be0a4c1d2"), Sequence("5be0a4c1d3"));
        }

        [Fact]
        public void SeedZeroFollowsReferenceSplitMix64AndXoroshiro128Plus()
        {
            var state = new RNGState();
            // A fixed expected state and first three outputs; any change to the seeding or the
            // step shows here.
            RandomXoroshiro.Seed(ref state, 0);
            Assert.Equal(0xe220a8397b1dcdafUL, state.s0);
            Assert.Equal(0x6e789e6aa1b965f4UL, state.s1);
            Assert.Equal(0x509946a41cd733a3UL, RandomXoroshiro.Next(ref state));
            Assert.Equal(0x00885667b1934bfaUL, RandomXoroshiro.Next(ref state));
            Assert.Equal(0x1061f9ad258fd5d5UL, RandomXoroshiro.Next(ref state));
        }

        [Theory]
        [InlineData("1f", 0xf1UL)]                                   // hex digits, the first one lowest
        [InlineData("0123456789abcdef0", 0xfedcba9876543210UL)]      // only the first 16 count
        public void SetSeedReadsTheMatchIdAsHexDigits(string seed, ulong expected)
        {
            var random = new RandomGenerator();
            random.SetSeed(seed);
            // Hex digits fill the seed from the lowest nibble up: "1f" gives 0xf1. The 17th digit
            // is dropped because 16 digits fill 64 bits.
            Assert.Equal(expected, random.GetSeed());
        }

        [Fact]
        public void NextIntAndNextFloatStayInTheirRanges()
        {
            var random = new RandomGenerator();
            random.SetSeed("c0ffee");
            var seen = new HashSet<int>();
            for (int i = 0; i < 2000; i++)
            {
                // The upper bound is exclusive: -3 and 4 give the seven values -3 to 3, and 2000
                // draws must hit all of them.
                int value = random.NextInt(-3, 4);
                Assert.InRange(value, -3, 3);
                seen.Add(value);
                Assert.InRange(random.NextFloat(2f, 5f), 2f, 5f);
            }
            Assert.Equal(7, seen.Count);
        }

        [Fact]
        public void BotNameFollowsItsSeed()
        {
            string name = RandomUserGenerator.GenerateRandomUserName(42);
            Assert.Equal(name, RandomUserGenerator.GenerateRandomUserName(42));
            Assert.StartsWith("Guest", name);
            // "Guest" is five characters, so the rest is the number, 1000 to 8999.
            Assert.InRange(int.Parse(name.Substring(5)), 1000, 8999);
            Assert.Equal(RandomUserGenerator.GenerateRandomUser(7).firstName, RandomUserGenerator.GenerateRandomUser(7).firstName);
        }
    }
}
