/*
 * Flashes a full-screen damage overlay when the local avatar loses health, then fades it out.
 * Update(AvatarController) raises the overlay's alpha based on the health lost since the previous
 * call. The parameterless Update lowers the alpha each frame.
 */
using Client.UI;
using UnityEngine;

namespace Client.Game.HUD
{
    class PlayerDamagedIndicator
    {
        public float maxAlpha = 0.35f;
        public float fadingSpeed = 1;
        public float alphaPointsPerHpOnHit = 0.125f;

        private readonly CanvasGroup effectCanvasGroup;
        private int lastHealthAmount;

        public PlayerDamagedIndicator(HUDView hud)
        {
            var prefab = Resources.Load<CanvasGroup>(Client.UI.ResourcesInfo.playerDamagedImgPrefabPath);
            effectCanvasGroup = UnityEngine.Object.Instantiate(prefab, hud.canvas.transform, false);
            effectCanvasGroup.name = prefab.name;
        }

        public void Update(AvatarController localAvatar)
        {
            var newHealthAmount = localAvatar.Health;
            // Only a health drop adds alpha, at 0.125 per point lost and capped at maxAlpha.
            // Losing 2 HP from 0 gives 0.25; losing 4 gives 0.5, which is cut to 0.35.
            // lastHealthAmount starts at 0, so the first call only records health.
            if (lastHealthAmount > newHealthAmount)
            {
                var delta = lastHealthAmount - localAvatar.Health;

                var newAlpha = effectCanvasGroup.alpha + delta * alphaPointsPerHpOnHit;
                if (newAlpha > maxAlpha)
                {
                    newAlpha = maxAlpha;
                }
                effectCanvasGroup.alpha = newAlpha;
            }

            lastHealthAmount = newHealthAmount;
        }

        public void Update()
        {
            if (effectCanvasGroup.alpha > 0)
            {
                // Fades by fadingSpeed alpha per second.
                effectCanvasGroup.alpha -= Time.deltaTime * fadingSpeed;
            }
        }
    }
}
