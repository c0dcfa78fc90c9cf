/*
 * Shows the player's level, an experience label and a bar for the progress made inside the current
 * level. Awake looks up the child widgets and forwards clicks on the block's own button as
 * OnClick, so Set needs Awake to have run first.
 */
using System;
using Client.Lobby.CharLevel;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Level
{
    /// <summary>
    /// Head view block with the player's level and the experience gained towards the next one
    /// </summary>
    internal class PlayerLevelBlock : MonoBehaviour
    {
        public event Action OnClick;

        private ITextMeshProUGUIAdapter levelLabel;
        private ITextMeshProUGUIAdapter expLabel;
        private Image expFill;

        public void Set(LevelsInfo levelsInfo, ProfileLevelInfo profileLevelInfo)
        {
            levelLabel.Text = profileLevelInfo.level.ToString();
            // At or above the maximum level there is no next requirement, so the label shows the
            // raw experience and the bar is full.
            if (profileLevelInfo.level >= levelsInfo.MaxLevel)
            {
                expLabel.Text = profileLevelInfo.experience.ToString();
                expFill.fillAmount = 1f;
                return;
            }

            var currentLevelExp = levelsInfo.GetLevelInfo(profileLevelInfo.level).expRequirement;
            var nextLevelExp = levelsInfo.GetLevelInfo(profileLevelInfo.level + 1).expRequirement;
            expLabel.Text = string.Format("{0}/{1}", profileLevelInfo.experience, nextLevelExp);
            var levelExp = nextLevelExp - currentLevelExp;
            // The bar measures progress between the two requirements: with current 100, next 300
            // and experience 150, the fill is 50/200 = 0.25. A gap of zero or less shows a full
            // bar instead.
            expFill.fillAmount = levelExp > 0 ? (float)(profileLevelInfo.experience - currentLevelExp) / levelExp : 1f;
        }

        private void Awake()
        {
            levelLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("LevelText");
            expLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("ExpText");
            expFill = transform.FindChildComponent<Image>("ExpFill");
            GetComponent<Button>().onClick.AddListener(() => OnClick?.Invoke());
        }
    }
}
