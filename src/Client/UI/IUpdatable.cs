/*
 * Has Update plus SetUpdater, which receives an IObservable<IUpdatable> updater.
 */
namespace Client.UI
{
    internal interface IUpdatable
    {
        void Update();
        void SetUpdater(IObservable<IUpdatable> updater);
    }
}
