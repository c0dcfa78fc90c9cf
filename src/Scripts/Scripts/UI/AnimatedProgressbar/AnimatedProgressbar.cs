/*
 * Animates a UI progress bar toward a normalized target between 0 and 1. The Mode setter, first
 * run from Awake, builds the ProgressbarFill strategy that moves the fill images, so Set must not
 * be called before Awake. Set records the start value, the distance and a duration proportional to
 * that distance, then resets the fill. ApplyWithAnim arms playback after delayBeforeFillStart, and
 * Update then advances progress along fillCurve until it reaches 1, keeping Value in step.
 */
using UnityEngine.UI;

#region

using Debug = UnityEngine.Debug;
using UnityEngine;

#endregion

namespace Client.UI.AnimatedProgressbar
{
    public class AnimatedProgressbar : MonoBehaviour
    {
        // Время в секундах, за которое progressbar заполнится от 0 до 1
        [Header("Time to fill bar from 0 to 1")] public float maxAnimTime = 3;

        [SerializeField] private RectTransform fillZone;
        [SerializeField] private RectTransform fillImg;
        [SerializeField] private RectTransform fillDiffImg;
        [SerializeField] private AnimationCurve fillCurve;
        [SerializeField] private Mode mode;

        public float delayBeforeFillStart = 1;

        private ProgressbarFill fill;
        private float startVal;
        private float startEndDiff;
        private float animSpeed;
        private float animTime;
        private bool isPlaying;
        private float startTime;

        public float Value { get; private set; }
        public bool IsPlaying { get; private set; }

        public Mode Mode
        {
            get { return mode; }
            set
            {
                // When fill is still null, as on the call from Awake, the strategy is built even
                // though mode is unchanged.
                if (fill != null && value == mode)
                    return;

                mode = value;

                switch (mode)
                {
                    case Mode.DiffDecrease:
                        fill = new ProgressbarFillDecrease(fillZone, fillImg, fillDiffImg);
                        break;
                    case Mode.DiffIncreaseAndStay:
                        fill = new ProgressbarFillIncreaseAndStay(fillZone, fillImg, fillDiffImg);
                        break;
                }
            }
        }

        public void Set(float value)
        {
            value = Mathf.Clamp01(value);

            startVal = Value;
            startEndDiff = value - startVal;
            // Duration scales with distance: moving from 0.2 to 0.8 with maxAnimTime 3 gives 0.6 ×
            // 3 = 1.8 seconds.
            animTime = Mathf.Abs(startEndDiff*maxAnimTime);
            animSpeed = animTime == 0 ? 0 : Mathf.Abs(startEndDiff/animTime);

            fill.SetStartValues(startVal, value);
            // Value stays at the old value here; only playback or ApplyInstantly moves it.
            fill.SetProgress(0);
        }

        public void Set(float leftBorder, float rightBorder, float value)
        {
            if (rightBorder < leftBorder)
                rightBorder = leftBorder;

            if (value < leftBorder)
                value = leftBorder;
            else if (value > rightBorder)
                value = rightBorder;

            var diff = rightBorder - leftBorder;
            // Maps value into the borders' span, so borders 100 and 200 with value 150 give 0.5.
            // Equal borders give 0.
            var val = diff == 0 ? 0f : (value - leftBorder)/diff;
            Set(val);
        }

        public void SetAndPlay(float value)
        {
            Set(value);
            ApplyWithAnim();
        }

        public void SetAndPlay(float leftBorder, float rightBorder, float value)
        {
            Set(leftBorder, rightBorder, value);
            ApplyWithAnim();
        }

        public virtual void ApplyWithAnim()
        {
            isPlaying = true;
            startTime = Time.time + delayBeforeFillStart;
        }

        public virtual void ApplyInstantly()
        {
            Value = startVal + startEndDiff;
            fill.SetProgress(1);
            isPlaying = false;
        }

        public virtual void StopFill()
        {
            isPlaying = false;
        }

        private void UpdatePlaying()
        {
            // isPlaying means playback is armed, while IsPlaying turns true only once the start
            // delay has passed.
            IsPlaying = isPlaying && Time.time >= startTime;

            if (!IsPlaying)
                return;

            var timeDiff = Time.time - startTime;
            var progress = animTime == 0 ? 1 : fillCurve.Evaluate(timeDiff/animTime);
            fill.SetProgress(progress);
            Value = startVal + startEndDiff*progress;

            // Playback ends only when progress is exactly 1, either because the curve yields
            // exactly 1 or because animTime is 0.
            if (progress == 1)
                isPlaying = false;
        }

        protected virtual void Awake()
        {
            Mode = mode;
        }

        protected virtual void Update()
        {
            UpdatePlaying();
        }
    }
}
