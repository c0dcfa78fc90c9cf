/*
 * Builds a ScaleAndShakeConcealer, giving it the updater, then the alpha-scale defaults and the
 * shaking defaults.
 */
#region

using Client.UI.Concealers;
using UnityEngine;
using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.Concealers.Builders
{
    internal class ScaleAndShakeConcealerBuilder : AlphaScaleConcealerBuilder
    {
        private bool decreaseChaking;
        private float deltaPos;
        private float deltaRot;
        private float shakingTime;

        public ScaleAndShakeConcealerBuilder(IObservable<IUpdatable> updater) : base(updater) {}

        public void SetDefautDecreaseShaking(bool val)
        {
            decreaseChaking = val;
        }

        public void SetDefaultDeltaPos(float val)
        {
            deltaPos = val;
        }

        public void SetDefaultDeltaRot(float val)
        {
            deltaRot = val;
        }

        public void SetDefaultShakingTime(float val)
        {
            shakingTime = val;
        }

        /// <summary>
        /// Build is overridden rather than called on the base, because the base would create a
        /// plain AlphaScaleConcealer.
        /// </summary>
        protected override IObjectConcealer Build()
        {
            var concealer = new ScaleAndShakeConcealer(TargetObject, IsVisibleAtStart);
            concealer.SetUpdater(updater);
            SetDefaults(concealer);
            return concealer;
        }

        protected override void SetDefaults(IObjectConcealer obj)
        {
            // Base defaults run first and cast the object to AlphaScaleConcealer, so the built
            // type must be one for this call to succeed.
            base.SetDefaults(obj);
            var concealer = ((ScaleAndShakeConcealer) obj);

            // DecreaseShaking is always copied, so a builder where it was never set gives false;
            // the other shaking values are applied only when nonzero and otherwise leave the
            // concealer's own values.
            concealer.DecreaseShaking = decreaseChaking;
            
            if (deltaPos != 0)
                concealer.SetDeltaPosition(deltaPos);

            if (deltaRot != 0)
                concealer.SetDeltaRotation(deltaRot);

            if (shakingTime != 0)
                concealer.ShakingTime = shakingTime;
        }
    }
}
