/*
 * Holds the packet send interval: 0.05 seconds, or twenty per second.
 */
namespace Client.Network.Game
{
    internal static class GameNetworkConfig
    {
        public const float PacketSendInterval = 0.05f;
    }
}
