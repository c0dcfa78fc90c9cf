/*
 * Caches whether Unity reports any internet reachability; IsAvailable stays false until Update
 * first runs.
 */
using UnityEngine;

namespace Client
{
    internal static class ExternalServiceAvailableChecker
    {
        internal static bool IsAvailable { get; private set; }

        internal static void Update()
        {
            IsAvailable = Application.internetReachability != NetworkReachability.NotReachable;
        }
    }
}
