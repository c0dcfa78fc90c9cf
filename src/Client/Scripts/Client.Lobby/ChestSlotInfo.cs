/*
 * Describes one chest slot: the chest in it, when its timer ends, and how much opening it early
 * costs.
 */
using UnityEngine;
using System;

namespace Client.Lobby
{
    public struct ChestSlotInfo
    {
        public int SlotNum { get; set; }

        public ChestInfo chest;

        public DateTime endTime;

        /// <summary>
        /// A slot counts as empty when its chest has no name.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(chest.name); } }

        const float freeTime = 300;    // 5 minutes

        public float GetTimeLeft()
        {
            float seconds = (float)(endTime - DateTime.UtcNow).TotalSeconds;
            if (seconds < 0)
            {
                return 0;
            }
            return seconds;
        }

        public int GetCrackingCost()
        {
            // Below freeTime the cost is nothing. Otherwise the time is capped at the chest's
            // cracking time and charged 0.14 per minute, rounded up: 600 s gives 1.4, so 2; 3600 s
            // gives 8.4, so 9.
            float seconds = GetTimeLeft();
            if (seconds < freeTime)
            {
                seconds = 0;
            }
            else if (seconds > chest.crackingTime)
            {
                seconds = chest.crackingTime;
            }

            return Mathf.CeilToInt(seconds / 60.0f * (1f / 100f * 14f));
        }
    }
}
