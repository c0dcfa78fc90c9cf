using System.Collections.Generic;

namespace Client.Analytics
{
    /// <summary>
    /// This Provides interface for classes that implement specific
    /// client analytics logic
    /// </summary>
    public interface IClientAnalyticsImpl
    {
        /// <summary>
        /// Handles single generated event
        /// </summary>
        /// <param name="e">Event data that will be used for analytics processing</param>
        void OnEvent(AnalyticsData e);

        /// <summary>
        /// Isn't intended to be called in current version;
        /// May be changed as client analytic processing logic will be determinded
        /// </summary>
        /// <param name="events">Events for batch processing</param>
        void SendBatchEvents(Queue<AnalyticsData> events);

        /// <summary>
        /// This passes user data that must be used for 'per user' event filtering
        /// </summary>
        /// <param name="data">Custom user dat</param>
        void SetUserData(Dictionary<string, object> data);

        /// <summary>
        /// Allows to increment numeric counters for particular user
        /// </summary>
        /// <param name="data">Numeric user counters data arguments</param>
        void IncUserDataVal(Dictionary<string, object> data);
    }
}
