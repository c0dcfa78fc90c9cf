namespace Client.Network
{
    /// <summary>
    /// The match that matchmaking found: the same match id and realtime server for every matched player,
    /// and the receiving player's profile id, by which the realtime server knows the player
    /// </summary>
    [System.Serializable]
    public class MatchInfo
    {
        public string matchId;
        public bool isTutorial;
        public string host;
        public int port;
        public string playerId;
    }
}
