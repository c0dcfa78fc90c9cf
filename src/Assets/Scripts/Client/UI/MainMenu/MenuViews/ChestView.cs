/*
 * Shows one chest slot with its localized name, an unlock timer and buttons to open it for gold or
 * for free, and forwards button clicks as events that carry the slot info. The constructor loads
 * the prefab, caches the child widgets and records the buttons' starting positions. Init must run
 * before Update, because both read slotInfo. Update is driven each frame by the owner and
 * refreshes the timer and cost about once per second. HeaderOnly hides the button group and keeps
 * the name label visible.
 */
using System.Collections.Generic;
using Client.Lobby;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
    class ChestView : MenuView
    {
        RectTransform openForGoldObj;
        RectTransform openForFreeObj;
        RectTransform lockedObj;
        ITextMeshProUGUIAdapter openForGoldLabel;
        ITextMeshProUGUIAdapter openForFreeLabel;
        ITextMeshProUGUIAdapter timerLabel;
        ITextMeshProUGUIAdapter chestNameLabel;
        CanvasGroup interactiveObjectsGroup;

        /// <summary>
        /// Chooses the free button's caption when opening has a cost: the "start opening" key for a
        /// new chest, the "open later" key otherwise.
        /// </summary>
        bool isNewChest;

        /// <summary>
        /// Hiding sets the group's alpha to zero and stops it from blocking raycasts, so its
        /// buttons can't be clicked. The getter reports true exactly when alpha is zero.
        /// </summary>
        public bool HeaderOnly {
            get { return interactiveObjectsGroup.alpha == 0; }
            set { interactiveObjectsGroup.alpha = value ? 0 : 1; interactiveObjectsGroup.blocksRaycasts = !value; }
        }

        public event System.Action<ChestSlotInfo> OnOpenForGoldClick;
        public event System.Action<ChestSlotInfo> OnOpenForFreeClick;

        ChestSlotInfo slotInfo;
        const float updateInterval = 1f;
        /// <summary>
        /// Seconds accumulated since the last refresh, not a timestamp.
        /// </summary>
        float lastUpdateTime = 0;

        /// <summary>
        /// Starting positions, so the free button can go back to its place after it was centered
        /// for a zero-cost chest.
        /// </summary>
        Dictionary<RectTransform, Vector2> defaultAnchoredPositions = new Dictionary<RectTransform, Vector2>(2);

        public ChestView(Transform parent)
            : base(parent, "Prefabs/UI/MainMenu/ChestView")
        {
            openForGoldObj = Transform.FindChildComponent<RectTransform>("Group/ButtonOpenGold");
            openForFreeObj = Transform.FindChildComponent<RectTransform>("Group/ButtonOpenFree");
            lockedObj = Transform.FindChildComponent<RectTransform>("Group/TimerBg");

            openForGoldLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("Group/ButtonOpenGold/Text");
            openForFreeLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("Group/ButtonOpenFree/Text");
            timerLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("Group/TimerBg/TimerLabel");
            chestNameLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("ChestNameLabel");
            interactiveObjectsGroup = Transform.FindChildComponent<CanvasGroup>("Group");

            defaultAnchoredPositions.Add(openForGoldObj, openForGoldObj.anchoredPosition);
            defaultAnchoredPositions.Add(openForFreeObj, openForFreeObj.anchoredPosition);

            openForGoldObj.GetComponent<Button> ().onClick.AddListener (OnOpenForGoldClicked);
            openForFreeObj.GetComponent<Button>().onClick.AddListener(OnOpenForFreeClicked);
        }

        public void Init(ChestSlotInfo slotInfo, bool newChest = false)
        {
            this.slotInfo = slotInfo;
            isNewChest = newChest;
            UpdateTimerAndCost();
            // Resetting here makes the next refresh come a full interval after the one just done.
            lastUpdateTime = 0;
            SetHeaderName(slotInfo.chest.name);
        }

        public void SetHeaderName(string name)
        {
            chestNameLabel.Text = LocalizationManager.GetLocalizedValue("chest_" + name);
        }

        public void Update()
        {
            if(!enabled)
                return;
            if(slotInfo.IsEmpty) return;
            lastUpdateTime += Time.deltaTime;
            // Example: at 60 fps about 61 frames pass before the sum exceeds 1.0. The leftover
            // fraction is dropped when the sum resets.
            if (lastUpdateTime > updateInterval)
            {
                lastUpdateTime = 0;
                UpdateTimerAndCost();
            }
        }

        void UpdateTimerAndCost()
        {
            // Clamps the remaining time to the chest's crackingTime, so the timer never shows more
            // than the full duration.
            float timeLeft = slotInfo.GetTimeLeft() > slotInfo.chest.crackingTime ? slotInfo.chest.crackingTime : slotInfo.GetTimeLeft();
            int cost = slotInfo.GetCrackingCost();
            if (cost == 0) {
                lockedObj.gameObject.SetActive(false);
                openForGoldObj.gameObject.SetActive(false);
                openForFreeObj.anchoredPosition = new Vector2(0.0f, openForFreeObj.anchoredPosition.y);
            }
            // With a cost, the timer and gold button are shown and the free button returns to its
            // recorded position. At zero cost both are hidden and the free button is centered at x
            // = 0 with its y kept.
            lockedObj.gameObject.SetActive(cost != 0);
            openForGoldObj.gameObject.SetActive(lockedObj.gameObject.activeSelf);
            openForFreeObj.anchoredPosition = (cost == 0) ? new Vector2(0.0f, openForFreeObj.anchoredPosition.y) : defaultAnchoredPositions[openForFreeObj];

            if (lockedObj.gameObject.activeSelf)
            {
                openForGoldLabel.Text = LocalizationManager.GetFormat("chestOpenNow", cost);
                // Example: timeLeft 5430 s gives hours 1 and minutes (5430 − 3600) / 60 = 30.
                // Leftover seconds are truncated away.
                int hours = (int)(timeLeft / (60 * 60));
                int minutes = (int)((timeLeft - (hours * 60 * 60)) / 60);
                timerLabel.Text = LocalizationManager.GetFormat("chestOpenTimer", hours, minutes);
            }

            // Zero cost shows "open free". Otherwise isNewChest picks between the start and later
            // captions.
            openForFreeLabel.Text = (cost == 0)
                                    ? LocalizationManager.GetLocalizedValue("chestOpenFree")
                                    : isNewChest
                                    ? LocalizationManager.GetLocalizedValue("chestOpeningStart")
                                    : LocalizationManager.GetLocalizedValue("chestOpeningLater");
        }

        /// <summary>
        /// Raises the event with the current slot. A click does nothing when no handler is
        /// subscribed.
        /// </summary>
        void OnOpenForGoldClicked()
        {
            if (OnOpenForGoldClick != null) {
                OnOpenForGoldClick (slotInfo);
            }
        }

        void OnOpenForFreeClicked()
        {
            if(OnOpenForFreeClick!=null)
                OnOpenForFreeClick(slotInfo);
        }
    }
}
