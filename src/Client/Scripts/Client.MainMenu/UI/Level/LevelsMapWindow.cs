/*
 * Builds a horizontal strip of level elements cloned from a template, one for each level up to the
 * maximum. Each element shows its first reward, a lock and a reward button. Init creates any
 * missing elements and refreshes every element from the levels info and the profile level info,
 * and later calls reuse elements that already exist. Show scrolls to TargetLevel, or to the
 * profile level kept by the last Init when TargetLevel is not positive. A reward button raises
 * OnGetLevelRewardClick with its element's level.
 */
using System;
using System.Collections.Generic;
using Client.Lobby;
using Client.Lobby.CharLevel;
using Client.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Level
{
    /// <summary>
    /// Map of the levels with their rewards; a reward the profile can take has its button
    /// </summary>
    internal class LevelsMapWindow : MenuView
    {
        private const string rewardIconsPath = "UI/RewardIcons/";

        private class LevelElement
        {
            public RectTransform transform;
            public ITextMeshProUGUIAdapter levelLabel;
            public DownloadableIcon rewardIcon;
            public ITextMeshProUGUIAdapter rewardCountLabel;
            public GameObject lockedObject;
            public Button getRewardButton;
        }

        private readonly RectTransform content;
        private readonly GameObject levelTemplate;
        private readonly ScrollRect scrollRect;
        private readonly List<LevelElement> levelElements = new List<LevelElement>();
        private int profileLevel;

        public event Action<int> OnGetLevelRewardClick;

        /// <summary>
        /// Stays -1 until Init copies the version from the profile level info.
        /// </summary>
        public float ProfileLevelVersion { get; private set; } = -1;

        /// <summary>
        /// Level the map is scrolled to when shown, -1 for the profile's level
        /// </summary>
        public int TargetLevel { get; set; } = -1;

        public LevelsMapWindow(Transform parent) : base(parent, "Prefabs/UI/MainMenu/LevelsMapWindow")
        {
            scrollRect = Transform.FindChildComponent<ScrollRect>("ScrollView");
            content = Transform.FindChildComponent<RectTransform>("ScrollView/Viewport/Content");
            levelTemplate = content.Find("Level").gameObject;
            // The template is only cloned; hiding it keeps it out of the strip.
            levelTemplate.SetActive(false);
        }

        public void Init(LevelsInfo levelsInfo, ProfileLevelInfo profileLevelInfo)
        {
            ProfileLevelVersion = profileLevelInfo.version;
            profileLevel = profileLevelInfo.level;

            for (var level = 1; level <= levelsInfo.MaxLevel; level++)
            {
                // Elements are indexed by level minus one. Only missing elements are created, so a
                // repeated Init refills the existing ones.
                if (levelElements.Count < level)
                {
                    levelElements.Add(CreateLevelElement(level));
                }

                var element = levelElements[level - 1];
                var levelInfo = levelsInfo.GetLevelInfo(level);
                RewardInfo.VirtualGood reward;
                var hasReward = GetFirstReward(levelInfo, out reward);
                element.rewardIcon.gameObject.SetActive(hasReward);
                // The count shows only for quantities above 1: a quantity of 3 gives "x3", and a
                // quantity of 1 gives an empty label.
                element.rewardCountLabel.Text = hasReward && reward.quantity > 1 ? "x" + reward.quantity : string.Empty;
                if (hasReward)
                {
                    element.rewardIcon.DownloadIcon(rewardIconsPath + reward.name);
                }

                // A level is locked when it is above the profile level. The reward button depends
                // only on IsRewardAvailable, not on the lock.
                element.lockedObject.SetActive(level > profileLevelInfo.level);
                element.getRewardButton.gameObject.SetActive(profileLevelInfo.IsRewardAvailable(level));
            }
        }

        public override void Show()
        {
            base.Show();
            // A TargetLevel of 0 or -1 falls back to the profile level.
            var level = TargetLevel > 0 ? TargetLevel : profileLevel;
            if (levelElements.Count > 1 && level > 0)
            {
                // With 10 elements, level 4 gives 3/9 ≈ 0.33, level 1 gives 0 and level 10 gives
                // 1. The clamp pins higher levels to the end, and the Count check avoids dividing
                // by zero with a single element.
                scrollRect.horizontalNormalizedPosition = Mathf.Clamp01((float)(level - 1) / (levelElements.Count - 1));
            }
        }

        private LevelElement CreateLevelElement(int level)
        {
            var elementObject = UnityEngine.Object.Instantiate(levelTemplate, content, false);
            elementObject.name = "Level" + level;
            elementObject.SetActive(true);
            var elementTransform = elementObject.transform;
            var element = new LevelElement
            {
                transform = (RectTransform)elementTransform,
                levelLabel = elementTransform.FindChildComponent<ITextMeshProUGUIAdapter>("LevelText"),
                rewardIcon = elementTransform.FindChildComponent<DownloadableIcon>("Reward/ImageFill/Image"),
                rewardCountLabel = elementTransform.FindChildComponent<ITextMeshProUGUIAdapter>("Reward/CountText"),
                lockedObject = elementTransform.Find("Locked").gameObject,
                getRewardButton = elementTransform.FindChildComponent<Button>("GetRewardButton")
            };
            element.levelLabel.Text = level.ToString();
            // Each listener captures its own level parameter, so every button reports the level it
            // was created for.
            element.getRewardButton.onClick.AddListener(() => OnGetLevelRewardClick?.Invoke(level));

            var width = element.transform.sizeDelta.x;
            // Elements are placed by level and width: with a width of 100, level 3 is centred at x
            // 250 and the content grows to 300, which covers the newest element.
            element.transform.anchoredPosition = new Vector2(width * (level - 0.5f), element.transform.anchoredPosition.y);
            content.sizeDelta = new Vector2(width * level, content.sizeDelta.y);
            return element;
        }

        /// <summary>
        /// Takes the first virtual good reward, otherwise the first currency reward (stored as the
        /// same VirtualGood type). Returns false with a default value when a level has neither.
        /// </summary>
        private static bool GetFirstReward(LevelInfo levelInfo, out RewardInfo.VirtualGood reward)
        {
            if (levelInfo.vGoodsReward != null && levelInfo.vGoodsReward.Length > 0)
            {
                reward = levelInfo.vGoodsReward[0];
                return true;
            }

            if (levelInfo.currenciesReward != null && levelInfo.currenciesReward.Length > 0)
            {
                reward = levelInfo.currenciesReward[0];
                return true;
            }

            reward = default(RewardInfo.VirtualGood);
            return false;
        }
    }
}
