/*
 * Holds a profile's level, experience and the levels whose rewards can be claimed.
 * IsRewardAvailable scans that list linearly and treats an unset list as empty.
 */
using UnityEngine;

namespace Client.Lobby.CharLevel
{
    public struct ProfileLevelInfo
    {
        public int level;
        public int experience;
        public int[] availableLevelRewards;
        public float version;

        public bool IsRewardAvailable(int level)
        {
            if (availableLevelRewards == null)
            {
                return false;
            }

            foreach (var avLevel in availableLevelRewards)
            {
                if (avLevel == level)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
