/*
 * Minimal contract for a menu view that can be shown and hidden.
 */
namespace Client.UI
{
    public interface IMenuView
    {
        void Show();
        void Hide();
    }
}
