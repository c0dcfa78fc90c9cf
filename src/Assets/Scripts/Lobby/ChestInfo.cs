/*
 * Serializable chest record: name, cracking time and the reward it gives.
 */
namespace Client.Lobby
{
    [System.Serializable]
    public struct ChestInfo
    {
        public string name;
        public float crackingTime;
        public RewardInfo reward;
    }
}
