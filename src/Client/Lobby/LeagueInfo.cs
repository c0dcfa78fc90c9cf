namespace Client.Lobby
{
    /// <summary>
    /// Common info of target division
    /// </summary>
    [System.Serializable]
    public struct LeagueInfo
    {
        /// <summary>
        /// Minimum points to get particular division
        /// </summary>
        public int minPoints;
        
        /// <summary>
        /// Maximum points amount at particular division
        /// </summary>
        public int maxPoints;

        /// <summary>
        /// Whether you can use negative points when gains certain places
        /// </summary>
        public bool canLose;
        
        /// <summary>
        /// Points amount that will remove 
        /// </summary>
        public int notActivePlayerPenalty;
        
        /// <summary>
        /// Chest data for reward
        /// </summary>
        public string rewardName;
        
        /// <summary>
        /// List of points for 'placeRequirement' place
        /// </summary>
        public LeagueMatchRewardInfo[] matchRewards;
    }
}
