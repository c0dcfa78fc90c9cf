/*
 * Contract for an object shown and hidden on demand, with visibility state, an updater hook and
 * events for shown and hidden.
 */
using UnityEngine.UI;

namespace Client.UI.Concealers
{
    internal interface IObjectConcealer
    {
        bool IsVisible { get; }
        
        void Show();
        void Hide();
        void SetUpdater(IObservable<IUpdatable> updater);

        Button.ButtonClickedEvent OnShownUp { get; }
        Button.ButtonClickedEvent OnHiddenDown { get; }
    }
}
