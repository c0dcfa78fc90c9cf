/*
 * Lobby response adding nothing to the inherited error field.
 */
namespace Client.Network.Responses.Lobby
{
    public class GetWeeklyEventRewardResponse : LobbyResponse
    {
    }
}
