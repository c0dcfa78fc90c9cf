/*
 * Base for concealers that animate showing and hiding one step per updater tick. Show and Hide
 * change the logical visibility at once, call the matching Prepare method and register with the
 * updater. Each Update then runs the current direction's step until it returns true, raises
 * OnShownUp or OnHiddenDown and unregisters. Without an updater, Show and Hide only switch the
 * GameObject on or off.
 */
using Client.UI.Concealers;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

namespace Client.UI.Concealers
{
    internal abstract class UpdateAnimationObjectConcealer : SimpleObjectConcealer, IUpdatable
    {
        private IObservable<IUpdatable> updater;
        /// <summary>
        /// Target visibility rather than what is on screen: it flips as soon as Show or Hide
        /// starts, so IsVisible is true while the show animation is still running.
        /// </summary>
        private bool isVisible = true;

        protected bool IsShowing { get; private set; }
        protected bool IsHiding { get; private set; }
        public float Speed { get; set; }
        protected abstract bool UpdateShowAnimation();
        protected abstract bool UpdateHideAnimation();
        protected abstract void PrepareForShowAnimation();
        protected abstract void PrepareForHideAnimation();

        public override bool IsVisible
        {
            get { return isVisible; }
        }

        public UpdateAnimationObjectConcealer(GameObject gameObject, bool isVisible) : base(gameObject, isVisible)
        {
            this.isVisible = isVisible;
        }

        public override void Show()
        {
            // Repeated Show calls while visible or still showing do nothing, so an animation in
            // progress isn't restarted.
            if (isVisible)
                return;

            isVisible = true;

            if (updater == null)
            {
                Debug.LogWarning("Updater == null, so anim will not be played");
                gameObject.SetActive(true);
                return;
            }

            IsShowing = true;
            IsHiding = false;
            PrepareForShowAnimation();
            updater.AddObserver(this);
        }

        public override void Hide()
        {
            if (!isVisible)
                return;

            isVisible = false;

            if (updater == null)
            {
                Debug.LogWarning("Updater == null, so anim will not be played");
                gameObject.SetActive(false);
                return;
            }

            IsShowing = false;
            IsHiding = true;
            PrepareForHideAnimation();
            updater.AddObserver(this);
        }
        
        public void Update()
        {
            // Show and Hide set the two flags oppositely, so a Hide during a show switches the
            // direction on the next tick.
            if (IsShowing)
            {
                if (UpdateShowAnimation())
                {
                    OnShownUp.Invoke();
                    IsShowing = false;
                    updater.RemoveObserver(this);
                }
            }
            else if (IsHiding)
            {
                if (UpdateHideAnimation())
                {
                    OnHiddenDown.Invoke();
                    IsHiding = false;
                    updater.RemoveObserver(this);
                }
            }
        }

        public override void SetUpdater(IObservable<IUpdatable> updater)
        {
            // Unregisters from the old updater first, so this object isn't advanced by two
            // updaters.
            if (this.updater != null)
                this.updater.RemoveObserver(this);

            this.updater = updater;
        }
    }
}
