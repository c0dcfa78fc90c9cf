/*
 * Each Update shows the local profile's display name in the header label, or blanks it while the
 * lobby is disconnected or unauthorized.
 */
using Client.Network.Lobby;

namespace Client.MainMenu.UI
{
	class PlayerName
	{
		private readonly MainMenuManager mainMenuManager;
		private readonly Client.UI.ITextMeshProUGUIAdapter playerName;

		internal PlayerName(MainMenuManager mainMenuManager)
		{
			this.mainMenuManager = mainMenuManager;
			playerName = Client.UI.UiExtensions.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>(mainMenuManager.canvasTransform, "Head/Content/PlayerName");
		}

		internal void Update()
		{
			if (mainMenuManager.lobbyNetwork.NetworkStatus != LobbyNetworkStatus.Connected ||
			    !mainMenuManager.lobbyNetwork.IsAuthorized)
			{
				// Cleared every frame here, so a previous name does not linger after a disconnect.
				playerName.Text = "";
				return;
			}

			playerName.Text = mainMenuManager.lobbyNetwork.LocalProfile.displayName;
		}
	}
}
