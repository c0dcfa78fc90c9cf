/*
 * Drives a two-screen rating menu from a RatingSystemInfo. The constructor wires the back button,
 * the map tab and one tab per Rank value. Show always opens the map, and a rank tab swaps to the
 * positions screen and fills its table, league icons and selected row from that rank's
 * participants. Init stores new data and refreshes the map leagues, and the open positions screen
 * too while the window is enabled. Clicking a league on the map shows its points range in a
 * tooltip that Update hides after tooltipShowTime seconds.
 */
using System;
using Client.Lobby;
using Client.MainMenu.UI.Leaderboard;
using Client.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Rating
{
    /// <summary>
    /// Rating screens: the map of the leagues with the player's progress, and the positions of the players of each rank
    /// </summary>
    internal class RatingWindow : MenuView
    {
        private const float tooltipShowTime = 3f;

        private readonly GameObject mapScreen;
        private readonly GameObject positionsScreen;
        private readonly LeaguesBar leaguesBar;
        private readonly ITextMeshProUGUIAdapter scoreLabel;
        private readonly Tooltip tooltip;
        private readonly LeaderboardTable positionsTable;
        private readonly LeagueIcons positionsLeagueIcons;
        private readonly ILeaderboardSelectView positionsSelect;

        /// <summary>
        /// Null until the first non-null Init; the league buttons that read it are wired only from
        /// InitMapLeagues, after it is set.
        /// </summary>
        private RatingSystemInfo ratingSystemInfo;
        /// <summary>
        /// How many map leagues, counted across all ranks, already have a click listener.
        /// </summary>
        private int mapLeaguesCount;
        private bool positionsShown;
        private Rank shownRank;
        private float tooltipTimeLeft;

        public event Action OnBackButton;
        public event Action<Rank> OnPositionsScreenEnabled;
        public event Action OnRatingMapEnabled;

        public RatingWindow(Transform parent) : base(parent, "Prefabs/UI/MainMenu/RatingWindow")
        {
            Transform.FindChildComponent<Button>("BackButton").onClick.AddListener(() =>
            {
                OnBackButton?.Invoke();
            });

            mapScreen = Transform.Find("Map").gameObject;
            leaguesBar = new LeaguesBar(mapScreen.transform.Find("LeaguesBar"));
            scoreLabel = mapScreen.transform.FindChildComponent<ITextMeshProUGUIAdapter>("ScoreText");
            tooltip = new Tooltip(mapScreen.transform.Find("Tooltip"));
            tooltip.Alpha = 0f;
            Transform.FindChildComponent<Button>("Tabs/MapButton").onClick.AddListener(ShowMap);

            positionsScreen = Transform.Find("Positions").gameObject;
            positionsTable = new LeaderboardTable(positionsScreen.transform);
            positionsLeagueIcons = new LeagueIcons(positionsScreen.transform.Find("LeagueIcons"));
            positionsSelect = new LeaderboardNameBgSelect(positionsScreen.transform.Find("SelectMarkup"));
            // Each Rank value needs a matching "Tabs/<name>Button" child, found by the enum name.
            foreach (Rank rank in Enum.GetValues(typeof(Rank)))
            {
                // Each listener captures its own copy of the rank.
                var tabRank = rank;
                Transform.FindChildComponent<Button>("Tabs/" + rank + "Button").onClick.AddListener(() =>
                {
                    ShowPositions(tabRank);
                });
            }
        }

        public void Init(RatingSystemInfo info)
        {
            // A null info is ignored, and the data shown before stays.
            if (info == null)
            {
                return;
            }

            ratingSystemInfo = info;
            leaguesBar.Init(info);
            scoreLabel.Text = ((int)info.score).ToString();
            InitMapLeagues();
            // Only an open positions screen is refilled; a hidden one is filled anew when its tab
            // is clicked.
            if (enabled && positionsShown)
            {
                FillPositions(shownRank);
            }
        }

        public override void Show()
        {
            base.Show();
            ShowMap();
        }

        public void Update()
        {
            // Nothing to count while no tooltip is up; the alpha is set to 0 only on the frame in
            // which the timer crosses zero.
            if (tooltipTimeLeft <= 0f)
            {
                return;
            }

            tooltipTimeLeft -= Time.deltaTime;
            if (tooltipTimeLeft <= 0f)
            {
                tooltip.Alpha = 0f;
            }
        }

        private void ShowMap()
        {
            positionsShown = false;
            positionsScreen.SetActive(false);
            mapScreen.SetActive(true);
            OnRatingMapEnabled?.Invoke();
        }

        private void ShowPositions(Rank rank)
        {
            positionsShown = true;
            shownRank = rank;
            // Hides any map tooltip and clears its timer, so Update has nothing to count while the
            // map is hidden.
            tooltip.Alpha = 0f;
            tooltipTimeLeft = 0f;
            mapScreen.SetActive(false);
            positionsScreen.SetActive(true);
            FillPositions(rank);
            OnPositionsScreenEnabled?.Invoke(rank);
        }

        private void FillPositions(Rank rank)
        {
            var participants = new LeaderboardParticipant[0];
            var rankParticipants = ratingSystemInfo?.rankParticipants;
            // Falls back to an empty list when there is no data, when the rank's enum value is
            // past the array, or when that rank has no participants; the table then hides every
            // row.
            if (rankParticipants != null && (int)rank < rankParticipants.Length
                && rankParticipants[(int)rank].participants != null)
            {
                participants = rankParticipants[(int)rank].participants;
            }

            positionsTable.Init(participants);
            if (ratingSystemInfo != null)
            {
                // The league icons need the info's rank and league data, so without it they are
                // left as they were.
                positionsLeagueIcons.Init(participants, ratingSystemInfo);
            }

            // A -1 from GetLocalPlayerIndex deselects every row.
            positionsSelect.Select(positionsTable.GetLocalPlayerIndex());
        }

        private void InitMapLeagues()
        {
            var details = ratingSystemInfo.GetUserRatingDetails();
            // A flat league number across all ranks: with 3 leagues in rank 0, the first league of
            // rank 1 is 3.
            var leagueIndex = 0;
            for (var rankNum = 0; rankNum < ratingSystemInfo.ranksInfo.Length; rankNum++)
            {
                var leagues = ratingSystemInfo.ranksInfo[rankNum].leagues;
                for (var leagueNum = 0; leagueNum < leagues.Length; leagueNum++, leagueIndex++)
                {
                    // The map must hold a "Leagues/Rank<r>/League<l>" child for every league in
                    // the info.
                    var leagueTransform = mapScreen.transform.Find("Leagues/Rank" + rankNum + "/League" + leagueNum);
                    var leagueIcon = new LeagueIcon(leagueTransform.FindChildComponent<DownloadableIcon>("Icon"), null);
                    leagueIcon.LoadIcon(rankNum, leagueNum, false);
                    leagueTransform.Find("CurrentMarker").gameObject.SetActive(
                        rankNum == details.currentRankNum && leagueNum == details.currentLeagueNum);
                    // Listeners added by an earlier Init are not added again: with 7 leagues, the
                    // first call wires all 7 and sets the count to 7, and a later call with the
                    // same 7 wires none, while icons and markers are still refreshed.
                    if (leagueIndex < mapLeaguesCount)
                    {
                        continue;
                    }

                    var tooltipRankNum = rankNum;
                    var tooltipLeagueNum = leagueNum;
                    leagueTransform.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        // The listener reads the league transform's position when clicked, not
                        // when wired.
                        ShowLeagueTooltip(tooltipRankNum, tooltipLeagueNum, leagueTransform.position);
                    });
                }
            }

            mapLeaguesCount = Mathf.Max(mapLeaguesCount, leagueIndex);
        }

        private void ShowLeagueTooltip(int rankNum, int leagueNum, Vector3 position)
        {
            var leagueInfo = ratingSystemInfo.GetLeagueInfo(rankNum, leagueNum);
            // A maxPoints of -1 marks an open-ended league: min 2000 gives "2000+", while min 1000
            // and max 1999 give "1000 - 1999".
            tooltip.SetText(leagueInfo.maxPoints == -1
                ? leagueInfo.minPoints + "+"
                : leagueInfo.minPoints + " - " + leagueInfo.maxPoints);
            tooltip.SetPosition(position);
            tooltip.Alpha = 1f;
            tooltipTimeLeft = tooltipShowTime;
        }
    }
}
