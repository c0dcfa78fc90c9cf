/*
 * Lobby response for skill requests; it adds no fields.
 */
namespace Client.Network.Responses.Lobby
{
    public class SkillResponse : LobbyResponse
    {
    }
}
