/*
 * A virtual good record: code, name, description, contained goods, and gold and silver costs.
 */
using Client.Lobby;

namespace Client.Network.Lobby
{
    public struct VirtualGood
    {
        public string code;
        public string name;
        public string description;
        public RewardInfo.VirtualGood[] content;
        public int costGold;
        public int costSilver;
    }
}
