/*
 * Byte-sized profile request states; NotRequested aliases Inactive, both zero.
 */
namespace Client.Network.Lobby
{
	public enum RequestingProfileStatus: byte
	{
		Inactive,
		InProgress,
		Failed,
		Success,
		NotRequested = Inactive
	}
}
