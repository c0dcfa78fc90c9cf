/*
 * Builds the main tournaments screen: it loads its prefab, wires up the info, standings and
 * rewards sub-screens, and shows the local player's place, score and a countdown to the event's
 * end. Init converts the end time, finds the local participant and passes each part of the event
 * data to its sub-screen. The countdown advances only when Update is called, and the timer's
 * change event redraws the label only while the screen is active.
 */
using System;
using System.Linq;
using Client.Game;
using Client.Lobby;
using Client.MainMenu.UI.Leaderboard;
using Client.Network.Lobby;
using Client.UI;
using UnityEngine;

namespace Client.MainMenu.UI.WeeklyEvent
{
    internal class TournamentsView : MenuView
    {
        private InfoScreen infoScreen;
        private Standing standingScreen;
        private Rewards rewardsScreen;
        private ITextMeshProUGUIAdapter timerLabel;
        private ITextMeshProUGUIAdapter scoreLabel;
        private ITextMeshProUGUIAdapter placeLabel;
        private Timer timer = new Timer();

        public TournamentsView(Transform parent) : base(parent, "Prefabs/UI/MainMenu/Tournaments")
        {
            this.infoScreen = new InfoScreen(Transform.Find("Info"));
            this.standingScreen = new Standing(Transform.Find("Standing"));
            this.rewardsScreen = new Rewards(Transform.Find("Rewards"));

            // The null-conditional call does nothing when there are no subscribers.
            Transform.FindChildComponent<UnityEngine.UI.Button>("BackButton").onClick.AddListener(() =>
            {
                OnBackButtonClick?.Invoke();
            });
            placeLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("PlaceText");
            this.scoreLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("ScoreText");
            timerLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("Timer");
            timer.OnTimeChanged += () => UpdateTimer();

            Transform.FindChildComponent<UnityEngine.UI.Button>("RewardsButton").onClick
                .AddListener(rewardsScreen.Show);
        }

        public event Action OnBackButtonClick;

        public void Init(WeeklyEventInfo tournamentInfo, RatingSystemInfo ratingSystemInfo)
        {
            // endTime is counted in milliseconds from the Unix epoch; for example, a value of
            // 90,000 lands 1 minute 30 seconds after it.
            var endTime = new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(tournamentInfo.endTime);
            // First throws InvalidOperationException when no participant is flagged as the local
            // player, so the event data must include one.
            var localPlayerData = tournamentInfo.participants.First(participant => participant.isLocalPlayer);
            var place = localPlayerData.rank;
            var score = localPlayerData.score;

            this.infoScreen.Init(tournamentInfo.leaderboardNames, tournamentInfo.leaderboardWeights);
            this.standingScreen.Init(tournamentInfo.participants, tournamentInfo.participantsGlobalScore,
                ratingSystemInfo);
            this.rewardsScreen.Init(tournamentInfo.rewardsInfo, place);
            timer.Init(endTime);
            // Forced, so the label is correct even if the screen is still hidden when Init runs.
            UpdateTimer(true);
            scoreLabel.Text = score.ToString();
            placeLabel.Text = place.ToString();
        }

        public override void Show()
        {
            base.Show();
        }

        public void Update()
        {
            this.timer.Update();
        }

        private void UpdateTimer(bool forcibly = false)
        {
            // Timer ticks that arrive while the screen is hidden skip the label rewrite.
            if (!forcibly && !Transform.gameObject.activeSelf)
            {
                return;
            }

            var timeLeft = timer.GetTimeLeft();
            // Picks the coarsest unit that is not zero. For example, 2 days 5 hours uses the day
            // format with "2" and 5, and 0 days 3 hours 20 minutes uses the hour format. Anything
            // under an hour shows minutes and seconds.
            if (timeLeft.Days > 0)
            {
                timerLabel.Text =
                    LocalizationManager.GetFormat("tournamentRewardsTimerD", timeLeft.Days.ToString(), timeLeft.Hours);
            }
            else if (timeLeft.Hours > 0)
            {
                timerLabel.Text = LocalizationManager.GetFormat("tournamentRewardsTimerH", timeLeft.Hours.ToString(),
                    timeLeft.Minutes);
            }
            else
            {
                timerLabel.Text = LocalizationManager.GetFormat("tournamentRewardsTimerM", timeLeft.Minutes.ToString(),
                    timeLeft.Seconds);
            }
        }
    }
}
