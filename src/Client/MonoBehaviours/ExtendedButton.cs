/*
 * Lets a UI button be pressed either by pointer down and up, as usual, or, when
 * pressOnPointerEnter is set, by the pointer entering and leaving it. In both modes IsPressed
 * tracks the state, and the base press logic runs from whichever pair of events is active.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.MonoBehaviours
{
    public class ExtendedButton : Button
    {
        public bool pressOnPointerEnter;
        public bool IsPressed { get; private set; }

		public override void OnPointerDown(PointerEventData eventData)
		{
			if (!pressOnPointerEnter) {
				this.IsPressed = true;
				base.OnPointerDown (eventData);
			}
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			if (!pressOnPointerEnter) {
				this.IsPressed = false;
				base.OnPointerUp (eventData);
			}
		}

		public override void OnPointerEnter(PointerEventData eventData)
		{
			base.OnPointerEnter (eventData);
			if (pressOnPointerEnter) {
				this.IsPressed = true;
				base.OnPointerDown (eventData);
			}
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			base.OnPointerExit (eventData);
			if (pressOnPointerEnter) {
				this.IsPressed = false;
				base.OnPointerUp (eventData);
			}
		}
    }
}
