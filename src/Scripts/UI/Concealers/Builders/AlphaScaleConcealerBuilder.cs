/*
 * Builds an AlphaScaleConcealer for the target object, gives it the builder's updater and applies
 * the default speed and maximum scale.
 */
using Client.UI.Concealers;
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.Concealers.Builders
{
    internal class AlphaScaleConcealerBuilder : UpdatableConcealerBuilder
    {
        private float animSpeed;
        private float maxScale;

        public AlphaScaleConcealerBuilder(IObservable<IUpdatable> updater) : base(updater) {}

        public void SetDefaultAnimSpeed(float animSpeed) 
        {
            this.animSpeed = animSpeed;
        }

        public void SetDefaultMaxScale(float maxScale)
        {
            this.maxScale = maxScale;
        }

        protected override IObjectConcealer Build()
        {
            var concealer = new AlphaScaleConcealer(TargetObject, IsVisibleAtStart);
            concealer.SetUpdater(updater);
            SetDefaults(concealer);
            return concealer;
        }

        protected virtual void SetDefaults(IObjectConcealer obj)
        {
            var concealer = ((AlphaScaleConcealer) obj);
            // Zero means no default was set, so the concealer keeps its own value; a default of
            // exactly 0 is never applied. The cast throws InvalidCastException if obj is not an
            // AlphaScaleConcealer.
            if (maxScale != 0)
                concealer.MaxScale = maxScale;

            if (animSpeed != 0)
                concealer.Speed = animSpeed;
        }
    }
}
