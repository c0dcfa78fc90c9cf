/*
 * Builds a reward screen that lays out currency and virtual-good slots in a horizontal strip and
 * reveals them one at a time. Init recycles slots from a pool and positions them left to right.
 * Show only arms a delayed start. Each Update call first makes the view visible once the delay
 * passes, then alternates between showing the next slot and easing the content left by one slot
 * step. After the last slot it slides the content back to zero and re-enables scrolling. The pool
 * keeps one template slot, which is cloned when it is the only one left.
 */
using System;
using System.Collections.Generic;
using Client.Game;
using Client.Lobby;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

using GameClient.UI.MainMenu;
using Client.Lobby.CharLevel;
using Client.MainMenu.UI.Level;

namespace Client.MainMenu.UI
{
	class RewardView : MenuView
	{
		public enum ButtonType
		{
			None,
			NextChest,
			Continue,
			ToCustomize
		}

		public ButtonType GetButtonType()
		{
			return type;
		}

		public void SetButtonLabel(string text)
		{
			continueButtonLabel.Text = text;
		}

		private enum State
		{
			Idle,
			ShowSlots,
			MoveReward
		}

		/// <summary>
		/// Wraps one slot instance: its header, description and count labels, downloadable icon,
		/// show animation and canvas group.
		/// </summary>
		class RewardElement : ICloneable
		{
			private const string showAnimName = "ShowRewardSlot";
			private const string rewardIconsPath = "UI/RewardIcons/";

			private GameObject gameObject;
			public RectTransform transform;
			private ITextMeshProUGUIAdapter headerLabel;
			private ITextMeshProUGUIAdapter descrLabel, countLabel;

			Animation anim;
			CanvasGroup canvasGroup;

			DownloadableIcon vGoodImg;

			/// <summary>
			/// Disabling also zeroes the canvas group alpha, so a recycled slot starts hidden when
			/// it is reactivated.
			/// </summary>
			public bool Enabled
			{
				get
				{
					return gameObject.activeSelf;
				}
				set
				{
					gameObject.SetActive(value);
					if (!value)
						canvasGroup.alpha = 0;
				}
			}

			public RewardElement(Transform root)
			{
				gameObject = root.gameObject;
				headerLabel = root.FindChildComponent<ITextMeshProUGUIAdapter>("Mask/HeadText");
				descrLabel = root.FindChildComponent<ITextMeshProUGUIAdapter>("DescriptionText");
				countLabel = root.FindChildComponent<ITextMeshProUGUIAdapter>("CountText");
				vGoodImg = root.FindChildComponent<DownloadableIcon>("Mask/VGoodImgFill/Image");
				transform = (RectTransform)gameObject.transform;
				// Anchoring at the left-middle of the content makes anchoredPosition.x the offset
				// from the content's left edge, which is the value Init receives as targetPosX.
				transform.anchorMin = transform.anchorMax = new Vector2(0, 0.5f);
				anim = root.GetComponent<Animation>();
				canvasGroup = root.GetComponent<CanvasGroup>();

				Array charTypes = Enum.GetValues(typeof(CharacterType));
			}

			public void Show()
			{
				anim.Play(showAnimName);
			}

			public void Init(string rewardName, int rewardCount, float targetPosX)
			{
				headerLabel.Text = LocalizationManager.GetLocalizedValue("vGoodName" + rewardName);
				descrLabel.Text = LocalizationManager.GetLocalizedValue("vGoodDescr" + rewardName);
				// A count of 1 or less shows no label; for example, 3 becomes "x3".
				countLabel.Text = rewardCount > 1 ? ("x" + rewardCount.ToString()) : string.Empty;
				vGoodImg.DownloadIcon(rewardIconsPath + rewardName);
				transform.anchoredPosition = new Vector2(targetPosX, transform.anchoredPosition.y);
			}

			/// <summary>
			/// The copy is reparented with worldPositionStays false, so it keeps the template's
			/// local layout under the same content parent.
			/// </summary>
			public object Clone()
			{
				var go = GameObject.Instantiate(gameObject);
				go.transform.SetParent(gameObject.transform.parent, false);
				return new RewardElement(go.transform);
			}

		}

		private RectTransform contentTransform;
		private ScrollRect scrollRect;
		private GameObject continueButtonObj;
		private ITextMeshProUGUIAdapter continueButtonLabel;
		private RectTransform bgRectTransform;
		private CanvasGroup canvasGroup;

		private const float maxWidth = 1850;
		private const float minWidth = 800;
		private const float spacing = 130;
		private const float padding = 120;

		/// <summary>
		/// Time.time at which UpdateShowDelay reveals the view; set by Show.
		/// </summary>
		private float timeToEnable = 0f;

		private readonly float viewPortWidth;
		public Action onContinueButtonClick = null;
		public Action onBackClick = null;

		private State state = State.Idle;

		/// <summary>
		/// Lerp speed factors: the faster one applies between slots, the slower one to the final
		/// return to zero.
		/// </summary>
		private const float contentMovementSpeed = 10;
		private const float contentMoveToCenterSpeed = 2;

		/// <summary>
		/// Distance in anchored units below which a content move counts as finished.
		/// </summary>
		private const float moveAnimError = contentMoveToCenterSpeed;

		/// <summary>
		/// Seconds that must pass after a slot is shown before the content starts moving.
		/// </summary>
		private const float rewardsInterval = 1;
		private float lastRewardTime = 0;

		/// <summary>
		/// Slots not in use; the bottom entry is the template taken from the prefab and is never
		/// popped.
		/// </summary>
		Stack<RewardElement> rewardElementsPool = new Stack<RewardElement>();
		List<RewardElement> activeRewardElements = new List<RewardElement>();

		private float elementWidth = -1f;
		/// <summary>
		/// Index of the next slot to reveal; reset to 0 when the view becomes visible.
		/// </summary>
		private int nextElementIdx = 0;
		private float nextElementPosX;
		private float curContentMovementSpeed;


		private float showDelay = 0.5f;

		ButtonType type = ButtonType.None;

		/// <summary>
		/// The first child of Content becomes the pooled template, and its width sets elementWidth
		/// for all layout math.
		/// </summary>
		public RewardView(Transform parent) : base(parent, "Prefabs/UI/MainMenu/RewardView")
		{
			bgRectTransform = (RectTransform)Transform.Find("ContentBg");
			contentTransform = (RectTransform)bgRectTransform.Find("ViewPort/Content");

			scrollRect = bgRectTransform.FindChildComponent<ScrollRect>("ViewPort");
			rewardElementsPool.Push(new RewardElement(contentTransform.GetChild(0)));
			elementWidth = rewardElementsPool.Peek().transform.sizeDelta.x;

			var viewPort = (RectTransform)contentTransform.parent.transform;
			viewPortWidth = viewPort.rect.width;

			canvasGroup = Transform.GetComponent<CanvasGroup>();

			continueButtonObj = Transform.Find("ContinueButton").gameObject;
			continueButtonLabel = continueButtonObj.FindChildComponent<ITextMeshProUGUIAdapter>("Text");

			// The listener forwards to the public delegate, so handlers can be assigned or
			// replaced after construction.
			continueButtonObj.GetComponent<Button>().onClick.AddListener(() =>
			{
				onContinueButtonClick?.Invoke();
			});
		}

		/// <summary>
		/// Rebuilds the slot list: active slots go back to the pool, then currencies and then
		/// virtual goods are placed in order, skipping null arrays.
		/// </summary>
		public void Init(RewardInfo reward)
		{
			if (reward == null)
			{
				Debug.LogWarning("Reward == null!");
				return;
			}

			Clear();

			// PlaceReward overwrites this with the right edge of the last placed slot.
			float totalContentWidth = 0;
			int elementNum = 0;

			if (reward.currencies != null)
			{
				for (int i = 0; i < reward.currencies.Length; i++)
				{
					PlaceReward(reward.currencies[i], ref elementNum, ref totalContentWidth);
				}
			}

			if (reward.VGoods != null)
			{
				for (int i = 0; i < reward.VGoods.Length; i++)
				{
					PlaceReward(reward.VGoods[i], ref elementNum, ref totalContentWidth);
				}
			}

			// Scrolling stays off until the reveal sequence finishes, so the user cannot fight the
			// scripted movement.
			scrollRect.enabled = false;
			contentTransform.sizeDelta = new Vector2(totalContentWidth, contentTransform.sizeDelta.y);
			// Example: two slots 300 wide with 130 spacing give a total of 730, so the content
			// starts at (730 - 300) / 2 = 215.
			contentTransform.anchoredPosition = new Vector2((totalContentWidth - elementWidth) * 0.5f, contentTransform.anchoredPosition.y);

			var width = totalContentWidth + 120 * 2;
			Mathf.Clamp(width, minWidth, maxWidth);
		}

		/// <summary>
		/// Does not play the show animation or check the base guard. Calling it again re-arms the
		/// delay, and UpdateShowDelay does the actual reveal.
		/// </summary>
		public override void Show()
		{
			timeToEnable = Time.time + showDelay;
			enabled = true;
		}

		/// <summary>
		/// The base class plays the hide animation only if the view was visible; resetting to Idle
		/// stops any reveal in progress.
		/// </summary>
		public override void Hide()
		{
			base.Hide();
			state = State.Idle;
		}

		/// <summary>
		/// Drives the reveal state machine. ShowSlots lasts a single call, while MoveReward repeats
		/// until the content reaches its target.
		/// </summary>
		public void Update()
		{
			UpdateShowDelay();
			switch (state)
			{
				case State.Idle:
					{
						break;
					}
				case State.ShowSlots:
					{
						// Post-increment shows the current slot, so SetNextElementPos sees the
						// index of the following slot.
						activeRewardElements[nextElementIdx++].Show();
						SetNextElementPos();
						lastRewardTime = 0;
						state = State.MoveReward;
						break;
					}
				case State.MoveReward:
					{
						lastRewardTime += Time.deltaTime;
						// Moving waits for both the interval and the view's own animation to
						// finish. After that, ProcessMoveSlots runs on every call until the target
						// is reached.
						if (lastRewardTime > rewardsInterval && !anim.isPlaying)
						{
							ProcessMoveSlots();
						}
						break;

					}
			}
		}

		/// <summary>
		/// blocksRaycasts serves as the "already revealed" marker, so this setup runs once per
		/// reveal. With no slots, the state stays Idle.
		/// </summary>
		private void UpdateShowDelay()
		{
			if (!enabled || canvasGroup.blocksRaycasts == true || Time.time < timeToEnable)
			{
				return;
			}

			Transform.localScale = Vector3.one;
			canvasGroup.alpha = 1;
			canvasGroup.blocksRaycasts = true;

			nextElementIdx = 0;

			if(activeRewardElements.Count == 0)
			{
				return;
			}

			state = State.ShowSlots;
		}

		/// <summary>
		/// While slots remain, the target is one slot step left of the current position (for
		/// example 215 - 300 - 130 = -215) at the fast speed. After the last slot, the target is 0
		/// at the slow speed.
		/// </summary>
		private void SetNextElementPos()
		{
			if (nextElementIdx < activeRewardElements.Count)
			{
				var curElement = activeRewardElements[nextElementIdx - 1];
				nextElementPosX = contentTransform.anchoredPosition.x - elementWidth - spacing;
				curContentMovementSpeed = contentMovementSpeed;
			}
			else
			{
				curContentMovementSpeed = contentMoveToCenterSpeed;
				nextElementPosX = 0;
			}
		}

		/// <summary>
		/// Example with slots 300 wide: index 0 is centred at 150 and index 1 at 150 + 430 = 580,
		/// leaving totalContentWidth at 730. The increment on the first line is discarded.
		/// </summary>
		private void PlaceReward(RewardInfo.VirtualGood product, ref int elementNum, ref float totalContentWidth)
		{
			var newElement = GetElement();

			totalContentWidth += (elementWidth + spacing);

			float eWidth = newElement.transform.rect.width;
			float eWidthHalf = eWidth * 0.5f;
			var posx = eWidthHalf + (eWidth + spacing) * elementNum++;

			totalContentWidth = posx + eWidthHalf;

			newElement.Init(product.name, (int)product.quantity, posx);
		}

		/// <summary>
		/// Using deltaTime × speed as the lerp factor covers a fraction of the remaining gap each
		/// call. At 60 fps and speed 10, that is about a sixth, so the content eases in until it is
		/// within moveAnimError.
		/// </summary>
		private void ProcessMoveSlots()
		{
			var posx = Mathf.Lerp(contentTransform.anchoredPosition.x, nextElementPosX, Time.deltaTime * curContentMovementSpeed);
			contentTransform.anchoredPosition = new Vector2(posx, contentTransform.anchoredPosition.y);

			if (Mathf.Abs(posx - nextElementPosX) < moveAnimError)
			{
				if (nextElementIdx < activeRewardElements.Count)
				{
					state = State.ShowSlots;
				}
				else
				{
					state = State.Idle;
					scrollRect.enabled = true;
				}
			}
		}

		/// <summary>
		/// Pops only while more than one slot is pooled, which keeps the template at the bottom.
		/// Otherwise it clones the top slot, and the new slot joins the active list, enabled.
		/// </summary>
		private RewardElement GetElement()
		{
			if (rewardElementsPool.Count > 1)
			{
				activeRewardElements.Add(rewardElementsPool.Pop());
			}
			else
			{
				var tmp = (RewardElement)rewardElementsPool.Peek().Clone();
				activeRewardElements.Add(tmp);
			}

			activeRewardElements[activeRewardElements.Count - 1].Enabled = true;

			return activeRewardElements[activeRewardElements.Count - 1];
		}

		/// <summary>
		/// Slots are only disabled and pooled, never destroyed, so clones are reused by later Init
		/// calls.
		/// </summary>
		private void Clear()
		{
			foreach (var el in activeRewardElements)
			{
				el.Enabled = false;
				rewardElementsPool.Push(el);
			}

			activeRewardElements.Clear();
		}
	}
}
