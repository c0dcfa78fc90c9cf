/*
 * Lobby response for login, adding nothing to the error field.
 */
namespace Client.Network.Responses.Lobby
{
    public class LoginResponse : LobbyResponse
    {
    }
}
