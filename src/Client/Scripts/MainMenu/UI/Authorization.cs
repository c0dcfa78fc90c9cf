/*
 * Runs the main menu's login window. One button starts a VkApi login, which may wait for the
 * platform before the lobby login is sent. The other registers a guest account through
 * lobbyNetwork. While a lobby login is pending, a spinning image and status text are shown. Update
 * must run each frame: it spins the image, gates the buttons on the lobby connection, counts down
 * the VkApi wait, and sends a guest login when there is no window.
 */
using Client.Network;
using Client.Network.Lobby;
using Client.Network.Responses.Lobby;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
	class Authorization
	{
		private readonly MainMenuManager mainMenuManager;
		private GameObject authorizationWindow;
		private GameObject vkButtonObject;
		private GameObject guestButtonObject;
		private Button vkButton;
		private Button guestButton;
		private Text stateText;
		private RectTransform stateImageTransform;
		/// <summary>
		/// Countdown of counted Update calls before VkApi is checked; 0 means no wait. Set to 2 on
		/// a click, it reaches 0 on the second counted Update.
		/// </summary>
		private byte waitVkLogin = 0;
		/// <summary>
		/// True from sending a lobby login until its callback runs; while true, Update skips the
		/// countdown and the windowless guest login.
		/// </summary>
		private bool authorizationInProgress = false;

		internal Authorization(MainMenuManager mainMenuManager)
		{
			this.mainMenuManager = mainMenuManager;
		}

		private void CreateAuthorizationWindow()
		{
			authorizationWindow =
				UnityEngine.Object.Instantiate(
					Resources.Load<GameObject>("Prefabs/UI/MainMenu/AuthorizationWindow"),
					mainMenuManager.canvasTransform, false);
			stateText = authorizationWindow.transform.Find<Text>("State");
			stateText.enabled = false;
			stateImageTransform = authorizationWindow.transform.Find<RectTransform>("StateImage");
			stateImageTransform.gameObject.SetActive(false);
			vkButtonObject = authorizationWindow.transform.Find("VkButton").gameObject;
			guestButtonObject = authorizationWindow.transform.Find("GuestButton").gameObject;
			vkButton = vkButtonObject.GetComponent<Button>();
			// A click hides both buttons first, so no second login can start. If VkApi is already
			// logged in, the lobby login goes out at once; otherwise the countdown is armed.
			vkButton.onClick.AddListener(() =>
			{
				HideAuthButtons();
				if (VkApi.IsLoggedIn())
				{
					LoginVk();
				}
				else
				{
					stateImageTransform.gameObject.SetActive(true);
					stateText.enabled = true;
					stateText.text = "Ожидание платформы VK...";
					waitVkLogin = 2;
					VkApi.Login();
				}
			});
			guestButton = guestButtonObject.GetComponent<Button>();
			guestButton.onClick.AddListener(() =>
			{
				HideAuthButtons();
				RegisterGuestAccount();
			});
		}

		private void HideAuthButtons()
		{
			vkButtonObject.SetActive(false);
			guestButtonObject.SetActive(false);
		}

		private void ShowAuthButtons()
		{
			vkButtonObject.SetActive(true);
			guestButtonObject.SetActive(true);
		}

		private void RegisterGuestAccount()
		{
			stateImageTransform.gameObject.SetActive(true);
			stateText.enabled = true;
			stateText.text = "Регистрация аккаунта гостя...";
			authorizationInProgress = true;
			mainMenuManager.lobbyNetwork.LoginGuest((LoginResponse response) =>
			{
				authorizationInProgress = false;
				// On error the spinner and text are hidden and the buttons return so the player
				// can retry. On success the window is destroyed and the field cleared, which ends
				// Update's window branch.
				if (response.HasError)
				{
					Debug.LogError("Account registration error! Details: " + response.error);
					stateImageTransform.gameObject.SetActive(false);
					stateText.enabled = false;
					ShowAuthButtons();
					return;
				}
				stateImageTransform.gameObject.SetActive(false);
				stateText.enabled = false;
				Object.Destroy(authorizationWindow);
				authorizationWindow = null;
			});
		}

		private void LoginVk()
		{
			stateImageTransform.gameObject.SetActive(true);
			stateText.enabled = true;
			stateText.text = "Получение информации об аккаунте VK...";
			authorizationInProgress = true;
			mainMenuManager.lobbyNetwork.LoginVk(VkApi.AccessToken, (LoginResponse response) =>
			{
				authorizationInProgress = false;
				// Same outcome handling as the guest registration, with the VkApi access token
				// sent to the lobby.
				if (response.HasError)
				{
					Debug.LogError("VK auth failed! Details: " + response.error);
					stateImageTransform.gameObject.SetActive(false);
					stateText.enabled = false;
					ShowAuthButtons();
					return;
				}
				stateImageTransform.gameObject.SetActive(false);
				stateText.enabled = false;
				Object.Destroy(authorizationWindow);
				authorizationWindow = null;
			});
		}

		internal void Update()
		{
			if (authorizationWindow != null)
			{
				if (mainMenuManager.lobbyNetwork.IsAuthorized)
				{
					Object.Destroy(authorizationWindow);
					authorizationWindow = null;
					return;
				}
				else
				{
					var lobbyNetworkConnected = mainMenuManager.lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected;
					// Rechecked every frame, so the buttons can be clicked only while the lobby is
					// connected.
					vkButton.interactable = lobbyNetworkConnected;
					guestButton.interactable = lobbyNetworkConnected;
					if (stateImageTransform.gameObject.activeSelf)
					{
						// Turns the spinner 360 degrees per second around the Z axis.
						stateImageTransform.Rotate(new Vector3(0, 0, 1), Time.deltaTime * 360);
					}
				}
			}

			if (mainMenuManager.lobbyNetwork.IsAuthorized || authorizationInProgress)
			{
				return;
			}

			// When the count runs out, a logged-in VkApi gets the lobby login. Otherwise the
			// status is hidden and the buttons come back.
			if (waitVkLogin > 0)
			{
				--waitVkLogin;
				if (waitVkLogin == 0)
				{
					if (VkApi.IsLoggedIn())
					{
						LoginVk();
					}
					else
					{
						stateImageTransform.gameObject.SetActive(false);
						stateText.enabled = false;
						ShowAuthButtons();
					}
				}
				else
				{
					return;
				}
			}

			// With no window, a connected but unauthorized lobby gets a guest login. Setting
			// authorizationInProgress first stops later frames from sending another before the
			// callback; errors are only logged.
			if (authorizationWindow == null
			    && mainMenuManager.lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected
			    && !mainMenuManager.lobbyNetwork.IsAuthorized
			    && !authorizationInProgress)
			{
				authorizationInProgress = true;
				mainMenuManager.lobbyNetwork.LoginGuest((LoginResponse response) =>
				{
					authorizationInProgress = false;
					if (response.HasError)
					{
						Debug.LogError("Account registration error! Details: " + response.error);
						return;
					}
				});
			}
		}
	}
}
