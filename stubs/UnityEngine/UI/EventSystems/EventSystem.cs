// Stand-in for the Unity engine (UnityEngine.EventSystems): EventSystem, the current one being the last enabled; with no input device it sends no events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        public static EventSystem current { get; set; }

        private void OnEnable()
        {
            enabledSystems.Add(this);
            // The newest enabled system becomes current here; Unity keeps the first enabled one
            // current.
            current = this;
        }

        private void OnDisable()
        {
            enabledSystems.Remove(this);
            if (current == this)
                current = enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null;
        }
    }
}
