/*
 * Unit tests for the level table, the profile's level rewards and where a rating score falls among
 * ranks and leagues, each built from a small hand-made table. A test builds its own table, so no
 * state is shared between tests.
 */
using System;
using Client.Lobby;
using Client.Lobby.CharLevel;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    public class LevelsAndRatingTests
    {
        public LevelsAndRatingTests()
        {
            Application.printLog = false;
        }

        static LevelsInfo Levels()
        {
            // The levels go in out of order (3, 1, 2), so the assertions show that lookups go by
            // level number and not by insertion order.
            var levels = new LevelsInfo();
            levels.SetLevelInfo(new LevelInfo { level = 3, expRequirement = 250 });
            levels.SetLevelInfo(new LevelInfo { level = 1, expRequirement = 0 });
            levels.SetLevelInfo(new LevelInfo { level = 2, expRequirement = 100 });
            return levels;
        }

        /// <summary>
        /// The requirement counts once reached: 99 is below level 2's 100 and gives level 1, while
        /// exactly 100 gives level 2.
        /// </summary>
        [Theory]
        [InlineData(99, 1)]
        [InlineData(100, 2)]
        [InlineData(-1, 0)] // below every level: a blank level
        public void GetLevelByExpGivesTheHighestLevelReached(int exp, int level)
        {
            Assert.Equal(level, Levels().GetLevelByExp(exp).level);
        }

        [Fact]
        public void LevelTableKeepsLevelsByNumber()
        {
            var levels = Levels();
            Assert.Equal(3, levels.MaxLevel);
            Assert.Equal(100, levels.GetLevelInfo(2).expRequirement);
            Assert.Equal(1, levels.GetLevelInfo(0).level);  // clamped to the first level
            Assert.Equal(0, levels.GetLevelInfo(4).level);  // past the table: blank
            // A level numbered 0 is not accepted into the table.
            Assert.Throws<ArgumentException>(() => levels.SetLevelInfo(new LevelInfo { level = 0 }));
        }

        /// <summary>
        /// A null reward list makes no level available; a listed list makes only its own levels
        /// available, so level 3 is refused against { 2, 5 }.
        /// </summary>
        [Theory]
        [InlineData(null, 5, false)]
        [InlineData(new[] { 2, 5 }, 5, true)]
        [InlineData(new[] { 2, 5 }, 3, false)]
        public void LevelRewardIsAvailableOnlyForListedLevels(int[] available, int level, bool expected)
        {
            var info = new ProfileLevelInfo { availableLevelRewards = available };
            Assert.Equal(expected, info.IsRewardAvailable(level));
        }

        static LeagueInfo League(int min, int max) => new LeagueInfo { minPoints = min, maxPoints = max };

        static RatingSystemInfo Rating()
        {
            // Scores below 10 are unranked, and Gold's maxPoints of -1 stands for no ceiling.
            return new RatingSystemInfo
            {
                ranksInfo = new[]
                {
                    new RankInfo { leagues = new[] { League(10, 99), League(100, 199) } },   // Bronze
                    new RankInfo { leagues = new[] { League(200, 299), League(300, 399) } }, // Silver
                    new RankInfo { leagues = new[] { League(400, -1) } }                     // Gold, no ceiling
                }
            };
        }

        /// <summary>
        /// For 150: league (0,1) spans 100 to 199, the next league (1,0) is Silver's first, and the
        /// previous one is (0,0). An unranked score has no previous league and has the first league
        /// as its next.
        /// </summary>
        [Theory]
        [InlineData(5, -1, -1, 0, 0, -1, -1)]  // not ranked yet
        [InlineData(150, 0, 1, 1, 0, 0, 0)]    // next league is in the next rank
        [InlineData(200, 1, 0, 1, 1, 0, 1)]    // previous league is in the previous rank
        [InlineData(5000, 2, 0, 2, 0, 1, 1)]   // top: next is itself
        public void UserRatingDetailsPlaceTheScoreAmongLeagues(int score, int rank, int league, int nextRank, int nextLeague, int prevRank, int prevLeague)
        {
            var details = Rating().GetUserRatingDetails(score);
            Assert.Equal((rank, league), (details.currentRankNum, details.currentLeagueNum));
            Assert.Equal((nextRank, nextLeague), (details.nextRankNum, details.nextLeagueNum));
            Assert.Equal((prevRank, prevLeague), (details.prevRankNum, details.prevLeagueNum));
            Assert.Equal(score == 5000, details.IsMaxScore);
        }

        [Fact]
        public void LeagueInfoOutsideTheTable()
        {
            var rating = Rating();
            rating.score = 5;
            Assert.Equal(9, rating.GetCurrentLeagueInfo().maxPoints); // unranked: up to the first league
            Assert.Equal(9, rating.GetLeagueInfo(-1, -1).maxPoints);
            Assert.Equal(300, rating.GetLeagueInfo(1, 1).minPoints);
            // Rank 3 is past the three ranks, and Gold has no league 1, so both give a default
            // league.
            Assert.Equal(default(LeagueInfo), rating.GetLeagueInfo(3, 0));
            Assert.Equal(default(LeagueInfo), rating.GetLeagueInfo(2, 1));
        }
    }
}
