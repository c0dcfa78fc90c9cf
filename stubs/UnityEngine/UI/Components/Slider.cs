// Stand-in for the Unity engine (UnityEngine.UI): Slider and Scrollbar, holding a clamped value; setting a new value calls onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float valueHeld;
        private float min;
        private float max = 1f;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get { return min; } set { min = value; this.value = valueHeld; } }
        public float maxValue { get { return max; } set { max = value; this.value = valueHeld; } }

        public float value
        {
            get { return valueHeld; }
            set
            {
                // Unity clamps with minValue and maxValue as set and rounds when wholeNumbers is
                // on; this stub orders the two bounds first and never rounds.
                var clamped = Mathf.Clamp(value, Mathf.Min(min, max), Mathf.Max(min, max));
                if (valueHeld == clamped)
                    return;
                valueHeld = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            onValueChanged = new SliderEvent();
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float valueHeld;
        private float sizeHeld = 0.2f;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float size { get { return sizeHeld; } set { sizeHeld = Mathf.Clamp01(value); } }

        /// <summary>A scrollbar of a blank placeholder answers with its child "Sliding Area/Handle"; one made by code has none.</summary>
        public RectTransform handleRect
        {
            get { return IsBlank ? transform.Find("Sliding Area/Handle") as RectTransform : null; }
        }

        public float value
        {
            get { return valueHeld; }
            set
            {
                var clamped = Mathf.Clamp01(value);
                if (valueHeld == clamped)
                    return;
                valueHeld = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            onValueChanged = new ScrollEvent();
        }
    }
}
