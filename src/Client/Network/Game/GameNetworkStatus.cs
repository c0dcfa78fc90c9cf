/*
 * Byte-sized connection state for the game network: disconnected, connecting, connected.
 */
namespace Client.Network.Game
{
	public enum GameNetworkStatus: byte
	{
		Disconnected,
		Connecting,
		Connected
	}
}
