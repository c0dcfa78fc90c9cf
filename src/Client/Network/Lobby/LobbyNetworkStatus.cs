/*
 * Byte-sized lobby connection state: Disconnected is zero, Connected one.
 */
namespace Client.Network.Lobby
{
	public enum LobbyNetworkStatus: byte
	{
		Disconnected,
		Connected
	}
}
