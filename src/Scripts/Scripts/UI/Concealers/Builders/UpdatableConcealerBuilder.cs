/*
 * Base for concealer builders whose concealers animate through an updater passed to the
 * constructor. A null updater only logs a warning and leaves the field null; concealers built on
 * UpdateAnimationObjectConcealer then show and hide instantly without animation.
 */
using Client.UI.Concealers;
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.Concealers.Builders
{
    internal abstract class UpdatableConcealerBuilder : ConcealerBuilder
    {
        protected IObservable<IUpdatable> updater;

        public UpdatableConcealerBuilder(IObservable<IUpdatable> updater)
        {
            if (updater == null)
            {
                Debug.LogWarning("Updater == null!");
                return;
            }

            this.updater = updater;
        }
    }
}
