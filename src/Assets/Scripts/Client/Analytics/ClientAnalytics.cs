/*
 * Sends analytics events and user data to every registered implementation, forwarding each event
 * at once and also queuing it for batch delivery. Update must be called repeatedly, and once Start
 * clears the pause flag, it hands the whole queue to each implementation at most every 30 seconds
 * and then empties it. Forwarding, queuing and flushing events share one lock, while registration
 * and user-data calls do not take it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Client.Analytics
{
    public class ClientAnalytics
    {
        private const int UpdateTimeSeconds = 30;
        
        private Queue<AnalyticsData> events = new Queue<AnalyticsData>();

        private DateTime nextSendTime;
        private bool pause = true;
        private List<IClientAnalyticsImpl> analyticsImpls = new List<IClientAnalyticsImpl>();

        private object LockObject = new object();
        
        public void AddClientAnalytics([NotNull] IClientAnalyticsImpl impl)
        {
            analyticsImpls.Add(impl);
        }

        public void ClearImplementors()
        {
            analyticsImpls.Clear();
        }

        public void Start()
        {
            pause = false;
        }

        public void Stop()
        {
            pause = true;
        }

        public void SendEvent([NotNull] AnalyticsData e)
        {
            // Once 128 events are queued, further events are dropped and are not forwarded to any
            // implementation either.
            if (events.Count >= 128)
                return;

            lock (LockObject)
            {
                foreach (var i in analyticsImpls)
                    i.OnEvent(e);
                events.Enqueue(e);
            }
        }
        
        public void SetUserData([NotNull] Dictionary<string, object> data)
        {
            foreach (var i in analyticsImpls)
                i.SetUserData(data);
        }

        public void IncUserDataVal([NotNull] Dictionary<string, object> data)
        {
            foreach (var i in analyticsImpls)
                i.IncUserDataVal(data);
        }

        public void Update()
        {
            if (pause || DateTime.Now < nextSendTime)
            {
                return;
            }

            // The next send is rescheduled before flushing, so it happens 30 seconds later even
            // when the queue was empty.
            nextSendTime = DateTime.Now.AddSeconds(UpdateTimeSeconds);

            lock (LockObject)
            {
                if (events.Any())
                {
                    foreach (var i in analyticsImpls)
                        i.SendBatchEvents(events);

                    events.Clear();
                }
            }
        }
    }
}
