/*
 * Generic observer registry contract; internal, and distinct from System.IObservable.
 */
namespace Client.UI
{
    internal interface IObservable<T>
    {
        void AddObserver(T observer);
        void RemoveObserver(T observer);
    }
}
