/*
 * Shows and hides an object by switching its active state, with no animation, and reads visibility
 * straight from activeSelf. Show and Hide return early when the object is already in the requested
 * state. The OnShownUp and OnHiddenDown events are created here but are not raised by this class's
 * code.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.UI.Concealers
{
    class SimpleObjectConcealer : IObjectConcealer
    {
        protected GameObject gameObject;

        public SimpleObjectConcealer(GameObject gameObject, bool isVisible)
        {
            this.gameObject = gameObject;
            // The initial visibility is applied at once through the active state.
            gameObject.SetActive(isVisible);
            OnShownUp = new Button.ButtonClickedEvent();
            OnHiddenDown = new Button.ButtonClickedEvent();
        }

        public virtual bool IsVisible
        {
            get
            {
                return gameObject.activeSelf;
            }
        }

        public Button.ButtonClickedEvent OnShownUp { get; private set; }

        public Button.ButtonClickedEvent OnHiddenDown { get; private set; }

        public virtual void Show()
        {
            if (gameObject.activeSelf == true)
            {
                return;
            }
            gameObject.SetActive(true);
            
        }

        public virtual void Hide()
        {
            if (gameObject.activeSelf == false)
                return;
            gameObject.SetActive(false);
            
        }

        /// <summary>
        /// Nothing is updated per frame here, so no updater is kept.
        /// </summary>
        public virtual void SetUpdater(IObservable<IUpdatable> updater)
        {
        }
    }
}
