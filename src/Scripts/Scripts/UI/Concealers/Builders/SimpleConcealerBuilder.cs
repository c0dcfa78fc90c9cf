/*
 * Builds a SimpleObjectConcealer from the target object and starting visibility set on the base
 * builder, with no updater.
 */
using Client.UI.Concealers;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.Concealers.Builders
{
    internal class SimpleConcealerBuilder : ConcealerBuilder
    {
        protected override IObjectConcealer Build()
        {
            return new SimpleObjectConcealer(TargetObject, IsVisibleAtStart);
        }
    }
}
