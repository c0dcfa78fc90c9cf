/*
 * Tells a short tap from a hold on a touch button. Releasing before activate fires calls click.
 * Holding past 0.3 s, or pressing within 0.4 s of the last release, calls activate. Update times
 * presses only while held, and OnPointerUp resets the state for each press.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.MonoBehaviours
{
    public sealed class SprintButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        internal System.Action activate;
        internal System.Action click;
        
        private bool invoked;

        private float pressTime;
        private float lastPressTime;

        internal bool Pressed { get; private set; }

        private void Update()
        {
            if (!Pressed)
            {
                return;
            }

            // Unscaled time keeps the timing independent of Time.timeScale.
            pressTime += Time.unscaledDeltaTime;
            
            // && binds first: a hold fires once after 0.3 s, but within 0.4 s of the last release
            // activate runs every frame whatever invoked is.
            if (!invoked && pressTime > 0.3f || Time.unscaledTime - lastPressTime < 0.4f)
            {
                invoked = true;
                if (activate != null)
                {
                    activate.Invoke();
                }
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            Pressed = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Pressed = false;
            // Once activate has fired, the release no longer counts as a click.
            if (!invoked)
            {
                if (click != null)
                {
                    click.Invoke();
                }
            }

            pressTime = 0;
            // The release time feeds the repeat-press check in Update.
            lastPressTime = Time.unscaledTime;
            invoked = false;
        }
        
        public bool IsPointInRectangle(Vector2 point)
        {
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform) transform, point);
        }
    }
}
