/*
 * Lobby response for account linking: one of four results, the existing account's name, and a
 * login and password.
 */
namespace Client.Network.Responses.Lobby
{
    public class LinkAccountResponse : LobbyResponse
    {
        public enum Result
        {
            LinkedToCurrentAccount,
            AlreadyLinkedToCurrentAccount,
            ReturnedOtherAccount,
            LinkedToOtherAccount
        }

        public Result result;
        public string existsAccountName;
        public string login;
        public string password;
    }
}
