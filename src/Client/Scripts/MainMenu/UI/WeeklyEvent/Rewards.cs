/*
 * Builds a horizontal, scrolling list of tournament reward cards, using the first child of the
 * scroll content as a template. Init removes earlier clones and sorts the tiers by place
 * requirement. It then clones and positions one card per tier, highlights the first tier the
 * player's place reaches, and stores a scroll position. Show plays the show animation and applies
 * that stored position, so Init must run first. Each card fills up to five item slots, currencies
 * first and then chests grouped by name, and hides the slots it does not use.
 */
using System;
using System.Collections.Generic;
using Client.Lobby;
using Client.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.WeeklyEvent
{
	class Rewards
	{
		private RectTransform contentParent;
		private RewardObject rewardObjPrefab;
		private ScrollRect scrollRect;
		/// <summary>
		/// Read from the template's sizeDelta; together with paddingLeft and spacing it sets each
		/// card's x position and the content width.
		/// </summary>
		private float rewardObjWidth;

		private const float paddingLeft = 27f;
		private const float spacing = 21f;
		private Animation showAnim;
		/// <summary>
		/// Normalized horizontal scroll value that Init computes and Show applies; it stays 0 until
		/// Init runs.
		/// </summary>
		private float scrollRectPosition;

		private const string showAnimName = "ShowMenuAlpha";
		private const string hideAnimName = "HideMenuAlpha";

		public Rewards(Transform transform)
		{
			contentParent = transform.FindChildComponent<RectTransform>("ViewPort/Content");
			// The first child of Content is the template: Clone copies it, and Clear starts at
			// index 1 so the template is kept.
			rewardObjPrefab = new RewardObject(contentParent.GetChild(0));
			rewardObjWidth = contentParent.GetChild(0).GetComponent<RectTransform>().sizeDelta.x;
			scrollRect = transform.FindChildComponent<ScrollRect>("ViewPort");
			transform.FindChildComponent<Button>("CloseButton").onClick.AddListener(Hide);

			showAnim = transform.GetComponent<Animation>();
		}

		public void Init(TournamentRewardInfo[] rewards, int playerPlace)
		{
			Clear();
			// Sorts the caller's array in place, in ascending order of placeRequirement; the
			// comparer returns -1, 0 or 1.
			Array.Sort(rewards, (reward1, reward2) => reward1.placeRequirement <= reward2.placeRequirement ? reward1.placeRequirement < reward2.placeRequirement ? -1 : 0 : 1);
			int i = 0;
			int selectIndex = -1;
			for (; i < rewards.Length; i++)
			{
				RewardObject rewardObj = rewardObjPrefab.Clone();
				// Selects the first tier, in ascending order, whose requirement is at least the
				// player's place. Example: tiers 1, 3, 10 and place 5 select index 2. If no tier
				// qualifies, selectIndex stays -1.
				bool select = playerPlace <= rewards[i].placeRequirement && selectIndex == -1;
				if (select)
					selectIndex = i;
				rewardObj.SetReward(rewards[i], select, playerPlace);
				// Example: with a card width of 200, the cards sit at 27, 248 and 469.
				rewardObj.SetPositionX(paddingLeft + i * (rewardObjWidth + spacing));
			}

			// Three cards of width 200 give 27 + 3 * 221 = 690.
			contentParent.sizeDelta = new Vector2(paddingLeft + i * (rewardObjWidth + spacing), contentParent.sizeDelta.y);
			var selectRewardPosition = paddingLeft + selectIndex * (rewardObjWidth + spacing);
			// The value is inverted, so a card near the start gives a value near 1. Example: 469 /
			// 690 ≈ 0.68, giving about 0.32. With selectIndex -1 the position is negative, and the
			// result exceeds 1.
			scrollRectPosition = 1 - selectRewardPosition / contentParent.sizeDelta.x;

			// Values within 0.2 of either end snap to that end.
			if (scrollRectPosition < 0.2f)
			{
				scrollRectPosition = 0f;
			}
			else if (scrollRectPosition > 0.8f)
			{
				scrollRectPosition = 1f;
			}
		}

		public void Show()
		{
			showAnim.Play(showAnimName);
			scrollRect.horizontalNormalizedPosition = scrollRectPosition;
		}

		public void Hide()
		{
			showAnim.Play(hideAnimName);
		}

		private void Clear()
		{
			// Object.Destroy takes effect later in the frame, so childCount and the indices do not
			// shift while this loop runs.
			for (int i = 1; i < contentParent.childCount; i++)
			{
				UnityEngine.Object.Destroy(contentParent.GetChild(i).gameObject);
			}
		}

		class RewardObject
		{
			ItemObject[] itemObjects;
			RectTransform transform;
			Client.UI.ITextMeshProUGUIAdapter placeText;
			GameObject[] placeObjects;
			Image selectImage;
			Client.UI.ITextMeshProUGUIAdapter selectText;

			class ItemObject
			{
				public DownloadableIcon image;
				public Client.UI.ITextMeshProUGUIAdapter text;

				/// <summary>
				/// Holds the raw count, so repeated chests can be incremented without parsing the
				/// text.
				/// </summary>
				float amount;

				public void SetCounter(float value)
				{
					amount = value;
					text.Text = "x" + value.ToString();
				}

				public float GetCounterValue()
				{
					return amount;
				}
			}

			public RewardObject(Transform transform)
			{
				this.transform = transform as RectTransform;
				placeText = transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("NameText");
				selectText = transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("Select/Text");
				selectImage = transform.FindChildComponent<Image>("Select");
				// A fixed set of five slots, looked up from children named Item0 to Item4.
				itemObjects = new ItemObject[5];
				var placesHolder = transform.Find("HeaderImages");
				placeObjects = new GameObject[placesHolder.childCount];
				for (var i = 0; i < placeObjects.Length; i++)
					placeObjects[i] = placesHolder.GetChild(i).gameObject;
				for (var i = 0; i < itemObjects.Length; i++)
				{
					itemObjects[i] = new ItemObject
					{
						image = transform.FindChildComponent<DownloadableIcon>("Item" + i + "/ImageFill/Image"),
						text = transform.FindChildComponent<Client.UI.ITextMeshProUGUIAdapter>("Item" + i + "/Text")
					};
				}
			}

			public void SetReward(TournamentRewardInfo reward, bool select, int playerPlace)
			{
				int k = 0;
				placeText.Text = LocalizationManager.GetFormat("TournamentsTopX", reward.placeRequirement.ToString());
				selectImage.gameObject.SetActive(select);
				if (select)
				{
					selectText.Text = LocalizationManager.GetFormat("tournamentRewardPlace", playerPlace.ToString());
				}
				for (int i = 0; i < reward.reward.currencies.Length && k < itemObjects.Length; i++)
				{
					RewardInfo.VirtualGood currency = reward.reward.currencies[i];
					// A currency with zero quantity is skipped and uses no slot.
					if (currency.quantity != 0)
					{
						ItemObject itemObj = itemObjects[k];
						itemObj.SetCounter(currency.quantity);
						itemObj.image.DownloadIcon("UI/VGoods/" + currency.name);
						itemObj.text.Enabled = itemObj.image.Enabled = true;
						k++;
					}
				}

				// Maps each chest name to its slot, so repeated chests raise one counter. Once all
				// five slots are used, the loop stops, and later chests are not counted, even
				// repeats.
				var itemObjectByName = new Dictionary<string, ItemObject>(reward.chests.Length);
				for (int i = 0; i < reward.chests.Length && k < itemObjects.Length; i++)
				{
					ChestInfo chestInfo = reward.chests[i];
					ItemObject itemObj;
					if (itemObjectByName.TryGetValue(chestInfo.name, out itemObj))
					{
						itemObj.SetCounter(itemObj.GetCounterValue() + 1);
					}
					else
					{
						itemObj = itemObjects[k];
						itemObj.SetCounter(1);
						itemObj.image.DownloadIcon("Sprites/LootBoxes/" + chestInfo.name);
						itemObj.text.Enabled = itemObj.image.enabled = true;
						itemObjectByName.Add(chestInfo.name, itemObj);
						k++;
					}
				}

				// Slots this reward did not fill are disabled, so nothing left over from the
				// template shows in them.
				for (int i = k; i < itemObjects.Length; i++)
				{
					itemObjects[i].image.Enabled = false;
					itemObjects[i].text.Enabled = false;
				}

				for (var i = 0; i < placeObjects.Length; i++)
				{
					var go = placeObjects[i];
					// Shows only the header image whose GameObject name equals the place
					// requirement as text.
					go.SetActive(go.name == reward.placeRequirement.ToString());
				}
			}

			public void SetPositionX(float position)
			{
				transform.anchoredPosition = new Vector2(position, transform.anchoredPosition.y);
			}

			public RewardObject Clone()
			{
				// The copy is placed under the same parent, keeping its local layout. It is
				// activated so it shows even if the template is inactive.
				var go = UnityEngine.Object.Instantiate(transform, transform.parent, false);
				go.gameObject.SetActive(true);

				return new RewardObject(go);
			}
		}
	}
}
