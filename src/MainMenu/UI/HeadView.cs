/*
 * Drives the main menu header. The constructor loads the head prefab under the manager's canvas,
 * finds the currency texts, buttons, level and rating blocks and tooltip, and wires their clicks
 * to the public events or to opening the shop. Update is meant to be called repeatedly. Each call
 * syncs the silver and gold texts with the local profile, shows the rating tooltip only while the
 * weekly event window is visible, and enables the blick animation when a level reward is
 * claimable. glowState links RatingAccessed, Update and ResetGlow, so unlocking rating after a
 * lock lights the glow once.
 */
using System;
using Client.Lobby.CharLevel;
using Client.MainMenu.UI.Level;
using Client.MainMenu.UI.Rating;
using Client.UI;

using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
	class HeadView : MenuView
	{
		private readonly MainMenuManager mainMenuManager;
		private readonly ITextMeshProUGUIAdapter silverText;
		private readonly ITextMeshProUGUIAdapter goldText;
		private readonly GameObject settingsButtonObject;
		private readonly GameObject returnButtonObject;
		private readonly BlickAnimationPlayer blickAnimationPlayer;

		public event Action OnSettingsClick;
		public event Action OnRatingBlockClick;
		public event Action OnBackButtonClick;
		public event Action OnLevelBlockClick;

		Animator glowAnimator = null;

		/// <summary>
		/// Both start at 0 to match the "0" the constructor writes, so a text changes only once the
		/// profile value differs.
		/// </summary>
		uint lastSilver = 0;
		uint lastGold = 0;

		PlayerLevelBlock levelBlock;
		PlayerRatingBlock ratingBlock;

		/// <summary>
		/// 0 means nothing is pending, 1 means rating was locked, and 2 means it was unlocked after
		/// that lock. Update acts on any value above 1.
		/// </summary>
		int glowState = 0;

		public bool RatingAccessed
		{
			get => ratingBlock.lockObject.activeSelf == false;
			// Locking always arms state 1. Unlocking advances to 2 only from 1, so an unlock
			// without a prior lock never triggers the glow. Example: false then true gives 0, then
			// 1, then 2, and the next Update fires the glow.
			set
			{
				if (value == false)
				{
					glowState = 1;
				}
				else if (glowState== 1)
				{
					glowState = 2;
				}

				ratingBlock.lockObject.SetActive(!value);
			}
		}

		public HeadView(MainMenuManager mainMenuManager) : base(mainMenuManager.canvasTransform, "Prefabs/UI/MainMenu/Head")
		{
			this.mainMenuManager = mainMenuManager;

			//UI

			blickAnimationPlayer = Transform.GetComponentInChildren<BlickAnimationPlayer>();
			blickAnimationPlayer.Reset();

			silverText = Transform.Find<ITextMeshProUGUIAdapter>("Content/SilverText");
			goldText = Transform.Find<ITextMeshProUGUIAdapter>("Content/GoldText");
			silverText.Text = "0";
			goldText.Text = "0";

			settingsButtonObject = Transform.Find("Content/IconSettings").gameObject;
			settingsButtonObject.GetComponent<Button>().onClick.AddListener(OnSettingsButtonClick);

			Transform.Find<Button>("Content/IconGold").onClick.AddListener(() => { ShowShop("Gold"); });
			Transform.Find<Button>("Content/IconSilver").onClick.AddListener(() => { ShowShop("Silver"); });

			returnButtonObject = Transform.Find("Content/IconReturn").gameObject;
			returnButtonObject.GetComponent<Button>().onClick.AddListener(() =>
			{
				OnBackButtonClick?.Invoke();
			});

			// The header starts in the main state. SetStateBack swaps this button in for settings.
			returnButtonObject.SetActive(false);

			levelBlock = Transform.FindChildComponent<PlayerLevelBlock>("Content/LevelBlock");
			levelBlock.OnClick += () =>
			{
				OnLevelBlockClick?.Invoke();
			};

			ratingBlock = Transform.FindChildComponent<PlayerRatingBlock>("Content/RatingBlock");
			ratingBlock.OnClick += () =>
			{
				// Clicking the rating block cancels any pending or shown glow and hides the
				// tooltip before listeners are told.
				ResetGlow();
				OnRatingBlockClick?.Invoke();
			};

			tooltipParentCanvasGroup = Transform.Find("Content/RatingBlock/TooltipParent").GetComponent<CanvasGroup>();
			tooltip = tooltipParentCanvasGroup.transform.Find("Tooltip").gameObject;
			var tooltipAnim = tooltip.GetComponent<Animation>();

			// Clicking the locked rating plays the tooltip animation, but a running animation is
			// not restarted.
			ratingBlock.lockObject.GetComponent<Button>().onClick.AddListener(() =>
			{
				if (!tooltipAnim.isPlaying)
				{
					tooltipAnim.Play();
				}
			});

			glowAnimator = ratingBlock.transform.Find("Glow").GetComponent<Animator>();

		}

		internal void ResetGlow()
		{
			glowState = 0;

			tooltip.GetComponent<Animation>().Stop();
			tooltip.GetComponent<CanvasGroup>().alpha = 0;
			glowAnimator.SetBool("Enabled", false);
		}

		internal void Update()
		{
			// The tooltip parent is visible only while the weekly event window is. The tooltip
			// keeps its own alpha underneath.
			tooltipParentCanvasGroup.alpha = (mainMenuManager.weeklyEventInfoWindow.IsVisible ? 1 : 0);


			if (glowState > 1)
			{
				// Returning to 0 makes the glow and tooltip fire once per unlock.
				glowState = 0;

				tooltip.GetComponent<Animation>().Stop();
				tooltip.GetComponent<CanvasGroup>().alpha = 1;

				tooltip.GetComponentInChildren<ITextMeshProUGUIAdapter>().Text = LocalizationManager.GetLocalizedValue("ratingAvailableTooltip");
				glowAnimator.SetBool("Enabled", true);
			}

			var lobbyNetwork = mainMenuManager.lobbyNetwork;
			var profile = lobbyNetwork.LocalProfile;
			if (profile.silver != lastSilver)
			{
				lastSilver = profile.silver;
				silverText.Text = lastSilver.ToString();
			}

			if (profile.gold != lastGold)
			{
				lastGold = profile.gold;
				goldText.Text = lastGold.ToString();
			}

			var maxLevel = lobbyNetwork.LevelsInfo.MaxLevel;
			// Checks levels 1 through MaxLevel inclusive. The first claimable reward enables blick
			// and returns early. Otherwise, including when MaxLevel is 0, blick is disabled.
			for (var l = 1; l <= maxLevel; ++l)
			{
				if (mainMenuManager.lobbyNetwork.LocalProfile.levelInfo.IsRewardAvailable(l))
				{
					blickAnimationPlayer.enabled = true;
					return;
				}
			}
			blickAnimationPlayer.enabled = false;
		}

		private CanvasGroup tooltipParentCanvasGroup;

		private GameObject tooltip;

		public void SetRatingBlock(int playersRankNum, int playersLeagueNum, int score)
		{
			ratingBlock.Set(playersRankNum, playersLeagueNum, score);
		}

		public void SetLevelBlock(LevelsInfo levelsInfo, ProfileLevelInfo profileLevelInfo)
		{
			levelBlock.Set(levelsInfo, profileLevelInfo);
		}

		private void OnSettingsButtonClick()
		{
			OnSettingsClick?.Invoke();
		}

		private void ShowShop(string category)
		{
			mainMenuManager.ShowShop(category);
			// Gold and silver icons send the same ShowShop event, without the category.
			var ev = new Client.Analytics.AnalyticsData("ShowShop");
			mainMenuManager.lobbyNetwork.SendAnalyticsEvent(ev);
		}

		internal void SetStateMain()
		{
			settingsButtonObject.SetActive(true);
			returnButtonObject.SetActive(false);
		}

		internal void SetStateBack()
		{
			settingsButtonObject.SetActive(false);
			returnButtonObject.SetActive(true);
		}
	}
}
