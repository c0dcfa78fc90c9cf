/*
 * Lobby response for player stats, adding nothing to the error.
 */
namespace Client.Network.Responses.Lobby
{
    public class PlayerStatsResponse : LobbyResponse
    {
    }
}
