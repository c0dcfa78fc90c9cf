/*
 * Lets callers subscribe to OnClick before any Button exists. Once a button is bound, its onClick
 * forwards into OnClick and the stored transition is applied.
 */
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.UI.Popups.Configurators
{
    class ButtonConfigurator
    {
        Button button;

        /// <summary>
        /// If SetTransition was never called, this stays at the enum default, Transition.None, and
        /// binding applies that to the button.
        /// </summary>
        Button.Transition transition;

        public Button.ButtonClickedEvent OnClick { get; private set; }

        public ButtonConfigurator()
        {
            OnClick = new Button.ButtonClickedEvent();
        }

        public void SetButton(Button target)
        {
            if (target == null)
                return;
            button = target;
            // Each call adds another forwarder, so binding the same button twice invokes OnClick
            // twice per click.
            button.onClick.AddListener(OnClick.Invoke);
            ApplyTransition();
        }

        public void SetTransition(Button.Transition transition)
        {
            this.transition = transition;
            if (button != null)
            {
                ApplyTransition();
            }
        }

        void ApplyTransition()
        {
            button.transition = transition;
        }
    }
}
