/*
 * Checks FastBag's growth, its swap-with-last removal and Clear. The tests read bag[i] past Count,
 * so they see freed places reset to null.
 */
using Client.Collections;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    public class FastBagTests
    {
        public FastBagTests()
        {
            Application.printLog = false;
        }

        [Fact]
        public void AddGrowsPastItsCapacityKeepingTheItems()
        {
            var bag = new FastBag<string>(2, "test");
            Assert.Equal(0, bag.Add("a"));
            Assert.Equal(1, bag.Add("b"));
            // Add gives the new item's index. The third item goes past the capacity of 2, and the
            // first ones stay put.
            Assert.Equal(2, bag.Add("c"));
            Assert.Equal(3, bag.Count);
            Assert.Equal("a", bag[0]);
            Assert.Equal("c", bag[2]);
        }

        [Fact]
        public void RemovingMovesTheLastItemIntoTheGap()
        {
            var bag = new FastBag<string>(4, "test");
            bag.Add("a");
            bag.Add("b");
            bag.Add("c");

            // From a, b, c, removing index 0 moves c into the gap and gives true.
            Assert.True(bag.TryReplaceByLastElement(0));
            Assert.Equal(2, bag.Count);
            Assert.Equal("c", bag[0]);
            Assert.Equal("b", bag[1]);
            Assert.Null(bag[2]); // the moved item's old place is released

            Assert.False(bag.TryReplaceByLastElement(1)); // the last one: nothing to move
            Assert.Equal(1, bag.Count);
            Assert.Null(bag[1]);

            Assert.False(bag.TryReplaceByLastElement(0)); // the only one
            Assert.Equal(0, bag.Count);
            Assert.Null(bag[0]);
        }

        [Theory]
        [InlineData(true, null)]
        [InlineData(false, "a")]
        public void ClearEmptiesTheBagAndReleasesValuesOnRequest(bool clearValues, string left)
        {
            var bag = new FastBag<string>(4, "test");
            bag.Add("a");
            // Clear(true) resets the stored values to null and Clear(false) leaves them; either
            // way the next Add goes to index 0.
            bag.Clear(clearValues);
            Assert.Equal(0, bag.Count);
            Assert.Equal(left, bag[0]);
            Assert.Equal(0, bag.Add("b"));
        }
    }
}
