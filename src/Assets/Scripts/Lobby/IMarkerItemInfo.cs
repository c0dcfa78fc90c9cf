/*
 * Read-only view of an item's id, last and current counts, and new flag.
 */
namespace Client.Lobby
{
    public interface IMarkerItemInfo
    {
        int Id { get; }
        float LastCount { get; }
        float CurrentCount { get; }
        bool IsNew { get; }
    }
}
