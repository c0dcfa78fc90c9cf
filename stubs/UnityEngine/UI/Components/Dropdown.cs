// Stand-in for the Unity engine (UnityEngine.UI): Dropdown, holding its options and the chosen index; setting a new value calls onValueChanged.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private int valueHeld;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get { return valueHeld; }
            set
            {
                // With no options this stub sets 0, while Unity leaves the value as it is; Unity
                // also refreshes the caption.
                var clamped = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (valueHeld == clamped)
                    return;
                valueHeld = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            options = new List<OptionData>(options);
            onValueChanged = new DropdownEvent();
        }

        /// <summary>
        /// Empty here; Unity copies the chosen option to the caption.
        /// </summary>
        public void RefreshShownValue()
        {
        }
    }
}
