/*
 * Contract for popups that can be shown, hidden and scaled.
 */
namespace Client.UI.Popups
{
    internal interface IPopupObject
    {
        void Show();
        void Hide();

        bool IsVisible { get; }

        void SetScaleFactor(float scale);
    }
}
