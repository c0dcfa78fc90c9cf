/*
 * Extends the alpha-and-scale concealer so that a show ends with a timed shake before completion
 * is reported. Showing shrinks the scale linearly rather than by easing. When the scale lands,
 * OnObjectDown fires, the shaker is enabled, and for ShakingTime seconds each update drives every
 * registered IUpdatable observer. When shaking is enabled, its range can optionally decay to zero.
 * The shaker is given this object as its updater, and the observer list is the channel through
 * which per-frame updates reach it. Hiding goes through the same override but finishes without
 * shaking.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Client.UI.Concealers
{
    class ScaleAndShakeConcealer : AlphaScaleConcealer, IObservable<IUpdatable>
    {
        bool isShakingState = false;

        ObjectShaker shaker;
        List<IUpdatable> observers = new List<IUpdatable>();

        public Button.ButtonClickedEvent OnObjectDown { get; private set; }

        float shakingTimeLeft;
        public float ShakingTime { get; set; }

        float defaultShakerDeltaRotationRange;
        float defaultShakerDeltaPositionRange;
        public bool DecreaseShaking { get; set; }

        public ScaleAndShakeConcealer(GameObject gameObject, bool isVisible) : base(gameObject, isVisible)
        {
            BuildShaker();
        }

        protected override bool UpdateShowAnimation()
        {
            // While shaking, the base alpha and scale animation is not advanced; this branch alone
            // decides when the show ends.
            if (isShakingState == true)
            {
                if (DecreaseShaking)
                {
                    // Linear decay, for example with ShakingTime 0.5, 0.25 s left and a default
                    // range of 10, the range becomes 5.
                    shaker.DeltaPositionRange = defaultShakerDeltaPositionRange * shakingTimeLeft / ShakingTime;
                    shaker.DeltaRotationRange = defaultShakerDeltaRotationRange * shakingTimeLeft / ShakingTime;
                }

                for (int i = 0; i < observers.Count; i++)
                {
                    observers[i].Update();
                }

                shakingTimeLeft -= Time.deltaTime;

                // Completion is reported only on the frame when the remaining time drops to zero
                // or below, after which the shaker is disabled.
                if (shakingTimeLeft > 0)
                    return false;

                shaker.Disable();
                isShakingState = false;
                return true;
            }

            if (base.UpdateShowAnimation() == true)
            {
                // UpdateHideAnimation calls this virtual method too, so a finished hide returns
                // here and never starts a shake.
                if (IsHiding == true)
                {
                    return true;
                }
                // Shaking always starts from the full default ranges and the full ShakingTime,
                // even if an earlier shake was cut short.
                isShakingState = true;
                shaker.DeltaPositionRange = defaultShakerDeltaPositionRange;
                shaker.DeltaRotationRange = defaultShakerDeltaRotationRange;
                shakingTimeLeft = ShakingTime;
                shaker.Enable();
                OnObjectDown.Invoke();
            }

            return false;
        }

        public void AddObserver(IUpdatable observer)
        {
            // Duplicates are ignored, so an observer is updated at most once per frame.
            if (observers.Contains(observer) == false)
            {
                observers.Add(observer);
            }
        }

        public void RemoveObserver(IUpdatable observer)
        {
            observers.Remove(observer);
        }

        public void SetDeltaRotation(float value)
        {
            shaker.DeltaRotationRange = value;
            // The default is stored too, so later shakes and the decay start from this value.
            defaultShakerDeltaRotationRange = value;
        }

        public void SetDeltaPosition(float value)
        {
            shaker.DeltaPositionRange = value;
            defaultShakerDeltaPositionRange = value;
        }

        void BuildShaker()
        {
            shaker = new ObjectShaker(gameObject.transform);
            shaker.SetUpdater(this);
            defaultShakerDeltaPositionRange = shaker.DeltaPositionRange;
            defaultShakerDeltaRotationRange = shaker.DeltaRotationRange;
            OnObjectDown = new Button.ButtonClickedEvent();
            ShakingTime = 0.5f;
        }

        protected override float GetNextScale()
        {
            if (IsHiding)
                return base.GetNextScale();
            // Showing shrinks at a constant rate, for example Speed 5 and deltaTime 0.02 give 0.1
            // per frame, so the scale goes from 1.5 to 1.0 in about 5 frames.
            float val = rectTransform.localScale.x - Time.deltaTime * Speed;
            if (val < finalScale)
            {
                val = finalScale;
                animationCompleted = true;
            }
            return val;
        }
    }
}
