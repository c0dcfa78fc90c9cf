/*
 * Serializable experience reward: an amount and a reason string.
 */
namespace Client.Lobby
{
    [System.Serializable]
    public struct ExpRewardInfo
    {
        public int expCount;
        public string reason;
    }
}
