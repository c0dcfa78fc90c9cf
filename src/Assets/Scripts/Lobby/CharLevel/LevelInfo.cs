/*
 * Serializable level row: level number, experience needed and two reward arrays.
 */
namespace Client.Lobby.CharLevel
{
	[System.Serializable]
	public struct LevelInfo
	{
		public int level;
		public int expRequirement;
		public RewardInfo.VirtualGood[] currenciesReward;
		public RewardInfo.VirtualGood[] vGoodsReward;
	}
}
