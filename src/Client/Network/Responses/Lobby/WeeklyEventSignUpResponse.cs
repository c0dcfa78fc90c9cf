/*
 * Lobby response for weekly event sign-up; it adds no fields.
 */
namespace Client.Network.Responses.Lobby
{
    public class WeeklyEventSignUpResponse : LobbyResponse
    {
    }
}
