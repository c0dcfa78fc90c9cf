/*
 * Template for concealer builders: callers set TargetObject and IsVisibleAtStart, then call
 * BuildConcealer, which logs a warning and returns null when TargetObject is null and otherwise
 * calls the subclass's Build.
 */
using Client.UI.Concealers;
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.Concealers.Builders
{
    internal abstract class ConcealerBuilder
    {
        public GameObject TargetObject { get; set; }
        public bool IsVisibleAtStart { get; set; }

        protected abstract IObjectConcealer Build();

        public IObjectConcealer BuildConcealer()
        {
            if (TargetObject == null)
            {
                Debug.LogWarning("TargetObject == null, can not build concealer!");
                return null;
            }

            return Build();
        }
    }
}
