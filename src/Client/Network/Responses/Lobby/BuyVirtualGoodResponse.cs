/*
 * Lobby response carrying a RewardInfo beside the inherited error.
 */
using Client.Lobby;

namespace Client.Network.Responses.Lobby
{
    public class BuyVirtualGoodResponse : LobbyResponse
    {
        public RewardInfo rewardInfo;
    }
}
