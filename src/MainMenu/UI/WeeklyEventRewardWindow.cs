/*
 * Shows a tournament placement and its rewards. Currency entries with a nonzero integer quantity
 * come first, then one entry per chest, laid out left to right by cloning a template slot kept in
 * the content. Init rebuilds the list on every call and stores the chests in Chests. The button
 * text reads "go back" or "open chests" depending on whether any chests exist, and the button
 * raises OnOpenChestsClick.
 */
using System;
using Client.UI;
using Client.Lobby;
using UnityEngine;
using UnityEngine.UI;

using GameClient.UI.MainMenu;
using Client.Game;

namespace Client.MainMenu.UI
{
	internal sealed class WeeklyEventRewardWindow : MenuView
	{
		private sealed class RewardElement
		{
			public RectTransform transform;
			public ITextMeshProUGUIAdapter countLabel;
			public DownloadableIcon image;

			public RewardElement(Transform transform)
			{
				this.transform = (RectTransform)transform;
				countLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("CountText");
				image = transform.FindChildComponent<DownloadableIcon>("ImageFill/Image");
			}

			public RewardElement Clone()
			{
				// The clone goes under the same parent with worldPositionStays false, keeping the
				// template's local layout.
				return new RewardElement(GameObject.Instantiate(transform, transform.parent, false));
			}
		}

		private ITextMeshProUGUIAdapter positionLabel;
		private ITextMeshProUGUIAdapter buttonLabel;
		private RectTransform content;
		private ScrollRect scrollRect;
		private RewardElement rewardElementPrefab;
		private float elementWidth;
		private const float spacing = 60f;

		public event Action OnOpenChestsClick;
		public ChestInfo[] Chests { get; private set; }

		public WeeklyEventRewardWindow(Transform canvas) : base(canvas, "Prefabs/UI/MainMenu/WeeklyEventRewardWindow")
		{
			positionLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("PositionText");
			content = Transform.FindChildComponent<RectTransform>("ContentBg/ViewPort/Content");

			// The first content child is the template; Clear skips it, and only clones are
			// activated.
			rewardElementPrefab = new RewardElement(content.GetChild(0));
			elementWidth = rewardElementPrefab.transform.sizeDelta.x;

			Transform.FindChildComponent<Button>("OpenChestsButton").onClick.AddListener(() =>
			{
				OnOpenChestsClick?.Invoke();
			});
			buttonLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("OpenChestsButton/Text");

			scrollRect = Transform.FindChildComponent<ScrollRect>("ContentBg/ViewPort");
		}

		public void Init(int place, int participantsCount, TournamentRewardInfo reward)
		{
			Clear();

			positionLabel.Text = LocalizationManager.GetFormat("tournamentRewardPosition", place.ToString(), participantsCount.ToString());

			int index = 0;
			for (int i = 0; i < reward.reward.currencies.Length; ++i)
			{
				var rewardInfo = reward.reward.currencies[i];
				// The cast truncates, so a quantity such as 0.5 becomes 0 and is skipped as well.
				if ((int)rewardInfo.quantity == 0)
				{
					continue;
				}
				PlaceReward(index, (int)rewardInfo.quantity, "UI/VGoods/" + rewardInfo.name);
				++index;
			}

			Chests = reward.chests;
			if(Chests != null)
			{
				for (int i = 0; i < Chests.Length; ++i)
				{
					var chest = reward.chests[i];
					PlaceReward(index, 1, "Sprites/LootBoxes/" + chest.name);
					++index;
				}
			}
			buttonLabel.Text = (Chests == null || Chests.Length == 0) ? LocalizationManager.GetLocalizedValue("goBack") : LocalizationManager.GetLocalizedValue("openChests");

			// Spans from the first slot's left edge to the last slot's right edge; for example, 3
			// slots 200 wide give 3 × 260 - 60 = 720.
			var width = index * (elementWidth + spacing) - spacing;
			content.sizeDelta = new Vector2(width, content.sizeDelta.y);

			scrollRect.horizontalNormalizedPosition = 0f;

		}

		private void PlaceReward(int index, int count, string spritePath)
		{
			var element = rewardElementPrefab.Clone();
			element.transform.gameObject.SetActive(true);
			element.countLabel.Text = "x" + count.ToString();
			element.image.DownloadIcon(spritePath);
			// Centre x of the slot; for example, width 200 at index 2 gives 100 + 2 × 260 = 620.
			var width = elementWidth * 0.5f + index * (elementWidth + spacing);
			element.transform.anchoredPosition = new Vector2(width, element.transform.anchoredPosition.y);
		}

		/// <summary>
		/// Unity's Destroy takes effect at the end of the frame, so childCount and the indices do
		/// not shift during this loop.
		/// </summary>
		private void Clear()
		{
			for (int i = 0; i < content.childCount; ++i)
			{
				var t = content.GetChild(i);
				if(t != rewardElementPrefab.transform)
				{
					GameObject.Destroy(t.gameObject);
				}
			}
		}
	}
}
