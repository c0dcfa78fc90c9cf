/*
 * Loads the LootBox prefab and wraps its first four children as chest slots. Init fills the slots
 * from slot data, showing either the empty placeholder or the chest icon with a countdown. Update,
 * driven by the owner each frame, refreshes the countdowns of active slots about once per second.
 * Clicking slot N raises OnSlotClick with N.
 */
namespace Client.MainMenu.UI {
    using Client.Lobby;
    using Client.UI;
    using GameClient.UI.MainMenu;
    using System;
    using UnityEngine;
    using UnityEngine.UI;

    class ChestsView : MenuView {
        /// <summary>
        /// One slot. It switches between empty and occupied visuals and formats the time left to
        /// unlock.
        /// </summary>
        private class ChestView {
            private DownloadableIcon chestImage;
            private Image timerBg;
            private ITextMeshProUGUIAdapter timerLabel;
            private ITextMeshProUGUIAdapter emptyLabel;
            private Image lockImage;
            private GameObject emptyIcon;
            private Timer timer = new Timer();
            private bool isActive;

            /// <summary>
            /// At 300 seconds or less remaining, the label switches from a countdown to the
            /// open-now text.
            /// </summary>
            private TimeSpan freeTime = TimeSpan.FromSeconds(300);
            private TimeSpan maxCrackingTime;

            public Action OnClick;

            public ChestView(Transform transform) {
                chestImage = transform.FindChildComponent<DownloadableIcon>("ImageFill/Image");
                timerBg = transform.FindChildComponent<Image>("TimeLeftBg");
                emptyLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("EmptyText");
                timerLabel = transform.FindChildComponent<ITextMeshProUGUIAdapter>("TimeLeftText");
                lockImage = transform.FindChildComponent<Image>("LockImage");
                emptyIcon = transform.Find("EmptyIcon").gameObject;

                // OnClick is called without a null check; ChestsView assigns it right after
                // construction.
                transform.GetComponent<Button>().onClick.AddListener(() => OnClick());

                // isActive is still false here, so every slot shows the empty icon until Init.
                SetActive(isActive);
                timer.OnTimeChanged += this.UpdateTimer;
            }

            public void Update(float deltaTime) {
                // Empty slots skip timer work entirely.
                if(!isActive) {
                    return;
                }

                this.timer.Update();
                this.UpdateTimer();
            }

            public void Init(ChestSlotInfo slotInfo) {
                if(slotInfo.IsEmpty) {
                    SetActive(false);
                    emptyLabel.Text = LocalizationManager.GetLocalizedValue("chestSlotEmpty");
                    lockImage.enabled = false;
                    return;
                }

                SetActive(true);
                emptyLabel.Text = string.Empty;

                chestImage.DownloadIcon("Sprites/LootBoxes/" + slotInfo.chest.name);
                // The timer receives the slot's end time, while maxCrackingTime holds the chest's
                // full cracking duration in seconds.
                timer.Init(slotInfo.endTime);
                maxCrackingTime = TimeSpan.FromSeconds(slotInfo.chest.crackingTime);
                UpdateTimer();
            }

            private void SetActive(bool isActive) {
                chestImage.Enabled = isActive;
                timerBg.enabled = isActive;
                timerLabel.Enabled = isActive;
                this.isActive = isActive;
                emptyIcon.SetActive(!isActive);
            }

            private void UpdateTimer() {
                var t = timer.GetTimeLeft();
                var timeLeft = t;
                // Time left is capped at the full cracking duration. The lock stays visible while
                // the capped time equals that duration. For example, with crackingTime 3600: at
                // 3600 s left the lock shows and there is no prefix; at 3000 s the lock hides, the
                // prefix is added, and the label shows 0 h 50 min.
                if(t > maxCrackingTime) {
                    timeLeft = maxCrackingTime;
                }

                lockImage.enabled = timeLeft >= maxCrackingTime;

                string lockImgPrefix = lockImage.enabled ? string.Empty: LocalizationManager.GetLocalizedValue("chestOpenTimerPrefix");
                if(timeLeft > this.freeTime) {
                    timerLabel.Text = LocalizationManager.GetFormat("chestOpenTimer2", lockImgPrefix, timeLeft.Hours, timeLeft.Minutes);
                }
                else {
                    timerLabel.Text = LocalizationManager.GetLocalizedValue("chestOpenNow2");
                }
            }
        }

        /// <summary>
        /// The constructor assumes the prefab has at least four children.
        /// </summary>
        private const int slotsCount = 4;
        private ChestView[] lootBoxes = new ChestView[slotsCount];
        private const float timersInterval = 1;
        private float lastTimerUpdated = 0f;
        public event Action<int> OnSlotClick;

        public ChestsView(Transform parent) : base(parent, "Prefabs/UI/MainMenu/LootBox") {
            for(int i = 0; i < slotsCount; i++) {
                // Copying i gives each click lambda its own slot number instead of the final loop
                // value.
                int slotNum = i;
                var view = new ChestView(this.Transform.GetChild(i));
                view.OnClick = ()=>OnSlotClicked(slotNum);
                lootBoxes[i] = view;
            }

        }

        public void Init(ChestSlotInfo[] slotsInfo) {
            if(slotsInfo == null) {
                return;
            }

            // Entries beyond four are ignored, and slots without an entry keep their previous
            // state.
            for(int i = 0; i < slotsInfo.Length && i < slotsCount; i++) {
                ChestSlotInfo slot = slotsInfo[i];
                lootBoxes[i].Init(slot);
            }

            this.lastTimerUpdated = 0;
        }
        
        public void Update() {
            // Frame time accumulates until it exceeds one second; then every slot updates and the
            // sum resets. At 60 fps, that is roughly every 61st frame.
            lastTimerUpdated += Time.deltaTime;
            if(lastTimerUpdated > timersInterval) {
                for(int i = 0; i < lootBoxes.Length; i++) {
                    lootBoxes[i].Update(lastTimerUpdated);
                }
                lastTimerUpdated = 0;
            }
        }

        private void OnSlotClicked(int slotNum) {
            OnSlotClick?.Invoke(slotNum);
        }
    }

}
