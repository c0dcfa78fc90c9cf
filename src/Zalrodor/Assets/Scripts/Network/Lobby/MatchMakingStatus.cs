namespace Client.Network.Lobby
{
	public enum MatchMakingStatus: byte
	{
		Inactive,
		Idle = Inactive,
		InProgress,
		MatchFound,
		MatchNotFound,
		Failed
	}
}
