/*
 * Shows a stealth icon above the local avatar while its stealth progress is above zero, fading it
 * in and out. Update runs each frame: it hides the icon if there is no local avatar, fades it in
 * and moves it to the avatar's screen position during stealth, and fades it out afterwards. The
 * enabled flag keeps the fade-out running after stealth ends.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class StealthImage
    {
        readonly HUDView hud;
        readonly GameObject gameObject;
        readonly Image image;

        /// <summary>
        /// True from the first stealth frame until the fade-out reaches zero.
        /// </summary>
        bool enabled;
        
        internal StealthImage(HUDView hud)
        {
            this.hud = hud;
            
            GameObject prefab = Resources.Load<GameObject>("Prefabs/UI/HUD/StealthImage");
            gameObject = Object.Instantiate(prefab, hud.canvas.transform, false);
            
            gameObject.SetActive(false);
            
            image = gameObject.transform.Find<Image>("Image");

            // Later siblings draw on top in Unity UI, so the icon sits just above the HP bar.
            gameObject.transform.SetSiblingIndex(hud.playerHPProgressBar.transform.GetSiblingIndex() + 1);
        }

        internal void Update()
        {
            AvatarController controller = hud.gameManager.AvatarManager.LocalAvatar;

            if (controller == null)
            {
                gameObject.SetActive(false);
                return;
            }

            var isStealth = controller.StealthModeInvisibleProgress > 0;
            
            // With no stealth and no fade-out in progress there is nothing to update.
            if (!isStealth && !enabled)
                return;

            if (isStealth)
            {
                // On entering stealth the icon restarts from fully transparent.
                if (!enabled)
                {
                    gameObject.SetActive(true);
                    enabled = true;
                    image.color = new Color(1, 1, 1, 0);
                }
                
                // Projects a point 3.4 units above the character to screen space so the icon
                // follows it.
                gameObject.transform.position =
                    Camera.main.WorldToScreenPoint(controller.character.transform.position + new Vector3(0, 3.4f, 0));
                
                // Alpha rises 2 per second, so the fade-in takes 0.5 s; the cap keeps it at 1.
                var alpha = image.color.a + Time.deltaTime * 2;
                
                if (alpha > 1)
                    alpha = 1;
                
                image.color = new Color(1, 1, 1, alpha);
                return;
            }

            // Fades out at the same rate; at zero or below it deactivates and clears enabled
            // instead of setting the color.
            var newAlpha = image.color.a - Time.deltaTime * 2;

            if(newAlpha <= 0)
            {
                enabled = false;
                gameObject.SetActive(false);
                return;
            }
            
            image.color = new Color(1, 1, 1, newAlpha);
        }
    }
}
