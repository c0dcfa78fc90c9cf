/*
 * Exposes one operation: selecting an entry by its integer index.
 */
namespace Client.MainMenu.UI
{
    internal interface ILeaderboardSelectView
    {
        void Select(int index);
    }
}
