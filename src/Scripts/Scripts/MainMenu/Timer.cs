/*
 * Counts down to an end time and raises OnTimeChanged about every updateInterval seconds of real
 * time while Update is called. Unscaled delta time keeps the ticks steady when Time.timeScale
 * changes, and the first Update fires at once because the countdown starts at zero.
 */
using System;

namespace Client.MainMenu
{
    internal class Timer
    {
        public float updateInterval = 1;
        public event Action OnTimeChanged;

        private DateTime endTime;

        private float timeBeforeTimerUpdate;

        public void Init(DateTime endTime)
        {
            this.endTime = endTime;
        }

        public void Update()
        {
            timeBeforeTimerUpdate -= UnityEngine.Time.unscaledDeltaTime;

            if (timeBeforeTimerUpdate < 0)
            {
                timeBeforeTimerUpdate = updateInterval;
                OnTimeChanged?.Invoke();
            }
        }

        public TimeSpan GetTimeLeft()
        {
            // Compared with DateTime.UtcNow, so endTime must be UTC; a past end time gives zero
            // rather than a negative span.
            var timeSpan = endTime - DateTime.UtcNow;
            if (timeSpan < TimeSpan.Zero)
            {
                timeSpan = TimeSpan.Zero;
            }

            return timeSpan;
        }
    }
}
