/*
 * Lobby response for a Google product, adding no fields.
 */
namespace Client.Network.Responses.Lobby
{
    public class ReceiveGoogleProductResponse : LobbyResponse
    {
    }
}
