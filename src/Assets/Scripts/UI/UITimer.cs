/*
 * A countdown driven by the updater. Start loads the interval, each Update subtracts the frame
 * time, and reaching zero raises OnTimeElapsed. After that the timer either reloads the interval
 * when Loop is set or stops.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityUI = UnityEngine.UI;

namespace Client.UI
{

    internal class UITimer : Updatable
    {
        private float interval;
        private float timeLeft;

        private UITimer()
        :base()
        {}

        public UITimer(IObservable<IUpdatable> updater)
        :base(updater)
        {
            // Without an updater, UpdateEnabled refuses to change, so Start does nothing.
            if (updater == null)
                Debug.LogWarning("Updater == null, timer will not work!");

            OnTimeElapsed = new Button.ButtonClickedEvent();
        }

        public Button.ButtonClickedEvent OnTimeElapsed { get; private set; }
        public bool Loop { get; set; }
        public bool IsEnabled { get { return UpdateEnabled; } }

        public void Start()
        {
            // Calling Start on a running timer doesn't restart the countdown.
            if(UpdateEnabled)
                return;

            UpdateEnabled = true;
            timeLeft = interval;
        }
        public void Stop()
        {
            if(!UpdateEnabled)
                return;

            UpdateEnabled = false;
        }

        public void SetInterval(float interval)
        {
            // A running countdown keeps its current time; the new interval applies at the next
            // Start or loop.
            this.interval = interval;
        }

        public override void Update()
        {
            if(!UpdateEnabled)
                return;

            if((timeLeft -= Time.deltaTime) > 0)
                return;

            OnTimeElapsed.Invoke();

            // Overshoot is dropped. With interval 1 and 0.3 s frames, the timer fires on the
            // fourth frame at -0.2, and the next count starts again from 1.
            if(Loop)
            {
                timeLeft = interval;
            }else
            {
                Stop();
            }
        }
    }
}
