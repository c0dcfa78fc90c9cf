/*
 * Adapts the analytics interface to the DevToDev SDK. Each event is sent at once as a custom
 * event, with its parameters converted to SDK types, and an event whose name matches one of eight
 * tutorial steps also reports that step's number. Init must run first to set the user id and
 * initialize the SDK with the stored credentials, and batch delivery does nothing here.
 */
using DevToDev;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;

namespace Client.Analytics
{
    public class DevToDevAnalytics : IClientAnalyticsImpl
    {
        [NotNull] private bool logEnabled = false;
        [NotNull] private string appId = "";
        [NotNull] private string secretKey = "";

        /// <summary>
        /// Hash codes of the tutorial event names, in step order, so an event's position in this
        /// array is its tutorial step.
        /// </summary>
        private int[] tutorialEventHashes = new int[]
        {
            "TutorSceneLoadingStart".GetHashCode(),
            "TutorialStart".GetHashCode(),
            "TutorialMovedToBush".GetHashCode(),
            "TutorialKilledFirstBot".GetHashCode(),
            "TutorialWeaponPickup".GetHashCode(),
            "TutorialKilledNextBots".GetHashCode(),
            "TutorialGrenadePickup".GetHashCode(),
            "TutorialFinish".GetHashCode(),
        };

        public DevToDevAnalytics([NotNull] string appId, [NotNull] string secretKey)
        {
            this.appId = appId;
            this.secretKey = secretKey;
        }

        public void OnEvent([NotNull] AnalyticsData e)
        {
            var paramz = GetEventParams(e);
            DevToDev.Analytics.CustomEvent(e.Name, paramz);
            // The lookup compares name hashes. For example, TutorialStart sits at index 1 and is
            // reported as tutorial step 2, while -1 means the event is no step.
            int tutorialStep = Array.IndexOf(tutorialEventHashes, e.Name.GetHashCode());
            if (tutorialStep >= 0)
            {
                // Начиная с 0
                DevToDev.Analytics.Tutorial(tutorialStep + 1);
            }
        }

        public void SendBatchEvents(Queue<AnalyticsData> events)
        {
        }

        public void Init(string userId)
        {

            // Logging is switched on before the credential check, so it applies even when
            // initialization is skipped.
            if (logEnabled)
                DevToDev.Analytics.SetActiveLog(true);

            // If either credential is empty, the user id is not set and the SDK stays
            // uninitialized.
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(secretKey))
                return;

            DevToDev.Analytics.UserId = userId;
            DevToDev.Analytics.Initialize(appId, secretKey);
        }

        public void SetUserData(Dictionary<string, object> data)
        {
            DevToDev.Analytics.ActiveUser.SetUserData(data);
        }

        public void IncUserDataVal(Dictionary<string, object> data)
        {
            DevToDev.Analytics.ActiveUser.Increment(data);
        }

        private CustomEventParams GetEventParams([NotNull] AnalyticsData gameEvent)
        {
            var eventParams = new CustomEventParams();
            // Ints and longs pass through, floats are widened to double and strings stay as they
            // are. Any other value is sent as its ToString text.
            foreach (var p in gameEvent.Params)
            {
                if (p.Value is int)
                {
                    eventParams.AddParam(p.Key, (int)p.Value);
                }
                else if (p.Value is long)
                {
                    eventParams.AddParam(p.Key, (long)p.Value);
                }
                else if (p.Value is float)
                {
                    eventParams.AddParam(p.Key, (double)(float)p.Value);
                }
                else if (p.Value is double)
                {
                    eventParams.AddParam(p.Key, (double)p.Value);
                }
                else if (p.Value is string)
                {
                    eventParams.AddParam(p.Key, (string)p.Value);
                }
                else
                {
                    eventParams.AddParam(p.Key, p.Value.ToString());
                }
            }

            return eventParams;
        }
    }
}
