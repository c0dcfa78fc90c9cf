/*
 * Base for objects that take part in an update loop by registering themselves as observers of an
 * updater. Subclasses implement Update and turn their participation on and off through
 * UpdateEnabled.
 */
using UnityEngine;

namespace Client.UI
{
    internal abstract class Updatable : IUpdatable
    {
        private bool updateEnabled;

        protected IObservable<IUpdatable> updater;

        public Updatable()
        {}

        public Updatable(IObservable<IUpdatable> updater)
        {
            SetUpdater(updater);
        }

        /// <summary>
        /// Setting true adds this object to the updater and false removes it; with no updater, a
        /// warning is logged and the flag stays unchanged. The setter doesn't compare with the
        /// current value, so UITimer and ObjectShaker check the flag themselves first.
        /// </summary>
        protected bool UpdateEnabled
        {
            get
            {
                return updateEnabled;
            }
            set
            {
                if (updater == null)
                {
                    Debug.LogWarning("Can not set UpdateEnabled, because updater == null!");
                    return;
                }

                updateEnabled = value;

                if (value)
                {
                    updater.AddObserver(this);
                }
                else
                {
                    updater.RemoveObserver(this);
                }
            }
        }

        /// <summary>
        /// Moves the registration: the object leaves any previous updater and, if enabled, joins
        /// the new one.
        /// </summary>
        public virtual void SetUpdater(IObservable<IUpdatable> updater)
        {
            if (this.updater != null)
            {
                this.updater.RemoveObserver(this);
            }

            this.updater = updater;

            if (updateEnabled)
            {
                updater.AddObserver(this);
            }
        }

        public abstract void Update();
    }
}
