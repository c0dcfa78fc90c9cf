/*
 * Shows an overlay while the multiplayer manager is busy or disconnected, counting unscaled time
 * since it appeared. Under 15 seconds it shows a waiting message and a rounded-up seconds count.
 * From 15 seconds it marks the manager disconnected and shows a button that loads the main menu.
 * Each opening and closing is reported to the manager with a running window index, and each busy
 * frame's time is added to the manager's total.
 */
using Client.Game;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MonoBehaviours.UI
{
    public class DisconnectWindow : MonoBehaviour
    {
        internal MultiplayerGameManager multiplayerGameManager;
        private CanvasGroup canvasGroup;
        private ITextMeshProUGUIAdapter connectionText;
        private ITextMeshProUGUIAdapter timerText;
        private Button button;
        /// <summary>
        /// Zero means the overlay is closed; it is reset when the manager stops being busy.
        /// </summary>
        private float disconnectionTime = 0f;

        private const float DisconnectAfter = 15f;
        private int windowIndex;


        private void Awake()
        {
            canvasGroup = transform.GetComponent<CanvasGroup>();
            connectionText = transform.FindChildComponent<ITextMeshProUGUIAdapter>("ConnectionText");
            timerText = transform.FindChildComponent<ITextMeshProUGUIAdapter>("TimerText");
            button = transform.FindChildComponent<Button>("Button");
            button.onClick.AddListener(ToMainMenu);
        }

        private void Update()
        {
            if (multiplayerGameManager == null)
            {
                return;
            }
            var isBusy = multiplayerGameManager.IsBusy || multiplayerGameManager.IsDisconnected;
            canvasGroup.alpha = isBusy ? 1 : 0;
            canvasGroup.blocksRaycasts = isBusy;

            if (!isBusy)
            {
                // A close is reported only after an opening, and carries how long the overlay was
                // up.
                if (disconnectionTime > 0)
                {
                    multiplayerGameManager.DisconnectWindowStateChange(false, windowIndex, disconnectionTime);
                }

                disconnectionTime = 0;
            }
            else
            {
                // This holds only on the first busy frame, so each opening is reported once, with
                // the index raised first.
                if (disconnectionTime == 0)
                {
                    multiplayerGameManager.DisconnectWindowStateChange(true, ++windowIndex, 0);
                }

                // Unscaled time keeps counting while the game's time scale is zero.
                disconnectionTime += Time.unscaledDeltaTime; 
                multiplayerGameManager.AddDisconnectTime(Time.unscaledDeltaTime);

                if (disconnectionTime < DisconnectAfter)
                {
                    connectionText.Text = "Waiting for connection...";
                    timerText.Text = Mathf.CeilToInt(disconnectionTime) + "s";
                    button.gameObject.SetActive(false);
                }
                else
                {
                    // Once set, this keeps isBusy true on later frames, so the overlay stays up
                    // until the manager clears the flag.
                    multiplayerGameManager.IsDisconnected = true;

                    connectionText.Text = "You are disconnected";
                    button.gameObject.SetActive(true);
                }
            }
        }

        private void ToMainMenu()
        {
            Main.LoadMainMenu();
        }
    }
}
