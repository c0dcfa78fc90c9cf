/*
 * Defines the lobby-side network contract: connection and profile state, guest, password and VK
 * login, matchmaking, analytics forwarding, account linking, and requests for stats, weekly
 * events, characters, chests, skills, virtual goods, customization items, level-up rewards and
 * Google product receipts. Many requests report back through a typed callback; others take none
 * and leave results to the events and properties the interface exposes, such as ProfileReceived.
 */
using Client.Analytics;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.Network.Lobby.Skills;
using Client.Network.Responses.Lobby;
using System.Collections.Generic;

namespace Client.Network.Lobby
{
    /// <summary>
    /// Mode passed to LinkVkAccountRequest; values are DontReplaceOther (0), ReplaceOther (1) and
    /// UseOther (2).
    /// </summary>
    public enum LinkAccountMode
    {
        DontReplaceOther,
        ReplaceOther,
        UseOther
    }

    public interface ILobbyNetwork
    {
        LobbyNetworkStatus NetworkStatus { get; }
        bool IsAuthorized { get; }
        RequestingProfileStatus RequestingProfileStatus { get; }
        MatchMakingStatus MatchMakingStatus { get; }
        MatchInfo MatchInfo { get; }
        Profile LocalProfile { get; }
        string[] GeneralNewsfeed { get; }

        MatchResultInfo MatchResultInfo { get; }
        VirtualGoodsInfo VirtualGoodsInfo { get; }
        LevelsInfo LevelsInfo { get; }

        int SessionNum { get; }
        int PlayedMatchCount { get; }
        int MatchInCurrentSessionCount { get; }

        void ResetMatchMakingStatus();

        void LoginGuest(System.Action<LoginResponse> callback);
        void Login(string name, string password, System.Action<LoginResponse> callback);
        void LoginVk(string vkAccessToken, System.Action<LoginResponse> callback);
        void Logout();
        void UpdateProfile();
        void UpdateWeeklyEventInfo();

        /// <summary>
        /// Takes the match type as a plain string and returns nothing.
        /// </summary>
        void StartMatchMaking(string matchType);
        void CancelMatchMaking();

        void SendAnalyticsEvent(AnalyticsData gameEvent);
        void SetAnalyticsUserData(Dictionary<string, object> data);
        void IncAnalyticsUserData(Dictionary<string, object> data);

        void LinkVkAccountRequest(string vkAccessToken, LinkAccountMode linkAccountMode, System.Action<LinkAccountResponse> callback); 

        void PlayerStatsRequest(System.Action<PlayerStatsResponse> callback);
        void WeeklyEventSignUpRequest(System.Action<WeeklyEventSignUpResponse> callback);
        void GetWeeklyEventRewardRequest(System.Action<GetWeeklyEventRewardResponse> callback);
        void SelectCharacterTypeRequest(CharacterType characterType, System.Action<SelectCharacterTypeResponse> callback);
        void OpenChestRequest(int slot, bool forcibly, System.Action<OpenChestResponse> callback);

        void UpgradeSkill(string skill, System.Action<SkillResponse> callback);
        /// <summary>
        /// The callback defaults to null, so callers may pass none and skip the response.
        /// </summary>
        void SetSkillSlot(Skill skill, int slotIndex, System.Action<SkillResponse> callback = null);

        void GetVirtualGoods(string category, System.Action<VirtualGood[]> callback);
        void BuyVirtualGood(string code, System.Action<BuyVirtualGoodResponse> callback);

        /// <summary>
        /// Takes a plain Action callback, so completion is signalled without any response object.
        /// </summary>
        void OpenCharacterRequest(CharacterType characterType, bool buyCards, System.Action callback);
        /// <summary>
        /// This and the next three calls take no callback, so callers learn nothing from the call
        /// itself.
        /// </summary>
        void SkillPurchaseRequest(Skill skill, int targetSlot);
        void SetCharCustomizationItem(CharacterType characterType, ItemData item);
        void GetLevelUpReward(int level);
        void BuyCharCustomizationItem(string code, System.Action<BuyVirtualGoodResponse> callback);

        bool IsRatingAccessed { get; }
        bool IsWeeklyEventAccessed { get; }

        void ReceiveGoogleProductRequest(string signature, string signedData, System.Action<ReceiveGoogleProductResponse> callback);

        /// <summary>
        /// These events pass no arguments, so handlers must read state back from this interface's
        /// properties.
        /// </summary>
        event System.Action OnWeeklyEventInfoUpdate;
        event System.Action OnChestSlotsUpdated;
        event System.Action OnMatchResultReceived;
        event System.Action OnCharactersInfoUpdated;
        event System.Action OnRatingSystemInfoUpdated;

        bool ProfileReceived { get; }

        /// <summary>
        /// Takes no callback; the boolean property below reports whether such a purchase is in
        /// progress.
        /// </summary>
        void BuyGameSparksVirtualGood(string shortCode, string currency);
        bool GameSparksVirtualGoodBuyInprogress { get; }
    }
}
