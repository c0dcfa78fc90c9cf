/*
 * Base lobby response; HasError is true when error is non-empty.
 */
namespace Client.Network.Responses.Lobby
{
    public class LobbyResponse
    {
        public string error;

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(error); }
        }
    }
}
