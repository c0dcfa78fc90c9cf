// Stand-in for the game's servers: what the realtime part asks of the lobby part about the matches that matchmaking made.
using System.Collections.Generic;
using Client.Lobby;

namespace GameServer
{
    public sealed class MatchRecord
    {
        public string MatchId;
        public string MatchType;
        public List<string> ProfileIds = new List<string>();
    }

    public interface IMatchDirectory
    {
        MatchRecord FindMatch(string matchId);
        string DisplayName(string profileId);
        void ReportResult(string matchId, string profileId, MatchResultInfo result);
    }
}
