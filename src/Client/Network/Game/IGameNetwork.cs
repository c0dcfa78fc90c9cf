/*
 * Defines the in-match network contract: connect with match data, register handlers per packet
 * kind and for players joining and leaving, create outgoing packets addressed to everyone or to
 * given peers, and forward analytics events and user data.
 */
using Client.Analytics;
using Client.Lobby;
using System.Collections.Generic;

namespace Client.Network.Game
{
    public interface IGameNetwork
    {
        GameNetworkStatus GameNetworkStatus { get; }
        int Ping { get; }
        float LastReceivePongTime { get; }
        PlayerInfo[] MatchPlayers { get; }
        int LocalPlayer { get; }

        void Connect(MatchInfo data);
        void Disconnect();
        IOutgoingPacket CreatePacket(PacketKind kind, PacketDeliveryIntent deliveryIntent, bool sendAll = false);
        /// <summary>
        /// Takes explicit peer ids instead of the sendAll flag of the overload above.
        /// </summary>
        IOutgoingPacket CreatePacket(PacketKind kind, PacketDeliveryIntent deliveryIntent, int[] targetPeers);
        void SetHandler(PacketKind kind, System.Action<IIncomingPacket> handler);
        void SetPlayersHandlers(System.Action<PlayerInfo> onConnect, System.Action<int> onDisconnect);
        void ClearHandlers();

        void SendAnalyticsEvent(AnalyticsData gameEvent);
        void SetAnalyticsUserData(Dictionary<string, object> data);
        void IncAnalyticsUserData(Dictionary<string, object> data);

        event System.Action OnMatchResultReceived;

        bool IsRatingAccessed { get; }
        MatchResultInfo MatchResultInfo { get; }
        RatingSystemInfo PlayerRatingInfo { get; }
    }
}
