/*
 * A Toggle that switches when the pointer is pressed rather than on click: clicks are swallowed,
 * and pointer-down runs the base click handling instead.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI
{
    public class PointerDownToggle : Toggle
    {
        public override void OnPointerClick(PointerEventData eventData) { }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);
        }
    }
}
