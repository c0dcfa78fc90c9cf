/*
 * Shows the death screen with the cause of death and a countdown to respawn. ShowKilledByPlayer or
 * ShowKilledByForce sets the text and starts the countdown. Update ticks the countdown each frame
 * and hides the screen when it runs out, and Hide closes the screen early.
 */
using Client.Network.Game;
using Client.UI;
using Client.UI.Concealers;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class RespawnTimer
    {
        private Text youKilledByLabel;
        private Text timeLeftLabel;
        private float timeLeft;
        private int lastTimeLeft;

        private readonly IObjectConcealer concealer;


        // Public methods

        public RespawnTimer(HUDView hud)
        {
            var root = UnityEngine.Object.Instantiate(Resources.Load<Transform>(Client.UI.ResourcesInfo.respawnTimerPrefabPath), hud.canvas.transform, false);
            youKilledByLabel = root.FindChildComponent<Text>("KilledBy");
            timeLeftLabel = root.FindChildComponent<Text>("RespawnTimer");

            var concealer = new AlphaScaleConcealer(root.gameObject, false);
            concealer.SetUpdater(hud);
            this.concealer = concealer;
        }

        public void ShowKilledByPlayer(string killerName, float timeout)
        {
            // The killer's name is wrapped in a rich-text red color tag.
            youKilledByLabel.text = string.Format("ВАС УБИЛ ИГРОК\n<color=red>{0}</color>", killerName);
            ShowMessage(timeout);
        }

        public void ShowKilledByForce(DamageSource damageSource, float timeout)
        {
            switch (damageSource)
            {
                case DamageSource.Height:
                    youKilledByLabel.text = string.Format("Вы упали и разбились");
                    break;
                case DamageSource.Vehicle:
                    youKilledByLabel.text = string.Format("Вы попали под машину и погибли!");
                    break;
                case DamageSource.VehicleExplosion:
                    youKilledByLabel.text = string.Format("Вас убило взрывной волной!");
                    break;
                case DamageSource.Zone:
                    youKilledByLabel.text = string.Format("Вы погибли под воздействием зоны");
                    break;
                default:
                    // Damage sources without a message here throw instead of showing the screen.
                    throw new System.NotImplementedException();
            }
            ShowMessage(timeout);
        }

        public void Update()
        {
            // Once the countdown has reached 0 nothing happens, so the label keeps its last value.
            if (timeLeft <= 0)
            {
                return;
            }
            timeLeft -= Time.deltaTime;
            // The frame that crosses zero clamps the time to 0 and hides the screen, and only that
            // frame does so.
            if (timeLeft < 0)
            {
                timeLeft = 0;
                concealer.Hide();
            }
            // Whole seconds left, wrapped at 60; 10.3 s shows 10. The text is rebuilt only when
            // that number changes.
            int restart = (int)timeLeft % 60;
            if (restart != lastTimeLeft)
            {
                lastTimeLeft = restart;
                timeLeftLabel.text = string.Format("Возрождение через: {0}", restart);
            }
        }

        public void Hide()
        {
            concealer.Hide();
        }


        // Private methods

        private void ShowMessage(float timeout)
        {
            timeLeft = timeout;
            concealer.Show();
        }
    }
}
