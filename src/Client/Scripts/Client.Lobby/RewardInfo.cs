/*
 * Serializable reward payload listing currencies and other virtual goods by name and quantity,
 * plus the reason it was granted.
 */
using System;

namespace Client.Lobby
{
    [Serializable]
    public class RewardInfo
    {
        [Serializable]
        public struct VirtualGood
        {
            public String name;
            public Single quantity;
            public String comment;
        }

        public String reason;
        public VirtualGood[] currencies;
        public VirtualGood[] VGoods;

        /// <summary>
        /// Copies the arrays so the clone's lists can be changed independently; VirtualGood is a
        /// struct, so each entry is copied by value. Null arrays stay null.
        /// </summary>
        public RewardInfo Clone()
        {
            RewardInfo reward = new RewardInfo
            {
                reason = this.reason
            };

            if (currencies != null)
            {
                reward.currencies = (VirtualGood[])this.currencies.Clone();
            }

            if (VGoods != null)
            {
                reward.VGoods = (VirtualGood[])this.VGoods.Clone();
            }

            return reward;
        }
    }
}
