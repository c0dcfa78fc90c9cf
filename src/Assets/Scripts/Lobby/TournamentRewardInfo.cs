namespace Client.Lobby
{
    /// <summary>
    /// Points specification for chest
    /// </summary>
    [System.Serializable]
    public struct TournamentRewardInfo
    {
        public int placeRequirement;
        public ChestInfo[] chests;
        public RewardInfo reward;
    }
}
