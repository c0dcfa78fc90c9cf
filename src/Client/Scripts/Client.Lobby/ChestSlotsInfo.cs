/*
 * Holds a fixed number of chest slots and picks, among those holding a chest, the one whose timer
 * ends first or last.
 */
using UnityEngine;

namespace Client.Lobby
{
    public class ChestSlotsInfo
    {
        const int maxSlotsCount = 4;
        public ChestSlotInfo[] Slots { get; set; } = new ChestSlotInfo[maxSlotsCount];

        public ChestSlotInfo GetActive()
        {
            // Slot 0 is the starting candidate, so Slots needs at least one entry, and if every
            // slot is empty the empty slot 0 is returned. A filled slot replaces an empty
            // candidate. Among filled slots the earliest endTime wins, and ties keep the lower
            // index.
            ChestSlotInfo activeSlot = Slots[0];

            for (int i = 1; i < Slots.Length; i++)
            {
                ChestSlotInfo info = Slots[i];
                if (!info.IsEmpty)
                {
                    if (activeSlot.IsEmpty || info.endTime < activeSlot.endTime)
                    {
                        activeSlot = info;
                    }
                }
            }

            return activeSlot;
        }

        public ChestSlotInfo GetLastOneInvolved()
        {
            // Same scan as GetActive, but the latest endTime wins.
            ChestSlotInfo activeSlot = Slots[0];

            for (int i = 1; i < Slots.Length; i++)
            {
                ChestSlotInfo info = Slots[i];
                if (!info.IsEmpty)
                {
                    if (activeSlot.IsEmpty || info.endTime > activeSlot.endTime)
                    {
                        activeSlot = info;
                    }
                }
            }

            return activeSlot;
        }
    }
}
