namespace Client.Lobby
{
    /// <summary>
    /// Points specification for match
    /// </summary>
    [System.Serializable]
    public struct LeagueMatchRewardInfo
    {
        /// <summary>
        /// Place at match
        /// </summary>
        public int place;
        
        /// <summary>
        /// Points until match resulting
        /// </summary>
        public int points;
    }
}
