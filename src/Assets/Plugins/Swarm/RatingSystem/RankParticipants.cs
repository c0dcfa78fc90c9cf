namespace Client.Lobby
{
    /// <summary>
    /// Collection of match participants
    /// </summary>
    [System.Serializable]
    public struct RankParticipants
    {
        /// <summary>
        /// Every single player's leaderboard info 
        /// </summary>
        public LeaderboardParticipant[] participants;
    }
}
