/*
 * Byte-sized matchmaking states; Idle aliases Inactive, both valued zero.
 */
namespace Client.Network.Lobby
{
	public enum MatchMakingStatus: byte
	{
		Inactive,
		InProgress,
		MatchFound,
		MatchNotFound,
		Failed,
		Idle = Inactive
	}
}
