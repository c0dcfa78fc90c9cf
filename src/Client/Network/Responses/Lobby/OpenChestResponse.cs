/*
 * Chest-opening lobby response with a status: success or three failure kinds.
 */
namespace Client.Network.Responses.Lobby
{
    public class OpenChestResponse : LobbyResponse
    {
        public enum Status
        {
            Success,
            NotEnoughGold,
            ConcurrentAccessError,
            UnknownError
        }

        public Status status;
    }
}
