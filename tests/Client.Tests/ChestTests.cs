/*
 * Checks which chest slot ChestSlotsInfo reports as active and as the last one involved, and the
 * cost ChestSlotInfo asks to open a chest now. Slot makes a filled slot with a 3600-second
 * cracking time that ends hoursLeft from now. A slot with only SlotNum set is passed over.
 */
using System;
using Client.Lobby;
using Xunit;

namespace Client.Tests
{
    public class ChestTests
    {
        static ChestSlotInfo Slot(int num, double hoursLeft)
        {
            return new ChestSlotInfo
            {
                SlotNum = num,
                chest = new ChestInfo { name = "chest" + num, crackingTime = 3600 },
                endTime = DateTime.UtcNow.AddHours(hoursLeft)
            };
        }

        [Fact]
        public void ActiveIsTheSoonestFilledSlotAndLastInvolvedTheLatest()
        {
            var slots = new ChestSlotsInfo();
            slots.Slots = new[] { new ChestSlotInfo { SlotNum = 0 }, Slot(1, 2), Slot(2, 1), Slot(3, 3) };
            // Active is the filled slot ending soonest, slot 2 at one hour. The last one involved
            // ends latest, slot 3 at three hours.
            Assert.Equal(2, slots.GetActive().SlotNum);
            Assert.Equal(3, slots.GetLastOneInvolved().SlotNum);

            // Empty slots are skipped wherever they sit in the array.
            slots.Slots = new[] { Slot(0, 2), Slot(1, 1), new ChestSlotInfo { SlotNum = 2 }, new ChestSlotInfo { SlotNum = 3 } };
            Assert.Equal(1, slots.GetActive().SlotNum);
            Assert.Equal(0, slots.GetLastOneInvolved().SlotNum);
        }

        [Fact]
        public void NoChestsGiveAnEmptySlot()
        {
            var slots = new ChestSlotsInfo();
            Assert.True(slots.GetActive().IsEmpty);
            Assert.True(slots.GetLastOneInvolved().IsEmpty);
        }

        [Theory]
        [InlineData(-60, 0)]     // already open
        [InlineData(200, 0)]     // the last five minutes are free
        [InlineData(1000, 3)]    // 14 gold an hour, rounded up
        [InlineData(36000, 9)]   // never more than the chest's cracking time
        public void CrackingCostFollowsTheTimeLeft(int secondsLeft, int cost)
        {
            var slot = Slot(0, 0);
            // The end is set again from now just before the cost is read, so each case's seconds
            // are what is left.
            slot.endTime = DateTime.UtcNow.AddSeconds(secondsLeft);
            Assert.Equal(cost, slot.GetCrackingCost());
        }
    }
}
