/*
 * Drives the Play flow from the lobby matchmaking status, keeping its own FakeState for the menu
 * to read. Play starts a search. Update, called each frame, connects to the game service once a
 * match is found and holds Search for a minimum time. It then shows Found for a second before
 * loading the multiplayer game.
 */
using Client.MonoBehaviours;
using Client.Network.Lobby;
using UnityEngine;

namespace Client.MainMenu.UI
{
	class MatchMaking
	{
		private readonly MainMenuManager mainMenuManager;
		private float stateTime;
		private FakeState fakeState;

		public FakeState State { get { return fakeState; } }
		public bool MatchMakingAllowed { get; private set; }

		internal MatchMaking(MainMenuManager mainMenuManager)
		{
			this.mainMenuManager = mainMenuManager;
			Update();
		}

		internal void Update()
		{
			// Nothing runs, and stateTime does not advance, while the lobby is disconnected or
			// unauthorized.
			if (mainMenuManager.lobbyNetwork.NetworkStatus != LobbyNetworkStatus.Connected ||
			    !mainMenuManager.lobbyNetwork.IsAuthorized)
			{
				return;
			}

			stateTime += Time.deltaTime;
			var matchMakingStatus = mainMenuManager.lobbyNetwork.MatchMakingStatus;
			MatchMakingAllowed = matchMakingStatus == MatchMakingStatus.Failed ||
			                     matchMakingStatus == MatchMakingStatus.Idle ||
			                     matchMakingStatus == MatchMakingStatus.MatchNotFound;
			// While the lobby reports an idle, failed or not-found status, the shown state is
			// forced back to Idle.
			if (MatchMakingAllowed)
			{
				fakeState = FakeState.Idle;
			}

			if (matchMakingStatus == MatchMakingStatus.MatchFound)
			{
				Main.ConnectToGamesparksRT();
				// Found waits for at least matchMakingTime + 1 seconds of Search; with a
				// matchMakingTime of 5, that is 6 seconds after Play.
				if (fakeState == FakeState.Search && stateTime >= Client.MonoBehaviours.Settings.Instance.matchMakingTime + 1)
				{
					fakeState = FakeState.Found;
					stateTime = 0;
					mainMenuManager.mainMenuAudioManager.PlayMatchFound();
				}
			}

			if (fakeState == FakeState.Found && stateTime >= 1)
			{
				Main.LoadGame(Main.GameType.Multiplayer);
			}
		}

		public void Play()
		{
			if (fakeState == FakeState.Idle)
			{
				mainMenuManager.lobbyNetworkManager.ResetReceivedServerState();
				var matchMakingStatus = mainMenuManager.lobbyNetwork.MatchMakingStatus;

				if (matchMakingStatus == MatchMakingStatus.Failed ||
				    matchMakingStatus == MatchMakingStatus.Idle ||
				    matchMakingStatus == MatchMakingStatus.MatchNotFound)
				{
					// The first three matches use the tutorial queue: a PlayedMatchCount of 2
					// gives TutorialMatch, 3 gives DeathMatch.
					if (mainMenuManager.lobbyNetwork.PlayedMatchCount < 3)
						mainMenuManager.lobbyNetwork.StartMatchMaking("TutorialMatch");
					else
						mainMenuManager.lobbyNetwork.StartMatchMaking("DeathMatch");
					stateTime = 0;
					fakeState = FakeState.Search;
					Client.Analytics.AnalyticsData analyticsData = new Client.Analytics.AnalyticsData("MatchSearchingStarted");

					mainMenuManager.lobbyNetwork.SendAnalyticsEvent(analyticsData);
				}
			}
		}

		public enum FakeState
		{
			Idle,
			Search,
			Found
		};
	}
}
