/*
 * Wraps the main menu's play button. It takes a click handler and keeps the button unclickable
 * until the lobby connection is up and authorized. It shows or hides the button by toggling its
 * game object.
 */
using Client.Network.Lobby;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
    internal class PlayButton : MenuView
    {
        private readonly MainMenuManager mainMenuManager;

        private readonly Button button;

        internal PlayButton(MainMenuManager mainMenuManager, UnityAction onClick) :
            base(mainMenuManager.canvasTransform, "Prefabs/UI/MainMenu/PlayButton")
        {
            this.mainMenuManager = mainMenuManager;
            var loginScreenObject = mainMenuManager.canvasTransform.Find("PlayButton").gameObject;
            button = Transform.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            // Starts disabled and only Update enables it, so the owner has to call Update for the
            // button to become usable.
            button.interactable = false;
            Transform.GetComponent<UnityEngine.CanvasGroup>().alpha = 1;
        }

        internal void Update()
        {
            // Recomputed on each call, so losing the connection or authorization disables the
            // button again.
            button.interactable = mainMenuManager.lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected &&
                                  mainMenuManager.lobbyNetwork.IsAuthorized;
        }

        public override void Show()
        {
            // The guard makes repeated Show calls harmless.
            if (enabled)
                return;

            Transform.gameObject.SetActive(true);
            enabled = true;
        }

        public override void Hide()
        {
            if (!enabled)
                return;

            Transform.gameObject.SetActive(false);
            enabled = false;
        }
    }
}
