/*
 * Maps a rating score onto a grid of ranks, each holding leagues with point ranges, and finds the
 * current, next and previous league as index pairs. GetUserRatingDetails scans ranks, then
 * leagues, for the first range containing the score, then asks GetNextLeague and GetPrevLeague for
 * the neighbors. Indexes of -1 mean the score sits below every league. The league getters turn
 * those indexes back into LeagueInfo, building a league below the lowest minimum when needed.
 * CharacterInfo, also defined here, is a serializable record of a character's cards and purchase
 * state.
 */
using System;
using UnityEngine;

namespace Client.Lobby
{
    [System.Serializable]
    public class CharacterInfo
    {
        public int type;
        public int needCards;
        public int cardsCount;
        public bool isBought;
        public float cardCost;
        public Network.Lobby.CharacterTypeInfo typeInfo;
    }
    
    [System.Serializable]
    public class RatingSystemInfo
    {
        /// <summary>
        /// Pairs of indexes into ranksInfo and into that rank's leagues. IsMaxScore holds only when
        /// the next league equals the current one, which GetNextLeague returns just at the last
        /// league of the last rank.
        /// </summary>
        public struct UserRatingDetails
        {
            public int currentRankNum;
            public int nextRankNum;

            public int currentLeagueNum;
            public int nextLeagueNum;

            public int prevRankNum;
            public int prevLeagueNum;

            public bool IsMaxScore
            {
                get
                {
                    return currentRankNum == nextRankNum && currentLeagueNum == nextLeagueNum;
                }
            }
        }

        public static string accessItemName = "ratingSystemAccess";

        public RankInfo[] ranksInfo;
        public float score;
        public RankParticipants[] rankParticipants;
        public int playersMaxRankNum;
        public int playersMaxLeagueNum;

        public UserRatingDetails GetUserRatingDetails()
        {
            // The float score is truncated, so 149.9 is matched as 149.
            return GetUserRatingDetails((int)score);
        }

        public UserRatingDetails GetUserRatingDetails(int score)
        {
            UserRatingDetails ratingInfo = new UserRatingDetails();

            for (int i = 0; i < ranksInfo.Length; ++i)
            {
                var rankInfo = ranksInfo[i];
                for (int j = 0; j < rankInfo.leagues.Length; ++j)
                {
                    LeagueInfo leagueInfo = rankInfo.leagues[j];
                    // A maxPoints of -1 means the league has no upper bound. Ranges are checked in
                    // array order, so if ranges overlap the first one listed wins.
                    if (score >= leagueInfo.minPoints && (score <= leagueInfo.maxPoints || leagueInfo.maxPoints == -1))
                    {
                        ratingInfo.currentRankNum = i;
                        ratingInfo.currentLeagueNum = j;

                        GetNextLeague(i, j, out ratingInfo.nextRankNum, out ratingInfo.nextLeagueNum);
                        GetPrevLeague(i, j, out ratingInfo.prevRankNum, out ratingInfo.prevLeagueNum);

                        return ratingInfo;
                    }
                }
            }

            // No league matched: the next league becomes the very first one, and there is no
            // previous league.
            ratingInfo.currentRankNum = -1;
            ratingInfo.currentLeagueNum = -1;

            GetNextLeague(-1, -1, out ratingInfo.nextRankNum, out ratingInfo.nextLeagueNum);
            GetPrevLeague(-1, -1, out ratingInfo.prevRankNum, out ratingInfo.prevLeagueNum);

            return ratingInfo;
        }

        public LeagueInfo GetCurrentLeagueInfo()
        {
            UserRatingDetails details = GetUserRatingDetails();

            return GetCurrentLeagueInfo(details);
        }

        public LeagueInfo GetCurrentLeagueInfo(UserRatingDetails details)
        {
            if (details.currentRankNum == -1 || details.currentLeagueNum == -1)
            {
                // Unranked players get a made-up league from 0 to one below the lowest minimum,
                // e.g. 0 to 99 when the first league starts at 100, and it cannot be lost.
                int minScore = GetMinScore();
                return new LeagueInfo()
                {
                    minPoints = 0, maxPoints = minScore - 1, canLose = false
                };
            }
            else
            {
                return ranksInfo[details.currentRankNum].leagues[details.currentLeagueNum];
            }
        }

        public LeagueInfo GetLeagueInfo(int rankNum, int leagueNum)
        {
            if (rankNum < 0 || leagueNum < 0)
            {
                // Unlike GetCurrentLeagueInfo, only maxPoints is set here; the other fields keep
                // their defaults.
                return new LeagueInfo()
                {
                    maxPoints = GetMinScore() - 1
                };
            }
        
            if (rankNum > ranksInfo.Length - 1)
            {
                Debug.LogWarning("Input rank greater than max rank. Input: " + rankNum + ", max: " + (ranksInfo.Length - 1));
                return new LeagueInfo();
            }
        
            RankInfo rankInfo = ranksInfo[rankNum];
        
            if (leagueNum > rankInfo.leagues.Length - 1)
            {
                Debug.LogWarning("Input league is greater than max league.");
                return new LeagueInfo();
            }
        
            LeagueInfo leagueInfo = rankInfo.leagues[leagueNum];
            return leagueInfo; 
        }

        private void GetNextLeague(int curRankNum, int curLeagueNum, out int nextRankNum, out int nextLeagueNum)
        {
            nextRankNum = curRankNum;
            nextLeagueNum = curLeagueNum;

            if (curRankNum == -1)
            {
                nextRankNum = 0;
                nextLeagueNum = 0;
                return;
            }

            // With three leagues per rank: (0,1) gives (0,2), (0,2) gives (1,0), and the last
            // league of the last rank gives itself.
            if (ranksInfo[curRankNum].leagues.Length > curLeagueNum + 1)
            {
                nextLeagueNum = curLeagueNum + 1;
                return;
            }

            if (ranksInfo.Length > curRankNum + 1)
            {
                nextRankNum = curRankNum + 1;
                nextLeagueNum = 0;
                return;
            }

            nextRankNum = ranksInfo.Length - 1;
            nextLeagueNum = ranksInfo[nextRankNum].leagues.Length - 1;
        }


        private void GetPrevLeague(int curRankNum, int curLeagueNum, out int prevRankNum, out int prevLeagueNum)
        {
            prevRankNum = prevLeagueNum = -1;

            // The first league of the first rank, and any unranked position, have no previous
            // league.
            if (curRankNum < 0 || (curRankNum == 0 && curLeagueNum <= 0))
            {
                return;
            }

            prevRankNum = curRankNum;
            if (curLeagueNum > 0)
            {
                prevLeagueNum = curLeagueNum - 1;
                return;
            }

            // Crossing into the prior rank lands on its last league, e.g. (1,0) gives (0,2) when
            // rank 0 has three leagues.
            prevRankNum = curRankNum - 1;
            RankInfo rankInfo = ranksInfo[prevRankNum];
            prevLeagueNum = rankInfo.leagues.Length - 1;
        }

        /// <summary>
        /// ranksInfo is shared with the copy, not duplicated. rankParticipants gets a new array
        /// through Array.Clone, which is a shallow copy.
        /// </summary>
        public RatingSystemInfo Clone()
        {
            RatingSystemInfo info = new RatingSystemInfo()
            {
                ranksInfo = this.ranksInfo,
                score = this.score,
                playersMaxRankNum = this.playersMaxRankNum,
                playersMaxLeagueNum = this.playersMaxLeagueNum,
            };

            if (this.rankParticipants != null)
            {
                info.rankParticipants = (RankParticipants[])this.rankParticipants.Clone();
            }

            return info;
        }

        public int GetMinScore()
        {
            // With no ranks or no leagues the minimum is 0, which makes the unranked league end at
            // -1.
            if (ranksInfo.Length == 0 || ranksInfo[0].leagues.Length == 0)
            {
                return 0;
            }

            return ranksInfo[0].leagues[0].minPoints;
        }
    }
}
