/*
 * Serializable wrapper holding an array of experience reward entries.
 */
namespace Client.Lobby
{
    [System.Serializable]
    public struct ExperienceRewardsInfo
    {
        public ExpRewardInfo[] rewards;
    }
}
