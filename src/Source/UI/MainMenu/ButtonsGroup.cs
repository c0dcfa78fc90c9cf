/*
 * Loads the ButtonsGroup prefab and binds each ButtonTheme value to the child transform named
 * after it, recording that child's Button, its optional Marker image and its optional Tooltip
 * animation. Callers then attach or detach click handlers and toggle markers by theme. The Back
 * theme is ignored by all three public methods. Asking for any other theme whose child was missing
 * throws.
 */
namespace Client.MainMenu.UI {
    using System;
    using Client.UI;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    class ButtonsGroup : MenuView {
        /// <summary>
        /// Slots are filled by position in Enum.GetValues, but GetButton reads them by (int)btn, so
        /// this relies on the enum values running 0, 1, 2 and so on in order.
        /// </summary>
        private CustomButton[] buttons = new CustomButton[Enum.GetValues(typeof(ButtonTheme)).Length];

        public ButtonsGroup(Transform parent) : base(parent, "Prefabs/UI/MainMenu/ButtonsGroup") {
            Array themes = Enum.GetValues(typeof(ButtonTheme));
            for(int i = 0; i < themes.Length; i++) {
                ButtonTheme btn = (ButtonTheme)themes.GetValue(i);
                var trans = this.Transform.Find(btn.ToString());
                // A theme without a matching child leaves its slot null, which GetButton later
                // reports.
                if(trans) {
                    var tooltipTrans = trans.Find("Tooltip");
                    Animation tooltip = null;
                    if(tooltipTrans) {
                        tooltip = tooltipTrans.GetComponent<Animation>();
                    }

                    this.buttons[i] = new CustomButton {
                        button = trans.GetComponent<Button>(),
                        markerImg = trans.FindChildComponent<Image>("Marker"),
                        developmentTooltip = tooltip
                    };
                    if(tooltip) {
                        // Each click plays the tooltip only if it is not already playing, so
                        // repeated clicks don't restart it.
                        this.buttons[i].button.onClick.AddListener(()=> {
                            if(!tooltip.isPlaying) {
                                tooltip.Play();
                            }
                        });
                    }
                }
            }
        }

        public void AddListener(ButtonTheme btn, UnityAction action) {
            // Back has no handling here, and the same early return appears in RemoveListener and
            // SetMarker.
            if(btn == ButtonTheme.Back) {
                return;
            }

            var customBtn = this.GetButton(btn);
            customBtn.button.onClick.AddListener(action);
        }

        public void RemoveListener(ButtonTheme btn, UnityAction action) {
            if(btn == ButtonTheme.Back) {
                return;
            }

            var customBtn = this.GetButton(btn);
            customBtn.button.onClick.RemoveListener(action);
        }

        public void SetMarker(ButtonTheme btn, bool active) {
            if(btn == ButtonTheme.Back) {
                return;
            }

            var customBtn = this.GetButton(btn);
            if(customBtn.markerImg) {
                customBtn.markerImg.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// References gathered from one theme's child object.
        /// </summary>
        private class CustomButton {
            public Image markerImg;
            public Button button;
            public Animation developmentTooltip;
        }

        /// <summary>
        /// Throws NotImplementedException for a theme whose child was not found in the prefab,
        /// rather than returning null.
        /// </summary>
        private CustomButton GetButton(ButtonTheme btn) {
            int index = (int)btn;
            var customBtn = this.buttons[index];
            if(customBtn == null) {
                throw new NotImplementedException("The button of type " + btn.ToString() + " is not assigned");
            }
            return customBtn;
        }
    }

}
