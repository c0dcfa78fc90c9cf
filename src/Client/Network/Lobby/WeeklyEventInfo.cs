/*
 * Serializable record of a weekly event: id, end time, leaderboard names and weights, participants
 * and global scores, player count, reward tiers, reward flag.
 */
using Client.Lobby;

namespace Client.Network.Lobby
{
    [System.Serializable]
    public struct WeeklyEventInfo
    {
        public static string accessItemName = "weeklyEventAccess";

        public int id;
        public double endTime;
        public string[] leaderboardNames;
        public float[] leaderboardWeights;
        public LeaderboardParticipant[] participants;
        public int[] participantsGlobalScore;
        public int totalPlayers;
        public TournamentRewardInfo[] rewardsInfo;
        public bool reward;
    }
}
