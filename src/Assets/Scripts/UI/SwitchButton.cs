/*
 * An on/off switch whose handle slides between two marker positions while a set of images blends
 * between two colors. A left click flips the state, raises OnClick and lets Update animate the
 * change. Assigning IsEnabled instead snaps the handle and the colors at once and raises nothing.
 * position runs from 0 (disabled) to 1 (enabled), and isComplete stops Update once an end is
 * reached.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Client.UI
{
    public class SwitchButton : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Units of position per second, so a full slide takes 1/6 s, about 0.17 s.
        /// </summary>
        private const float HandleSpeed = 6f;

        public RectTransform handle;
        public RectTransform disabledPos, enabledPos;

        public Image[] images;
        public Color disabledColor, enabledColor;

        private bool isEnabled;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if(isEnabled == value)
                    return;
                isEnabled = value;

                // The snap puts position at its end value, so the next Update only clamps it and
                // marks the slide complete.
                isComplete = false;
                position = isEnabled ? 1 : 0;
                handle.anchoredPosition = Vector2.Lerp(disabledPos.anchoredPosition, enabledPos.anchoredPosition, position);
                var color = Color.Lerp(disabledColor, enabledColor, position);

                foreach(var image in images)
                    image.color = color;
            }
        }

        /// <summary>
        /// Created in Awake, so it is null before then.
        /// </summary>
        public Button.ButtonClickedEvent OnClick { get; private set; }

        private float position;
        private bool isComplete;



        void Awake()
        {
            OnClick = new Button.ButtonClickedEvent();
        }


        #region IPointerClickHandler implementation
        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if(eventData.button != PointerEventData.InputButton.Left)
                return;

            // OnClick listeners already see the new IsEnabled while the handle is still at its old
            // place.
            isEnabled = !isEnabled;
            isComplete = false;

            OnClick.Invoke();
        }
        #endregion

        void Update()
        {
            if(isComplete)
                return;

            if(isEnabled)
            {
                // At 60 fps each frame adds about 0.1, so the handle reaches the end in about 10
                // frames.
                position += Time.deltaTime * HandleSpeed;
                if(position >= 1f)
                {
                    position = 1;
                    isComplete = true;
                }
            }else
            {
                position -= Time.deltaTime * HandleSpeed;
                if(position <= 0f)
                {
                    position = 0;
                    isComplete = true;
                }
            }

            handle.anchoredPosition = Vector2.Lerp(disabledPos.anchoredPosition, enabledPos.anchoredPosition, position);
            var color = Color.Lerp(disabledColor, enabledColor, position);

            foreach(var image in images)
                image.color = color;
        }
    }
}
