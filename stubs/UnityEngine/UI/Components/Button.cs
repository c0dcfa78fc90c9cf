// Stand-in for the Unity engine (UnityEngine.UI): Button, holding its onClick event; a click (or onClick.Invoke) calls the listeners.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A copy made by Instantiate starts without the listeners added by code, as in Unity.</summary>
        internal override void ResetForClone()
        {
            base.ResetForClone();
            onClick = new ButtonClickedEvent();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable())
                onClick.Invoke();
        }
    }
}
