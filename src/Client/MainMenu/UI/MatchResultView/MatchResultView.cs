/*
 * Builds and runs the post-match reward window. It has four cards (place, kills, survival time and
 * damage), each showing the value, stars, silver and experience. It also has a total silver label,
 * an optional chest and a LevelObjects panel for the experience bar. Init fills the cards from a
 * MatchResultInfo and passes the gained experience to the panel. Show starts a timed intro that
 * reveals the cards one by one, then the chest and the panel, which begins filling. Update reports
 * every level the bar crossed through OnLevelReceived, waits for ContinueExpApplying, and shows
 * the continue button once all experience is applied.
 */
using System;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharLevel;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.MatchResultView
{
	internal class MatchResultView : MenuView
	{
		ITextMeshProUGUIAdapter placeNumLabel;

		ITextMeshProUGUIAdapter killsNumLabel;

		ITextMeshProUGUIAdapter timeNumLabel;

		ITextMeshProUGUIAdapter damageNumLabel;

		ITextMeshProUGUIAdapter placeExpLabel;

		ITextMeshProUGUIAdapter killsExpLabel;

		ITextMeshProUGUIAdapter timeExpLabel;

		ITextMeshProUGUIAdapter damageExpLabel;

		ITextMeshProUGUIAdapter placeSilverLabel;

		ITextMeshProUGUIAdapter killsSilverLabel;

		ITextMeshProUGUIAdapter timeSilverLabel;

		ITextMeshProUGUIAdapter damageSilverLabel;

		GameObject[] expImages;

		StarsObject placeStarsObject;

		StarsObject killsStarsObject;

		StarsObject timeStarsObject;

		StarsObject damagesStarsObject;

		ITextMeshProUGUIAdapter totalRewardLabel;

		GameObject chestObject;

		Animation[] cardObjects;

		LevelObjects levelObjects;

		Button[] continueButtons;

		const float leagueBarAnimDelay = 1f;

		float startDelay = 0.5f;

		/// <summary>
		/// True from Show until UpdateEnableAnim or Skip finishes the intro; it keeps the continue
		/// button hidden and turns a continue click into a skip.
		/// </summary>
		bool showAnimPlaying;

		const float animsDelay = 0.5f;

		/// <summary>
		/// Time at which UpdateEnableAnim takes its next intro step.
		/// </summary>
		float nextAnimTime;

		bool enableChest;

		public event Action<int> OnLevelReceived;

		public event Action OnContinueClick;

		/// <summary>
		/// Set after levels are reported through OnLevelReceived; the bar then stays paused until
		/// ContinueExpApplying is called.
		/// </summary>
		public bool WaitingForContinue { get; private set; }

		public MatchResultView(Transform parent)
			: base(parent, "Prefabs/UI/MainMenu/MatchRewardView")
		{
			placeNumLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/PlaceCard/Mask/ValueLabel");
			killsNumLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/KillsCard/Mask/ValueLabel");
			timeNumLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/TimeCard/Mask/ValueLabel");
			damageNumLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/DamageCard/Mask/ValueLabel");
			placeExpLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/PlaceCard/Mask/ExpAmountLabel");
			killsExpLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/KillsCard/Mask/ExpAmountLabel");
			timeExpLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/TimeCard/Mask/ExpAmountLabel");
			damageExpLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/DamageCard/Mask/ExpAmountLabel");
			placeSilverLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/PlaceCard/Mask/SilverAmountLabel");
			killsSilverLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/KillsCard/Mask/SilverAmountLabel");
			timeSilverLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/TimeCard/Mask/SilverAmountLabel");
			damageSilverLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/DamageCard/Mask/SilverAmountLabel");
			// Index order here is place, kills, damage, time, which differs from the label order;
			// SetExpLabels relies on these indexes.
			expImages = new GameObject[4];
			expImages[0] = Transform.Find("WindowBg/PlaceCard/Mask/ExpImg").gameObject;
			expImages[1] = Transform.Find("WindowBg/KillsCard/Mask/ExpImg").gameObject;
			expImages[2] = Transform.Find("WindowBg/DamageCard/Mask/ExpImg").gameObject;
			expImages[3] = Transform.Find("WindowBg/TimeCard/Mask/ExpImg").gameObject;
			placeStarsObject = UiExtensions.FindChildComponent<StarsObject>(Transform, "WindowBg/PlaceCard/Mask/Stars");
			killsStarsObject = UiExtensions.FindChildComponent<StarsObject>(Transform, "WindowBg/KillsCard/Mask/Stars");
			timeStarsObject = UiExtensions.FindChildComponent<StarsObject>(Transform, "WindowBg/TimeCard/Mask/Stars");
			damagesStarsObject = UiExtensions.FindChildComponent<StarsObject>(Transform, "WindowBg/DamageCard/Mask/Stars");
			totalRewardLabel = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(Transform, "WindowBg/Button/TotalSilverLabel");
			levelObjects = UiExtensions.FindChildComponent<LevelObjects>(Transform, "WindowBg/LevelObjects");
			Transform transform = Transform.Find("WindowBg");
			chestObject = transform.Find("Chest").gameObject;
			// The first four children of WindowBg are taken as the animated cards; the first
			// card's active state also marks whether the intro has already run.
			cardObjects = new Animation[4];
			for (int i = 0; i < cardObjects.Length; i++)
			{
				cardObjects[i] = transform.GetChild(i).GetComponent<Animation>();
			}
			continueButtons = new Button[2];
			continueButtons[0] = UiExtensions.FindChildComponent<Button>(Transform, "WindowBg/Button");
			continueButtons[1] = UiExtensions.FindChildComponent<Button>(Transform, "Back");
			Button[] array = continueButtons;
			foreach (Button button in array)
			{
				// The main button and Back both go through OnContinueClicked, so either one can
				// skip or continue.
				button.onClick.AddListener(OnContinueClicked);
			}
			HideAnimName = "HideMenuAlpha";
		}

		public void Init(CharacterType characterType, MatchResultInfo matchResultInfo, ProfileLevelInfo profileLevelInfo, LevelsInfo levelsInfo)
		{
			// An active first card means the window was shown before, so cards, chest and level
			// panel are put back into their hidden state.
			if (cardObjects[0].gameObject.activeSelf)
			{
				Reset();
			}
			// The continue button stays hidden until Update finds all experience applied.
			continueButtons[0].gameObject.SetActive(false);
			placeNumLabel.Text = matchResultInfo.place.ToString();
			killsNumLabel.Text = matchResultInfo.killsCount.ToString();
			// lifeTime is read as seconds and shown as minutes:seconds, e.g. 125 gives 02:05.
			timeNumLabel.Text = $"{(int)matchResultInfo.lifeTime / 60:00}:{(int)matchResultInfo.lifeTime % 60:00}";
			damageNumLabel.Text = matchResultInfo.damage.ToString();
			placeStarsObject.Set(matchResultInfo.place);
			killsStarsObject.Set(matchResultInfo.killsCount);
			timeStarsObject.Set((int)matchResultInfo.lifeTime);
			damagesStarsObject.Set(matchResultInfo.damage);
			if (matchResultInfo.reward != null)
			{
				SetCurrencyLabels(matchResultInfo.reward.currencies);
			}
			if (matchResultInfo.experienceInfo.rewards != null)
			{
				SetExpLabels(matchResultInfo.experienceInfo, matchResultInfo.receivedExp);
			}
			InitChestReward(matchResultInfo.chest);
			levelObjects.Set(characterType, profileLevelInfo, levelsInfo, matchResultInfo.receivedExp);
			WaitingForContinue = false;
		}

		public void Update()
		{
			if (IsVisible)
			{
				UpdateEnableAnim();
				// Once the bar stops with levels queued, every level is reported in queue order,
				// and the view waits for ContinueExpApplying before filling further.
				if (!levelObjects.IsProgressbarPlaying && levelObjects.ReceivedLevelsCount != 0)
				{
					WaitingForContinue = true;
					while (levelObjects.ReceivedLevelsCount > 0)
					{
						this.OnLevelReceived(levelObjects.PopReceivedLevelNum());
					}
				}
				else if (!levelObjects.IsProgressbarPlaying && levelObjects.AllExpApplied && !showAnimPlaying)
				{
					// The continue button appears only after the intro has ended and the bar has
					// nothing left to apply.
					WaitingForContinue = false;
					continueButtons[0].gameObject.SetActive(levelObjects.AllExpApplied);
				}
			}
		}

		public override void Show()
		{
			base.Show();
			// Starts the intro only while the cards are hidden, that is after construction or
			// after Reset in Init.
			if (!cardObjects[0].gameObject.activeSelf)
			{
				PlayEnableAnim();
			}
		}

		public override void Hide()
		{
			base.Hide();
			levelObjects.Hide();
		}

		public void ContinueExpApplying()
		{
			if (WaitingForContinue)
			{
				// Shows the level panel again in case it was hidden, then rebuilds the bar for the
				// reached level and resumes filling.
				levelObjects.Show();
				levelObjects.ContinueApplyExp();
				WaitingForContinue = false;
			}
		}

		void SetCurrencyLabels(RewardInfo.VirtualGood[] currencies)
		{
			if (currencies == null)
			{
				return;
			}
			// The total counts every currency entry, including entries whose comment matches no
			// card.
			int num = 0;
			for (int i = 0; i < currencies.Length; i++)
			{
				RewardInfo.VirtualGood virtualGood = currencies[i];
				num += (int)virtualGood.quantity;
				ITextMeshProUGUIAdapter textMeshProUGUIAdapter = null;
				switch (virtualGood.comment)
				{
				case "kills":
					textMeshProUGUIAdapter = killsSilverLabel;
					break;
				case "lifeTime":
					textMeshProUGUIAdapter = timeSilverLabel;
					break;
				case "damage":
					textMeshProUGUIAdapter = damageSilverLabel;
					break;
				// All place tiers share the place card's silver label.
				case "top100":
				case "top50":
				case "top15":
				case "top3":
				case "top2":
				case "top1":
					textMeshProUGUIAdapter = placeSilverLabel;
					break;
				}
				if (textMeshProUGUIAdapter != null)
				{
					textMeshProUGUIAdapter.Text = "+" + virtualGood.quantity;
				}
			}
			totalRewardLabel.Text = num.ToString();
		}

		void SetExpLabels(ExperienceRewardsInfo info, int receivedExp)
		{
			ExpRewardInfo[] rewards = info.rewards;
			foreach (ExpRewardInfo expRewardInfo in rewards)
			{
				switch (expRewardInfo.reason)
				{
				case "place":
					// This condition is true exactly when receivedExp is nonzero, whatever this
					// entry's expCount; the label follows the image's visibility.
					expImages[0].gameObject.SetActive(expRewardInfo.expCount != 0 && receivedExp != 0 || receivedExp != 0);
					placeExpLabel.GameObject.SetActive(expImages[0].activeSelf);
					placeExpLabel.Text = "+" + expRewardInfo.expCount;
					break;
				case "kill":
					expImages[1].gameObject.SetActive(expRewardInfo.expCount != 0 && receivedExp != 0 || receivedExp != 0);
					killsExpLabel.GameObject.SetActive(expImages[1].activeSelf);
					killsExpLabel.Text = "+" + expRewardInfo.expCount;
					break;
				case "damage":
					expImages[2].gameObject.SetActive(expRewardInfo.expCount != 0 && receivedExp != 0 || receivedExp != 0);
					damageExpLabel.GameObject.SetActive(expImages[2].activeSelf);
					damageExpLabel.Text = "+" + expRewardInfo.expCount;
					break;
				case "time":
					expImages[3].gameObject.SetActive(expRewardInfo.expCount != 0 && receivedExp != 0 || receivedExp != 0);
					timeExpLabel.GameObject.SetActive(expImages[3].activeSelf);
					timeExpLabel.Text = "+" + expRewardInfo.expCount;
					break;
				}
			}
		}

		void InitChestReward(ChestInfo chest)
		{
			// The chest is shown only when the result gives it a non-empty name.
			enableChest = !string.IsNullOrEmpty(chest.name);
		}

		void OnContinueClicked()
		{
			// While experience is pending or the intro is running, a click finishes everything at
			// once instead of continuing.
			if (!levelObjects.AllExpApplied || showAnimPlaying)
			{
				Skip();
			}
			else
			{
				OnContinueClick?.Invoke();
			}
		}

		void PlayEnableAnim()
		{
			// The first card appears startDelay seconds after Show.
			nextAnimTime = Time.time + startDelay;
			showAnimPlaying = true;
		}

		void UpdateEnableAnim()
		{
			// Each step reveals one hidden card and waits 0.5 s. When all cards are visible, the
			// chest and level panel follow with a 1 s fill delay, and the next step ends the
			// intro. Example: Show at 0 s reveals cards at 0.5, 1.0, 1.5 and 2.0 s, the panel at
			// 2.5 s, and the intro ends at 3.0 s.
			if (showAnimPlaying && !(Time.time < nextAnimTime))
			{
				Animation[] array = cardObjects;
				foreach (Animation animation in array)
				{
					if (!animation.gameObject.activeSelf)
					{
						animation.gameObject.SetActive(true);
						nextAnimTime = Time.time + 0.5f;
						return;
					}
				}
				if (!levelObjects.Enabled)
				{
					ProcessChestView();
					levelObjects.DelayBeforeFillStart = 1f;
					levelObjects.Show();
					levelObjects.ApplyExp();
					nextAnimTime = Time.time + 0.5f;
				}
				else
				{
					showAnimPlaying = false;
				}
			}
		}

		void Skip()
		{
			Animation[] array = cardObjects;
			foreach (Animation animation in array)
			{
				animation.gameObject.SetActive(true);
				// Puts each card's clip at its last frame so the cards appear fully shown.
				animation[animation.clip.name].normalizedTime = 1f;
			}
			ProcessChestView();
			levelObjects.Show();
			// LevelObjects.Skip calls Show again, and its windowEnabled guard makes that second
			// call do nothing.
			levelObjects.Skip();
			showAnimPlaying = false;
		}

		void ProcessChestView()
		{
			// The activeSelf check makes the chest activate only once, although both the intro and
			// Skip call this.
			if (enableChest && !chestObject.activeSelf)
			{
				chestObject.SetActive(true);
				nextAnimTime = Time.time + 0.5f;
			}
		}

		void Reset()
		{
			Animation[] array = cardObjects;
			foreach (Animation animation in array)
			{
				// Deactivating the cards is what lets Show replay the intro.
				animation.gameObject.SetActive(false);
			}
			chestObject.SetActive(false);
			levelObjects.HideInstantly();
		}
	}
}
