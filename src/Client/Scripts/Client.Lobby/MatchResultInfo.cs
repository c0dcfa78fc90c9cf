/*
 * Plain data holder for the results of one match, covering rewards, performance figures and gains,
 * with no behavior of its own.
 */
using Client.Game;

namespace Client.Lobby
{
    public class MatchResultInfo
    {
        public RewardInfo reward;
        public ExperienceRewardsInfo experienceInfo;
        public int killsCount;
        public int place;
        public float lifeTime;
        public int damage;
        public ChestInfo chest;

        public int receivedExp;
        public int receivedRating;
        public bool haveNoEmptySlots;
    }
}
