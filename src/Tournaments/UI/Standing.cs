/*
 * Builds a tournament standings screen from a leaderboard table, league icons and one rating icon
 * for each child of "RatingIcons". Init fills the table, shows only as many rating icons as there
 * are participants, and then points all three selection views at the local player's row.
 */
using System.Linq;
using Client.MainMenu.UI.Leaderboard;
using Client.Lobby;
using UnityEngine;

namespace Client.MainMenu.UI.WeeklyEvent
{
    internal class Standing
    {
        private readonly LeaderboardTable table;
        private ILeaderboardSelectView[] leaderboardSelectors;
        private LeagueIcons leagueIcons;
        private GameObject[] ratingIcons;

        public Standing(Transform transform)
        {
            table = new LeaderboardTable(transform);

            var ratingIconsTransform = transform.Find("RatingIcons");
            var leagueIconsTransform = transform.Find("LeagueIcons");
            leagueIcons = new LeagueIcons(leagueIconsTransform);

            ratingIcons = new GameObject[ratingIconsTransform.childCount];
            for (var i = 0; i < ratingIcons.Length; i++)
            {
                ratingIcons[i] = ratingIconsTransform.GetChild(i).gameObject;
            }

            // Two canvas-group selectors over the icon columns and one name-background selector,
            // all driven by the same index.
            leaderboardSelectors = new ILeaderboardSelectView[3];
            leaderboardSelectors[0] = new LeaderboardCanvasGroupSelect(ratingIconsTransform);
            leaderboardSelectors[1] = new LeaderboardCanvasGroupSelect(leagueIconsTransform);
            leaderboardSelectors[2] = new LeaderboardNameBgSelect(transform.Find("SelectMarkup"));
        }

        public void Init(LeaderboardParticipant[] participants, int[] globalRatingScore,
            RatingSystemInfo ratingSystemInfo)
        {
            table.Init(participants);
            for (var i = 0; i < ratingIcons.Length; i++)
            {
                // With 5 participants and 10 icons, icons 0–4 are shown and icons 5–9 are hidden.
                ratingIcons[i].gameObject.SetActive(i < participants.Length);
            }

            leagueIcons.Init(globalRatingScore, ratingSystemInfo);

            // The index is read from the table after table.Init, so the table must be filled
            // first.
            var localPlayerIndex = table.GetLocalPlayerIndex();
            foreach (var leaderboardSelector in leaderboardSelectors)
            {
                leaderboardSelector.Select(localPlayerIndex);
            }
        }
    }
}
