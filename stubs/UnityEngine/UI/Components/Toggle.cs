// Stand-in for the Unity engine (UnityEngine.UI): Toggle, holding isOn; setting a new value (or a click) calls onValueChanged.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool isOnValue;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get { return isOnValue; }
            set
            {
                if (isOnValue == value)
                    return;
                isOnValue = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            onValueChanged = new ToggleEvent();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Unity reacts only to the left button; this stub toggles on any click.
            if (isActiveAndEnabled && IsInteractable())
                isOn = !isOn;
        }
    }
}
