/*
 * Instantiates an activate button prefab from Resources under the HUD canvas and shows or hides it
 * only through an alpha-scale concealer, whose updates the HUD is given to drive.
 */
using Client.UI.Concealers;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    internal class ActivateButton
    {
        private Button button;
        private IObjectConcealer buttonConcealer;

        internal ActivateButton(HUDView hud)
        {
            var buttonRes = Resources.Load<Button>("Prefabs/UI/HUD/ActivateButton");
            button = Object.Instantiate(buttonRes, hud.canvas.transform);
            buttonConcealer = new AlphaScaleConcealer(button.gameObject, false);
            buttonConcealer.SetUpdater(hud);
        }

        internal void Show()
        {
            buttonConcealer.Show();
        }

        internal void Hide()
        {
            buttonConcealer.Hide();
        }

        /// <summary>
        /// Returns the instantiated button's own click event, so callers attach listeners there
        /// directly.
        /// </summary>
        internal Button.ButtonClickedEvent OnClick => button.onClick;
    }
}
