// Stand-in for the DevToDev analytics SDK (DevToDev): Analytics and the active user. Nothing is sent: the events, tutorial
// steps and user data it is given are kept in lists a test can read.
using System;
using System.Collections.Generic;

namespace DevToDev
{
    public static class Analytics
    {
        public class LoggedEvent
        {
            public string Name;
            public CustomEventParams Params;
        }

        public static readonly List<LoggedEvent> Events = new List<LoggedEvent>();
        public static readonly List<int> TutorialSteps = new List<int>();
        public static readonly User ActiveUser = new User();

        public static string UserId { get; set; }
        public static bool IsInitialized { get; private set; }
        public static bool LogEnabled { get; private set; }

        public static void Initialize(string appId, string secretKey)
        {
            IsInitialized = true;
        }

        public static void SetActiveLog(bool enabled)
        {
            LogEnabled = enabled;
        }

        public static void CustomEvent(string name, CustomEventParams eventParams)
        {
            Events.Add(new LoggedEvent { Name = name, Params = eventParams });
        }

        public static void Tutorial(int step)
        {
            TutorialSteps.Add(step);
        }
    }

    public class User
    {
        public readonly Dictionary<string, object> Data = new Dictionary<string, object>();

        public void SetUserData(Dictionary<string, object> data)
        {
            foreach (var pair in data)
                Data[pair.Key] = pair.Value;
        }

        public void Increment(Dictionary<string, object> data)
        {
            foreach (var pair in data)
                Data[pair.Key] = (Data.TryGetValue(pair.Key, out var old) ? Convert.ToDouble(old) : 0d) + Convert.ToDouble(pair.Value);
        }
    }
}
