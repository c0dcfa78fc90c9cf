namespace Client.Lobby
{
    /// <summary>
    /// All info of divisions
    /// </summary>
    [System.Serializable]
    public struct RankInfo
    {
        /// <summary>
        /// List of leagues
        /// </summary>
        public LeagueInfo[] leagues;
    }
}
