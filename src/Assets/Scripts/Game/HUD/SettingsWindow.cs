/*
 * Builds the in-match settings window and the button that opens it, both from prefabs placed on
 * the HUD canvas. The button listeners open, close or leave the match. Update lets Escape close
 * the window while it is open. IsActive reports whether the window is showing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class SettingsWindow
    {
        readonly GameObject window;
        internal readonly GameObject settingsButtonObject;

        internal bool IsActive => window.activeSelf;

        internal SettingsWindow(HUDView hud)
        {
            window = Object.Instantiate(
                Resources.Load<GameObject>("Prefabs/UI/HUD/Settings"), hud.canvas.transform, false);
            
            window.SetActive(false);

            // Leaving the match hides the window, sends the exit-match analytics event through the
            // game manager, then loads the main menu, in that order.
            window.transform.Find<Button>("Window/MainMenuButton").onClick.AddListener(() =>
            {
                window.SetActive(false);
                
				hud.gameManager.SendAnalyticsExitMatch();
				
                Main.LoadMainMenu();
            });

            window.transform.Find<Button>("Window/CloseButton").onClick.AddListener(() => { window.SetActive(false); });

            // The open button is a separate object on the canvas, so it stays visible while the
            // window is hidden.
            settingsButtonObject =
                Object.Instantiate(Resources.Load<GameObject>("Prefabs/UI/HUD/SettingsButton"), hud.canvas.transform,
                    false);
            
            settingsButtonObject.GetComponent<Button>().onClick.AddListener(() => { window.SetActive(true); });
        }

        internal void Update()
        {
            if (!window.activeSelf)
                return;

            // GetKey is true every frame the key is held, but once the window closes the check
            // above returns early.
            if (Input.GetKey(KeyCode.Escape))
                window.SetActive(false);
        }
    }
}
