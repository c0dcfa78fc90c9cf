/*
 * Lobby response for character selection; it adds no fields.
 */
namespace Client.Network.Responses.Lobby
{
    public class SelectCharacterTypeResponse : LobbyResponse
    {
    }
}
