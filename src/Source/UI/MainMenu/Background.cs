/*
 * Cross-fades full-screen images, one per BackType, and fades a black overlay from Update. Start
 * maps the serialized settings into an array indexed by enum value and shows only the start type.
 * SetType and SetBlackRectOpacity only record targets, and the update methods move alphas toward
 * them at changeSpeed.
 */
namespace Client.MainMenu.UI {
    using System;
    using UnityEngine;
    using UnityEngine.UI;

    public class Background : MonoBehaviour {
        [SerializeField]
        private BackType startType;
        [SerializeField]
        private Image blackRect;
        [SerializeField]
        private BackSetting[] settings = new BackSetting[Enum.GetValues(typeof(BackType)).Length];
        [SerializeField]
        private float changeSpeed = 1;

        private Image[] backgrounds;
        private int currentType;

        private float blackRectOpacity;

        public void SetType(BackType type) {
            this.currentType = (int)type;
        }

        /// <summary>
        /// Turns the overlay on before a nonzero fade-in; UpdateBlackRect turns it off once its
        /// alpha reaches 0.
        /// </summary>
        public void SetBlackRectOpacity(float opacity = 0) {
            if(opacity != 0 && !blackRect.gameObject.activeSelf) {
                blackRect.gameObject.SetActive(true);
            }
            this.blackRectOpacity = Mathf.Clamp01(opacity);
        }

        private void Start() {
            Init();
        }

        private void Init() {
            backgrounds = new Image[Enum.GetValues(typeof(BackType)).Length];
            // Each entry's type indexes backgrounds, so more settings than enum values is
            // rejected.
            if(backgrounds.Length < settings.Length) {
                throw new Exception("All background types must be assigned");
            }

            int startIndex = (int)this.startType;
            for(int i = 0; i < settings.Length; i++) {
                int index = (int)settings[i].type;
                Image img = settings[i].image;
                if(img == null) {
                    throw new NullReferenceException("Image doesn't assigned");
                }
                backgrounds[index] = img;

                float alpha = (index == startIndex ? 1 : 0);
                img.color = new Color32(255, 255, 255, (byte)(255 * alpha));
                img.gameObject.SetActive(index == startIndex);
            }
        }

        private void Update() {
            UpdateVisibility();
            UpdateBlackRect();
        }

        private void UpdateVisibility() {
            if(backgrounds[currentType].color.a == 1) {
                return;
            }

            float prevOpacity = backgrounds[currentType].color.a;
            // The Lerp increment, floored at 1/255 so the fade cannot stall below 1; alpha 0.5
            // with deltaTime*changeSpeed 0.02 gives 0.51-0.5 = 0.01.
            float currentStep = Mathf.Max(Mathf.Lerp(prevOpacity, 1, Time.deltaTime * changeSpeed) - prevOpacity, 1f / 255f);
            for(int i = 0; i < backgrounds.Length; i++) {
                Image img = backgrounds[i];
                var prevColor = img.color;

                // The target gains the step and every other image loses it, clamped to 0..1, so
                // the outgoing image fades as the new one appears.
                int sign = (i == currentType) ? 1 : -1;
                var alpha = Mathf.Clamp01(prevColor.a + sign * currentStep);
                img.color = new Color(1, 1, 1, alpha);

                bool isActive = alpha != 0;
                if(img.gameObject.activeSelf != isActive) {
                    img.gameObject.SetActive(isActive);
                }
            }
        }

        private void UpdateBlackRect() {
            if(blackRect.color.a == this.blackRectOpacity) {
                return;
            }

            float alpha = Mathf.Lerp(blackRect.color.a, this.blackRectOpacity, Time.deltaTime * changeSpeed);
            // The 1/255 floor lets MoveTowards land exactly on the target, so the equality check
            // above stops further updates.
            alpha = Mathf.MoveTowards(blackRect.color.a, this.blackRectOpacity, Mathf.Max(Mathf.Abs(alpha - blackRect.color.a), 1f / 255f));
            blackRect.color = new Color(0, 0, 0, alpha);
            if(blackRect.color.a == 0) {
                blackRect.gameObject.SetActive(false);
            }
        }
    }

}
