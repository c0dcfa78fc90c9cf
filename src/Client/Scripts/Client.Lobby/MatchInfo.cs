namespace Client.Lobby
{
    public class MatchInfo
    {
        public string matchId;
        public bool isTutorial;
    }
}
