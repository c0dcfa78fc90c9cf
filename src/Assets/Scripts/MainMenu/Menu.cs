/*
 * Drives the main menu scene. The constructor builds the menu views, wires their events and the
 * lobby network's events to handler methods, and chooses the first screen by whether a match
 * result is waiting. Update is meant to run once per frame: it advances the lobby network manager,
 * maps the matchmaking state onto the match-searching screen, ticks the views, and rebuilds any
 * view whose server-side version number has changed. Screens are switched through ShowView,
 * HideView and HideAll, which keep the enabledViews list in step with what is on screen. Stop
 * detaches event handlers and sets a flag, after which Update returns right after its first key
 * check.
 */
using Client.Analytics;
using Client.Lobby;
using Client.Lobby.CharLevel;
using Client.MainMenu.UI;
using Client.MainMenu.UI.CharacterCustomization;
using Client.MainMenu.UI.Level;
using Client.MainMenu.UI.MatchResultView;
using Client.MainMenu.UI.NewsWindow;
using Client.MainMenu.UI.PassiveSkills;
using Client.MainMenu.UI.Rating;
using Client.MainMenu.UI.WeeklyEvent;
using Client.Network.Lobby.Skills;
using Client.Network.Responses.Lobby;
using Client.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace Client.MainMenu

{

    /// <summary>
    /// Holds the main-menu views and decides what to show next. Views and the lobby network report
    /// clicks and data changes through events, and each handler here switches screens and sends the
    /// matching lobby request or analytics event.
    /// </summary>
    internal class MainMenuManager
    {
        /// <summary>
        /// Lobby connection used by every handler. Its profile, status and version numbers are
        /// polled in Update, and its events are subscribed in the constructor and released in Stop.
        /// </summary>
        internal readonly Network.Lobby.ILobbyNetwork lobbyNetwork;
        internal readonly LobbyNetworkManager lobbyNetworkManager;
        internal readonly MainMenuAudioManager mainMenuAudioManager;
        internal readonly Transform canvasTransform;

        #region Managers
        internal readonly GooglePurchaseManager googlePurchaseManager;
        #endregion
        #region Screens
        readonly Authorization authorization;
        readonly Settings settings;
        internal readonly Shop shop;
        internal readonly MatchMaking matchMaking;
        readonly PlayerName playerName;
        internal readonly WeeklyEventInfoWindow weeklyEventInfoWindow;
        readonly MatchSearchingScreen matchSearchingScreen;
        readonly WeeklyEventRewardWindow weeklyEventRewardWindow;
        readonly NewsManager newsManager;
        /// <summary>
        /// Matchmaking status from the previous connected frame. Update compares against it so the
        /// start-error screen opens only on the change into Failed, not on every frame that the
        /// status stays Failed.
        /// </summary>
        private Network.Lobby.MatchMakingStatus lastMatchMakingStatus;
        readonly MatchStartErrorScreen matchStartErrorScreen;
        internal readonly HeadView headView;
        readonly ChestsView chestsView;
        readonly MatchResultView matchResultView;
        readonly ChestView chestView;
        readonly RewardView rewardView;
        readonly ChestAnimController chest3d;
        readonly MenuCamera menuCam;
        readonly Character3d character3d;
        readonly TournamentsView tournamentView;
        readonly RatingWindow ratingWindow;
        readonly NewsWindow newsWindow;
        readonly Background background;
        readonly ButtonsGroup buttonsGroup;
        readonly PassiveSkillSetView passiveSkillSet;
        readonly CustomizationWindow charCustomization;
        readonly LevelUpWindow levelUpWindow;
        readonly LevelsMapWindow levelsMapWindow;
        #endregion
        #region Loading screen
        /// <summary>
        /// Created in the constructor and destroyed from Update once the lobby reports Connected,
        /// so it covers the menu until the connection is up.
        /// </summary>
        GameObject loadingScreen;
        #endregion
        #region Lobby network
        /// <summary>
        /// Last VirtualGoodsInfo version handled in Update. It starts at -1, so the first version
        /// read that differs from -1 triggers the access-flag refresh.
        /// </summary>
        int lastVGoodsInfoVer = -1;
        #endregion
        #region Chest managing
        /// <summary>
        /// Chests granted by the weekly event reward window, waiting to be opened one after another
        /// by OpenChests.
        /// </summary>
        Queue<ChestInfo> chestsQueue = new Queue<ChestInfo>();
        #endregion
        /// <summary>
        /// Extra per-frame updatables ticked in Update after the fixed views. Null entries are
        /// logged and removed during that loop.
        /// </summary>
        List<IUpdatable> observers;
        #region Screens
        /// <summary>
        /// Views shown through ShowView and not yet hidden through HideView or HideAll. HideAll
        /// walks this list, so a view shown by calling its own Show directly is not hidden by
        /// HideAll.
        /// </summary>
        readonly List<IMenuView> enabledViews = new List<IMenuView>();

        /// <summary>
        /// Set by Stop. Once it is true, Update returns before touching the network manager or any
        /// view.
        /// </summary>
        bool stopped;

        #endregion
        #region Ctor & public
        /// <summary>
        /// Builds and wires the whole menu. Views must exist before their events are subscribed.
        /// The first screen is chosen only after every handler is attached, because
        /// OnMatchResultReceived and the profile handlers called at the end use those views.
        /// </summary>
        internal MainMenuManager(Network.Lobby.ILobbyNetwork lobbyNetwork)
        {
            this.lobbyNetwork = lobbyNetwork;
            lobbyNetworkManager = new LobbyNetworkManager(lobbyNetwork);
            mainMenuAudioManager = new MainMenuAudioManager();
            // The scene must contain objects named MainCanvas, Reward_box, Character3d and
            // BackCanvas. GameObject.Find returns null for a missing name, and the member access
            // that follows then throws.
            canvasTransform = GameObject.Find("MainCanvas").transform;
            googlePurchaseManager = new GooglePurchaseManager(this);
            var loadingScreenPrefab = Resources.Load<GameObject>("Prefabs/Loading/LoadingCanvas");
            loadingScreen = UnityEngine.Object.Instantiate(loadingScreenPrefab);

            observers = new List<IUpdatable>();

            authorization = new Authorization(this);
            shop = new Shop(this);
            // The shop starts hidden. matchSearchingScreen is still null at this point, so the
            // comparison inside HideView is false and no matchmaking cancel is attempted.
            HideView(shop);
            matchMaking = new MatchMaking(this);
            headView = new HeadView(this);
            settings = new Settings(this);
            playerName = new PlayerName(this);
            chestsView = new ChestsView(canvasTransform);
            matchResultView = new MatchResultView(canvasTransform);
            chestView = new ChestView(canvasTransform);
            rewardView = new RewardView(canvasTransform);
            tournamentView = new TournamentsView(canvasTransform);

            chest3d = GameObject.Find("Reward_box").GetComponent<ChestAnimController>();
            character3d = new Character3d(GameObject.Find("Character3d").transform);

            weeklyEventInfoWindow = new WeeklyEventInfoWindow(canvasTransform);
            newsWindow = new NewsWindow(canvasTransform);
            levelUpWindow = new LevelUpWindow(canvasTransform);
            levelsMapWindow = new LevelsMapWindow(canvasTransform);

            background = GameObject.Find("BackCanvas").GetComponent<Background>();
            MonoBehaviours.Settings.Instance.GetCharacterSettings(lobbyNetwork.LocalProfile.curCharacterType);
            menuCam = UnityEngine.Object.FindObjectOfType<MenuCamera>();
            weeklyEventRewardWindow = new WeeklyEventRewardWindow(canvasTransform);
            var matchSearchingScreenPrefab = Resources.Load<MatchSearchingScreen>("Prefabs/UI/MainMenu/MatchSearching");
            matchSearchingScreen = UnityEngine.Object.Instantiate(matchSearchingScreenPrefab, canvasTransform, false);
            ratingWindow = new RatingWindow(canvasTransform);
            buttonsGroup = new ButtonsGroup(canvasTransform);
            charCustomization = new CustomizationWindow(canvasTransform,
                                   lobbyNetwork.VirtualGoodsInfo,
                                   lobbyNetwork.LocalProfile.customizationInfo);
            passiveSkillSet = UnityEngine.Object.FindObjectOfType<PassiveSkillSetView>();
            // The bottom button group opens the gold shop, the news window and character
            // customization. Stop removes the same three listeners.
            buttonsGroup.AddListener(ButtonTheme.Shop, ShowShopGold);
            buttonsGroup.AddListener(ButtonTheme.Messages, ShowNewsWindow);
            buttonsGroup.AddListener(ButtonTheme.Characters, ShowCharCustomization);
            // The messages button shows a marker while the news window still has unseen screens.
            // OnNewsScreenOpened refreshes this marker.
            buttonsGroup.SetMarker(ButtonTheme.Messages, newsWindow.GetHasUnseenScreen());
            headView.OnSettingsClick += settings.Show;

            headView.OnRatingBlockClick += ShowRatingScreen;
            headView.OnBackButtonClick += ProcessEscapeButton;
            headView.OnLevelBlockClick += ShowLevelsMap;
            newsManager = new NewsManager(this);
            matchStartErrorScreen = new MatchStartErrorScreen(canvasTransform);
            // Any Main.MatchValidationStatus other than Default opens the match start error screen
            // as soon as the menu is built.
            if (Main.MatchValidationStatus != Main.ValidatMatchStatus.Default)
            {
                matchStartErrorScreen.Show();
            }

            chestsView.OnSlotClick += OnChestSlotClick;

            weeklyEventInfoWindow.OnGetRewardButton += OnGetWeeklyEventReward;
            weeklyEventInfoWindow.OnInfoButton += ShowTournamentInfo;
            weeklyEventInfoWindow.OnEventTimerElapsed += OnWeeklyEventTimerElapsed;
            tournamentView.OnBackButtonClick += ShowMainScreen;

            matchResultView.OnContinueClick += OnMatchResultContinue;
            matchResultView.OnLevelReceived += OnLevelUp;
            levelUpWindow.OnLevelsApproved += OnLevelUpApproved;

            chestView.OnOpenForFreeClick += OnOpenChestFreeClick;
            chestView.OnOpenForGoldClick += OnOpenChestGoldClick;

            ratingWindow.OnBackButton += ShowMainScreen;
            ratingWindow.OnPositionsScreenEnabled += OnPositionsScreenEnabled;
            ratingWindow.OnRatingMapEnabled += OnRatingMapEnabled;
            matchSearchingScreen.OnOpenButtonClick += ShowMatchSearchingScreen;
            // The search button calls matchMaking.Play directly. The screen's searching and found
            // states are then set by Update from matchMaking.State, not by this handler.
            matchSearchingScreen.OnSearchButtonClick += matchMaking.Play;
            matchSearchingScreen.OnCancelSearchingClick += CancelMatchSearching;
            matchSearchingScreen.OnToCustomizationButtonClick += ShowCharCustomization;
            levelsMapWindow.OnGetLevelRewardClick += GetLevelUpReward;

            Shader.SetGlobalVector("_Zone", new Vector4(0.0f, 0.0f, float.MaxValue, float.MaxValue));

            lobbyNetwork.OnWeeklyEventInfoUpdate += OnWeeklyEventInfoUpdate;
            lobbyNetwork.OnMatchResultReceived += OnMatchResultReceived;

            lobbyNetwork.OnChestSlotsUpdated += OnChestSlotsUpdate;

            lobbyNetwork.OnCharactersInfoUpdated += OnCharacterInfoUpdated;

            lobbyNetwork.OnRatingSystemInfoUpdated += OnRatingSystemInfoUpdated;

            weeklyEventRewardWindow.OnOpenChestsClick += OnOpenChestsClick;

            newsWindow.OnScreenLinkClick += OnNewsWindowLink;
            newsWindow.OnScreenOpened += OnNewsScreenOpened;

            passiveSkillSet.OnSkillEquipRequest += OnSkillEquipInSlotRequest;
            passiveSkillSet.OnSkillPurchaseRequest += OnSkillPurchaseRequest;

            charCustomization.OnEquipClick += OnSetCustomizationItemClick;
            charCustomization.OnSkinSelected += OnSkinSelected;
            charCustomization.OnGotoLevelRewardClick += ShowLevelsMap;
            // The header is shown in both branches below. Only the rest of the first screen
            // depends on whether a match result is pending.
            headView.Show();
            // With no pending match result, the usual main-screen views are shown. Otherwise
            // OnMatchResultReceived is run directly, as if the lobby event had just fired, to
            // bring up the match result screen.
            if (lobbyNetwork.MatchResultInfo == null)
            {
                ShowView(chestsView);
                ShowView(newsManager);
                ShowView(weeklyEventInfoWindow);
                matchSearchingScreen.SetOpenButtonActive(true);
                ShowView(buttonsGroup);
            }
            else
            {
                OnMatchResultReceived();
            }
            // Handlers that read the local profile run here only when it has already arrived.
            // Otherwise these views depend on the lobby events subscribed above and on Update's
            // version checks to be filled.
            if (lobbyNetwork.ProfileReceived)
            {
                OnCharacterInfoUpdated();
                character3d.SetCharacterType(lobbyNetwork.LocalProfile.curCharacterType, true,
                    lobbyNetwork.LocalProfile.customizationInfo.GetItem(
                        lobbyNetwork.LocalProfile.curCharacterType,
                        Lobby.CharCustomization.ItemType.Skin).name);
                weeklyEventInfoWindow.UpdateInfo(lobbyNetwork.LocalProfile);
                OnRatingSystemInfoUpdated();
            }
            // Runs whether or not the profile has arrived. It returns early while the slot array
            // is null.
            OnChestSlotsUpdate();
            var analytics = new AnalyticsData("MainMenuLoaded");
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        /// <summary>
        /// Per-frame driver. The order of steps matters: purchases and the editor shortcut come
        /// before the network manager update, and everything after that is skipped while
        /// LobbyNetworkManager.ServerStateIsValid is false.
        /// </summary>
        internal void Update()
        {
            if (Input.GetKeyDown(KeyCode.A))
                lobbyNetwork.WeeklyEventSignUpRequest(null);

            if (stopped) return;
            // At most one purchase is started per frame, and only while no purchase is in
            // progress, so the two unlocks cannot be requested at the same time.
            if (!lobbyNetwork.GameSparksVirtualGoodBuyInprogress)
            {
                // The level thresholds are checked in order. At level 3 with rating unlocked but
                // the weekly event locked, the second branch buys the weekly event access item. At
                // level 5 with neither unlocked, rating is bought first, and the weekly item
                // follows on a later frame once the first purchase is no longer in progress.
                if (lobbyNetwork.LocalProfile.levelInfo.level >= 2 && !lobbyNetwork.IsRatingAccessed)
                {
                    lobbyNetwork.BuyGameSparksVirtualGood(RatingSystemInfo.accessItemName, "Silver");
                }
                else if (lobbyNetwork.LocalProfile.levelInfo.level >= 4 && !lobbyNetwork.IsWeeklyEventAccessed)
                {
                    lobbyNetwork.BuyGameSparksVirtualGood(Network.Lobby.WeeklyEventInfo.accessItemName, "Silver");
                }
            }

            // Editor-only shortcut. Loading the balance test returns at once, so nothing else runs
            // this frame.
            if (Application.isEditor && Input.GetKeyDown(KeyCode.B))
            {
                Main.LoadGame(Main.GameType.BalanceTest);
                return;
            }

            lobbyNetworkManager.Update();
            // An invalid server state freezes the rest of the frame, including view ticks and
            // Escape handling.
            if (!LobbyNetworkManager.ServerStateIsValid) return;

            authorization.Update();

            if (lobbyNetwork.NetworkStatus == Network.Lobby.LobbyNetworkStatus.Connected)
            {
                // Edge check: the error screen opens once when the status becomes Failed.
                // lastMatchMakingStatus is updated right after, so later Failed frames do not open
                // it again.
                if (lobbyNetwork.MatchMakingStatus == Network.Lobby.MatchMakingStatus.Failed
                    && lastMatchMakingStatus != Network.Lobby.MatchMakingStatus.Failed)
                {
                    matchStartErrorScreen.Show();
                }
                lastMatchMakingStatus = lobbyNetwork.MatchMakingStatus;

                UnityEngine.Object.Destroy(loadingScreen);

                if (lobbyNetwork.IsAuthorized)
                {
                    // Maps the matchmaking state onto the search screen. Each branch writes the
                    // screen state only when it differs, so show and hide calls are not repeated
                    // every frame.
                    if (matchMaking.State == MatchMaking.FakeState.Idle)
                    {
                        // Leaving a search brings the header and the 3D character back.
                        if (matchSearchingScreen.State == MatchSearchingScreen.ScreenState.Searching)
                        {
                            matchSearchingScreen.State = MatchSearchingScreen.ScreenState.Idle;
                            headView.Show();
                            character3d.Show();
                        }
                        // While matchmaking is idle, a profile request that was never made or that
                        // failed is retried on each frame until its status changes.
                        if (lobbyNetwork.RequestingProfileStatus == Network.Lobby.RequestingProfileStatus.NotRequested
                        || lobbyNetwork.RequestingProfileStatus == Network.Lobby.RequestingProfileStatus.Failed)
                        {
                            lobbyNetwork.UpdateProfile();
                        }
                    }
                    else if (matchMaking.State == MatchMaking.FakeState.Search)
                    {
                        if (matchSearchingScreen.State != MatchSearchingScreen.ScreenState.Searching)
                        {
                            matchSearchingScreen.State = MatchSearchingScreen.ScreenState.Searching;
                            character3d.Hide();
                        }
                    }
                    else if (matchMaking.State == MatchMaking.FakeState.Found)
                    {
                        if (matchSearchingScreen.State != MatchSearchingScreen.ScreenState.MatchFound)
                        {
                            matchSearchingScreen.State = MatchSearchingScreen.ScreenState.MatchFound;
                            character3d.Hide();
                        }
                    }
                    else
                    {
                        // Any other matchmaking state marks the screen as successful and hides it.
                        // HideView also calls CancelMatchSearching, which only acts while
                        // matchmaking is InProgress.
                        matchSearchingScreen.SetSuccessState();
                        HideView(matchSearchingScreen);
                    }
                }
                else
                {
                    // While not authorized, the match-searching screen is kept hidden.
                    HideView(matchSearchingScreen);
                }
            }

            settings.Update();
            matchMaking.Update();
            playerName.Update();
            headView.Update();
            shop.Update();
            character3d.Update();
            chestsView.Update();
            newsManager.Update();
            chestView.Update();
            rewardView.Update();
            tournamentView.Update();
            matchResultView.Update();
            ratingWindow.Update();
            charCustomization.Update();
            levelUpWindow.Update();
            // Removing at i and then decrementing keeps the index correct. If entry 2 is null, it
            // is removed, i drops to 1, and ++i brings it back to 2, which now holds the following
            // observer.
            for (int i = 0; i < observers.Count; ++i)
            {
                if (observers[i] == null)
                {
                    Debug.LogWarning("Observer == null, removing it from the list...");
                    observers.RemoveAt(i--);
                    continue;
                }
                observers[i].Update();
            }
            weeklyEventInfoWindow.Update();

            // Each block below compares a version or value held by a view with the profile's
            // current one, and rebuilds that view only when they differ. Unchanged data costs just
            // the comparisons each frame.
            if (lobbyNetwork.ProfileReceived)
            {
                // The skill set view is rebuilt when either the profile's skill set version or the
                // virtual goods version has moved. The goods version is handed over so the next
                // frame's comparison matches.
                if (passiveSkillSet.SkillSetVersion != lobbyNetwork.LocalProfile.passiveSkillSet.Version ||
                    lobbyNetwork.VirtualGoodsInfo.Version != passiveSkillSet.VGoodsVersion)
                {
                    passiveSkillSet.SetSkillSet(
                        lobbyNetwork.LocalProfile.passiveSkillSet,
                        lobbyNetwork.VirtualGoodsInfo.Version);
                }
                if (charCustomization.GetChoosedCharacter() != lobbyNetwork.LocalProfile.curCharacterType)
                {
                    charCustomization.SetChoosedCharacter(lobbyNetwork.LocalProfile.curCharacterType);
                }
                // One level-version change updates all three places that show the level: the
                // levels map, the header block and the customization window's unlock level.
                if (lobbyNetwork.LocalProfile.levelInfo.version != levelsMapWindow.ProfileLevelVersion)
                {
                    levelsMapWindow.Init(lobbyNetwork.LevelsInfo, lobbyNetwork.LocalProfile.levelInfo);
                    headView.SetLevelBlock(lobbyNetwork.LevelsInfo, lobbyNetwork.LocalProfile.levelInfo);
                    charCustomization.SetProfileLevel(lobbyNetwork.LocalProfile.levelInfo.level);
                }
                var info = lobbyNetwork.VirtualGoodsInfo;
                // A new virtual goods version re-reads both access flags, so the weekly event
                // window and the rating header follow purchases made earlier in Update.
                if (info.Version != lastVGoodsInfoVer)
                {
                    lastVGoodsInfoVer = info.Version;
                    info.GetVirtualGoodInfo(Network.Lobby.WeeklyEventInfo.accessItemName);
                    info.GetVirtualGoodInfo(RatingSystemInfo.accessItemName);
                    weeklyEventInfoWindow.TournamentAccessed = lobbyNetwork.IsWeeklyEventAccessed;
                    headView.RatingAccessed = lobbyNetwork.IsRatingAccessed;
                }
            }

            // Escape runs the same logic as the header's back button.
            if (Input.GetKeyDown(KeyCode.Escape))
                ProcessEscapeButton();

            // The background layout follows whether the 3D character is currently enabled.
            var backType = character3d.Enabled ? BackType.Character : BackType.NoCharacter;
            background.SetType(backType);
            // Play is clickable only when matchmaking allows it, the lobby is connected, the
            // player is authorized and the profile has arrived.
            matchSearchingScreen.SetPlayButtonInteractable(matchMaking.MatchMakingAllowed
                                    && lobbyNetwork.NetworkStatus == Network.Lobby.LobbyNetworkStatus.Connected
                                    && lobbyNetwork.IsAuthorized && lobbyNetwork.ProfileReceived);
        }

        /// <summary>
        /// Detaches event handlers from views and the lobby network and marks the manager as
        /// stopped. Calling Update afterwards is harmless, because it returns right after the
        /// stopped check.
        /// </summary>
        internal void Stop()
        {

            lobbyNetworkManager.HideWindow();
            chestsView.OnSlotClick -= OnChestSlotClick;
            chestView.OnOpenForFreeClick -= OnOpenChestFreeClick;
            chestView.OnOpenForGoldClick -= OnOpenChestGoldClick;

            weeklyEventInfoWindow.OnGetRewardButton -= OnGetWeeklyEventReward;
            weeklyEventInfoWindow.OnInfoButton -= ShowTournamentInfo;
            weeklyEventInfoWindow.OnEventTimerElapsed -= OnWeeklyEventTimerElapsed;
            tournamentView.OnBackButtonClick -= ShowMainScreen;

            matchResultView.OnContinueClick -= OnMatchResultContinue;
            matchResultView.OnLevelReceived -= OnLevelUp;
            levelUpWindow.OnLevelsApproved -= OnLevelUpApproved;

            lobbyNetwork.OnWeeklyEventInfoUpdate -= OnWeeklyEventInfoUpdate;
            lobbyNetwork.OnMatchResultReceived -= OnMatchResultReceived;

            lobbyNetwork.OnChestSlotsUpdated -= OnChestSlotsUpdate;

            lobbyNetwork.OnCharactersInfoUpdated -= OnCharacterInfoUpdated;

            lobbyNetwork.OnRatingSystemInfoUpdated -= OnRatingSystemInfoUpdated;

            // This is a plain delegate field that GetLevelUpReward assigns, so it is cleared
            // instead of unsubscribed.
            rewardView.onContinueButtonClick = null;
            weeklyEventRewardWindow.OnOpenChestsClick -= OnOpenChestsClick;

            headView.OnSettingsClick -= settings.Show;
            headView.OnRatingBlockClick -= ShowRatingScreen;
            headView.OnBackButtonClick -= ProcessEscapeButton;
            headView.OnLevelBlockClick -= ShowLevelsMap;
            buttonsGroup.RemoveListener(ButtonTheme.Shop, ShowShopGold);
            buttonsGroup.RemoveListener(ButtonTheme.Messages, ShowNewsWindow);
            buttonsGroup.RemoveListener(ButtonTheme.Characters, ShowCharCustomization);
            ratingWindow.OnBackButton -= ShowMainScreen;
            ratingWindow.OnPositionsScreenEnabled -= OnPositionsScreenEnabled;
            ratingWindow.OnRatingMapEnabled -= OnRatingMapEnabled;
            newsWindow.OnScreenLinkClick -= OnNewsWindowLink;
            newsWindow.OnScreenOpened -= OnNewsScreenOpened;
            charCustomization.OnEquipClick -= OnSetCustomizationItemClick;
            charCustomization.OnSkinSelected -= OnSkinSelected;
            charCustomization.OnGotoLevelRewardClick -= ShowLevelsMap;
            matchSearchingScreen.OnOpenButtonClick -= ShowMatchSearchingScreen;
            matchSearchingScreen.OnCancelSearchingClick -= CancelMatchSearching;
            matchSearchingScreen.OnSearchButtonClick -= matchMaking.Play;
            matchSearchingScreen.OnToCustomizationButtonClick -= ShowCharCustomization;
            levelsMapWindow.OnGetLevelRewardClick -= GetLevelUpReward;

            stopped = true;
        }
        #endregion
        #region Lobby callbacks handlers
        /// <summary>
        /// The weekly event window is rebuilt from the whole local profile, not from event
        /// arguments.
        /// </summary>
        void OnWeeklyEventInfoUpdate()
        {
            var profile = lobbyNetwork.LocalProfile;
            weeklyEventInfoWindow.UpdateInfo(profile);
        }

        /// <summary>
        /// Shows the post-match screen. It does nothing when there is no result or when the profile
        /// level is below 1, and leaves the current screen as it was in those cases.
        /// </summary>
        void OnMatchResultReceived()
        {
            var matchResult = lobbyNetwork.MatchResultInfo;
            var currentProfileLevel = lobbyNetwork.LocalProfile.levelInfo;
            var levelsInfo = lobbyNetwork.LevelsInfo;
            var charType = lobbyNetwork.LocalProfile.curCharacterType;
            if (currentProfileLevel.level < 1 || matchResult == null) return;

            // The search open button, all tracked views and the 3D character are hidden, so the
            // result view is the only screen.
            matchSearchingScreen.SetOpenButtonActive(false);
            HideAll();
            character3d.Hide();
            matchResultView.Init(charType, matchResult, currentProfileLevel, levelsInfo);
            ShowView(matchResultView);
        }

        /// <summary>
        /// Refreshes the chest slot row from the profile. A null slot array leaves the row
        /// unchanged.
        /// </summary>
        void OnChestSlotsUpdate()
        {
            var slots = lobbyNetwork.LocalProfile.ChestSlotsInfo.Slots;
            if (slots is null) return;
            chestsView.Init(slots);
        }

        /// <summary>
        /// Claims the reward for the last weekly event. It finds the player's rank, picks the
        /// matching reward tier, shows the reward window, and sends the claim request without
        /// waiting for its answer.
        /// </summary>
        void OnGetWeeklyEventReward()
        {
            var currentTournament = lobbyNetwork.LocalProfile.lastWeeklyEventInfo;
            // An id of 0 is treated as no event and throws.
            if (currentTournament.id == 0)
                throw new Exception("Try get weekly event reward with id 0");
            // First throws InvalidOperationException when no participant is marked as the local
            // player.
            int place = currentTournament.participants.First(participant => participant.isLocalPlayer).rank;
            // int.MaxValue is a sentinel meaning no tier has been found yet.
            var rewardInfo = new TournamentRewardInfo { placeRequirement = int.MaxValue };
            // Picks the tier with the smallest placeRequirement that is still at least the
            // player's place. With tiers 1, 3 and 10 and place 2, tier 1 is skipped because 1 < 2,
            // tier 3 is taken, and tier 10 is not, because 10 > 3.
            foreach (var reward in currentTournament.rewardsInfo)
            {
                if (reward.placeRequirement < place) continue;
                if (rewardInfo.placeRequirement > reward.placeRequirement)
                {
                    rewardInfo = reward;
                }
            }
            // When the event grants no reward, or no tier covers the place, a weekly event sign-up
            // request is sent instead and no reward window is shown. An error in the response is
            // rethrown inside the callback.
            if (!currentTournament.reward || rewardInfo.placeRequirement == int.MaxValue)
            {
                lobbyNetwork.WeeklyEventSignUpRequest(resp =>
                {
                    if (resp.HasError) throw new Exception(resp.error);
                });
                return;
            }
            HideAll();
            weeklyEventRewardWindow.Init(place, currentTournament.totalPlayers, rewardInfo);
            matchSearchingScreen.SetOpenButtonActive(false);
            ShowView(weeklyEventRewardWindow);
            character3d.Hide();
            // The reward window is already showing when the request goes out. A response error is
            // rethrown from the callback.
            lobbyNetwork.GetWeeklyEventRewardRequest(response =>
            {
                if (response.HasError) throw new Exception(response.error);
            });
            var analytics = new AnalyticsData("GetWeeklyEventRewardRequest");
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }
        #region Skill score screen
        /// <summary>
        /// Forwards an explicit slot choice from the skill set view to the lobby and logs the skill
        /// code and slot number.
        /// </summary>
        void OnSkillEquipInSlotRequest(Skill skill, int slot)
        {
            lobbyNetwork.SetSkillSlot(skill, slot);
            AnalyticsData analytics = new AnalyticsData("SkillEquipRequest")
                                            .AddParam("skillName", skill.Code.ToString())
                                            .AddParam("slotNum", slot.ToString());
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        /// <summary>
        /// Silver is checked against the local profile copy before the request. When it is short,
        /// the inventory is closed and the silver shop opens, and no purchase request is sent.
        /// </summary>
        void OnSkillPurchaseRequest(Skill skill, int slot)
        {
            if (lobbyNetwork.LocalProfile.silver < skill.cost)
            {
                passiveSkillSet.HideInventory();
                ShowShop("Silver");
                return;
            }
            lobbyNetwork.SkillPurchaseRequest(skill, slot);
        }

        void OnSkillEquipRequest(Skill skill)
        {
            AnalyticsData analytics = new AnalyticsData("SkillEquipRequest")
                                            .AddParam("skillName", skill.Code.ToString());
            lobbyNetwork.SendAnalyticsEvent(analytics);
            if (skill.isEquipped)
            {
                lobbyNetwork.SetSkillSlot(skill, -1);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    if (lobbyNetwork.LocalProfile.activeSkillSet.GetSkill(i) == null)
                    {
                        lobbyNetwork.SetSkillSlot(skill, i);
                        return;
                    }
                }
                lobbyNetwork.SetSkillSlot(skill, -1);
            }
        }

        void OnSkillUnequipRequest(int slot)
        {
            lobbyNetwork.SetSkillSlot(null, slot);
        }
        #endregion
        #region Chest screens
        /// <summary>
        /// Opens the chest detail screen for a slot. Empty slots are ignored, and the camera turns
        /// to the 3D chest while the character is hidden.
        /// </summary>
        void OnChestSlotClick(int slotNum)
        {
            var slotInfo = lobbyNetwork.LocalProfile.ChestSlotsInfo.Slots[slotNum];
            if (slotInfo.IsEmpty) return;
            chestView.Init(slotInfo);
            HideAll();
            chestView.HeaderOnly = false;
            ShowView(chestView);
            matchSearchingScreen.SetOpenButtonActive(false);
            chest3d.Show();
            menuCam.LookAtChest();
            character3d.Hide();
            var analytics = new AnalyticsData("ChestSlotClick")
                                                .AddParam("slotNum", slotNum);
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        /// <summary>
        /// Shows a chest that does not sit in any slot. It is wrapped in a ChestSlotInfo whose end
        /// time is the current moment, then shown with the same view, camera and 3D steps as a slot
        /// click.
        /// </summary>
        public void ShowBoughtChest(ChestInfo chestInfo)
        {
            ChestSlotInfo chestSlotInfo = new ChestSlotInfo()
            {
                chest = chestInfo,
                endTime = DateTime.Now
            };
            chestView.HeaderOnly = false;
            chestView.Init(chestSlotInfo);
            HideAll();
            ShowView(chestView);
            matchSearchingScreen.SetOpenButtonActive(false);
            chest3d.Show();
            menuCam.LookAtChest();
            character3d.Hide();
        }

        /// <summary>
        /// After the match result screen, a match that awarded a named chest shows that chest.
        /// Otherwise the player returns to the main screen.
        /// </summary>
        void OnMatchResultContinue()
        {
            HideView(matchResultView);
            var chestInfo = lobbyNetwork.MatchResultInfo.chest;
            if (!string.IsNullOrEmpty(chestInfo.name))
            {
                // The awarded chest is matched to the most recently involved slot. A mismatch or
                // empty slot is only logged, and that slot is still shown.
                var slotInfo = lobbyNetwork.LocalProfile.ChestSlotsInfo.GetLastOneInvolved();
                if (slotInfo.IsEmpty || chestInfo.name != slotInfo.chest.name)
                {
                    Debug.LogError("incorrect slot");
                }
                chestView.Init(slotInfo, true);
                chestView.HeaderOnly = false;
                ShowView(chestView);
                chest3d.Show();
                menuCam.LookAtChest();
                character3d.Hide();
                return;
            }
            ShowMainScreen();
        }

        /// <summary>
        /// Gold opening passes forcibly = true to OnOpenChestClick, which the open request carries
        /// to the server.
        /// </summary>
        void OnOpenChestGoldClick(ChestSlotInfo slotInfo)
        {
            OnOpenChestClick(slotInfo, true);
            var analytics = new AnalyticsData("OpenChestForGoldRequest");
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        /// <summary>
        /// The free button opens the chest only when its cracking cost is zero. Otherwise it just
        /// closes the chest screen.
        /// </summary>
        void OnOpenChestFreeClick(ChestSlotInfo slotInfo)
        {
            if (slotInfo.GetCrackingCost() == 0)
            {
                OnOpenChestClick(slotInfo, false);
                var analytics = new AnalyticsData("OpenChestFreeRequest");
                lobbyNetwork.SendAnalyticsEvent(analytics);
            }
            else
            {
                HideChestView();
            }
        }

        /// <summary>
        /// Opens a chest. When the chest has a cracking time, a gold check and an open request come
        /// first. The reward view is then filled and the 3D opening animation played without
        /// waiting for the request's response, which is only logged.
        /// </summary>
        void OnOpenChestClick(ChestSlotInfo slotInfo, bool forcibly)
        {
            // A cracking time of -1 skips both the gold check and the server request, and goes
            // straight to the reward animation.
            if (slotInfo.chest.crackingTime != -1)
            {
                // A cost above the player's gold sends them to the gold shop. The 3D chest is
                // hidden and the character is shown again when the chest's hide finishes.
                if (slotInfo.GetCrackingCost() > lobbyNetwork.LocalProfile.gold)
                {
                    ShowShop("Gold");
                    chest3d.Hide(character3d.Show);
                    menuCam.LookAtCharacter();
                    return;
                }
                lobbyNetwork.OpenChestRequest(slotInfo.SlotNum, forcibly, resp =>
                {
                    if (resp.status == OpenChestResponse.Status.NotEnoughGold)
                    {
                        Debug.Log("Not enough gold");
                    }
                    else if (resp.status == OpenChestResponse.Status.ConcurrentAccessError)
                    {
                        Debug.LogWarning("Concurrent access detected");
                    }
                    else if (resp.status == OpenChestResponse.Status.UnknownError)
                    {
                        Debug.LogError(resp.error);
                    }
                });
            }
            HideView(chestView);
            // Back from this reward goes to the main screen. OpenChests sets its own handler when
            // it chains several chests.
            rewardView.onBackClick = () =>
            {
                HideRewardView();
            };
            rewardView.Init(slotInfo.chest.reward);
            MonoBehaviours.Settings.Instance.GetCharacterSettings(lobbyNetwork.LocalProfile.curCharacterType);
            // The reward view appears only when the chest's open animation calls back.
            chest3d.Open(() =>
            {
                ShowView(rewardView);
            });
        }
        #endregion


        #endregion
        #region Screens
        /// <summary>
        /// Shows a view and records it once. Showing a view that is already tracked calls Show
        /// again but does not add a duplicate.
        /// </summary>
        void ShowView(IMenuView view)
        {
            view.Show();
            if (!enabledViews.Contains(view))
                enabledViews.Add(view);
        }

        /// <summary>
        /// Hides a view and forgets it. Hiding the match-searching screen also cancels any
        /// matchmaking still in progress, which is why Update's hide path and ShowMainScreen both
        /// stop a search.
        /// </summary>
        void HideView(IMenuView view)
        {
            view.Hide();
            enabledViews.Remove(view);

            if (view == matchSearchingScreen) CancelMatchSearching();
        }

        /// <summary>
        /// Hides every tracked view except those in ignoreList, then clears the whole list. Ignored
        /// views stay visible but are no longer tracked, so callers pass ShowView afterwards for
        /// each one they keep, as ShowShop and ShowMainScreen do.
        /// </summary>
        void HideAll(params IMenuView[] ignoreList)
        {
            foreach (var view in enabledViews)
            {
                bool canMove = true;
                foreach (var item in ignoreList)
                {
                    if (item == view)
                    {
                        canMove = false;
                        break;
                    }
                }
                if (canMove) view.Hide();
            }
            enabledViews.Clear();
        }
        /// <summary>
        /// Opens the shop on a category, keeping the shop itself visible if it is already open so
        /// it does not flicker. The header switches to its back state, and the 3D character is
        /// hidden.
        /// </summary>
        internal void ShowShop(string category)
        {
            HideAll(shop);
            ShowView(shop);
            matchSearchingScreen.SetOpenButtonActive(false);

            // The Chest category is filled through FillVirtualCategory. Any other string goes
            // through FillCategory.
            if (category.Equals("Chest")) shop.FillVirtualCategory(category);
            else
            {
                shop.FillCategory(category);
            }
            headView.SetStateBack();
            character3d.Hide();
        }

        internal void HideShop()
        {
            ShowMainScreen();
        }

        /// <summary>
        /// Closing the chest screen goes through the main screen first, then turns the camera and
        /// hides the 3D chest. The character reappears when the hide completes.
        /// </summary>
        void HideChestView()
        {
            ShowMainScreen();
            menuCam.LookAtCharacter();
            chest3d.Hide(character3d.Show);
        }

        /// <summary>
        /// Same steps as HideChestView in a different order: the camera turns before the main
        /// screen is rebuilt.
        /// </summary>
        void HideRewardView()
        {
            menuCam.LookAtCharacter();
            chest3d.Hide(character3d.Show);
            ShowMainScreen();
        }

        /// <summary>
        /// Handles back navigation by priority: shop, chest screen, reward view with no chests
        /// queued, then any full-screen window, and finally the match-searching screen.
        /// </summary>
        internal void ProcessEscapeButton()
        {
            if (shop.IsVisible)
            {
                HideShop();
            }
            else if (chestView.IsVisible)
            {
                HideChestView();
            }
            else if (rewardView.IsVisible && chestsQueue.Count == 0)
            {
                HideRewardView();
            }
            else if (tournamentView.IsVisible
                || ratingWindow.IsVisible
                || newsWindow.IsVisible
                || charCustomization.IsVisible
                || levelsMapWindow.IsVisible
                || rewardView.IsVisible)
            {
                ShowMainScreen();
            }
            else if (matchSearchingScreen.Enabled)
            {
                if (matchSearchingScreen.State == MatchSearchingScreen.ScreenState.Searching)
                {
                    CancelMatchSearching();
                }
                else if (matchSearchingScreen.State == MatchSearchingScreen.ScreenState.Idle)
                {
                    ShowMainScreen();
                }
            }
        }
        #endregion

        #region Characters stuff
        /// <summary>
        /// Rebuilds the 3D character from the current character type and its equipped skin in the
        /// customization info.
        /// </summary>
        void OnCharacterInfoUpdated()
        {
            var charType = lobbyNetwork.LocalProfile.curCharacterType;
            var charInfo = lobbyNetwork.LocalProfile.charactersInfo.GetCharacterInfo(charType);



            var skinInfo = lobbyNetwork.LocalProfile.customizationInfo.GetItem(
                lobbyNetwork.LocalProfile.curCharacterType,
                Lobby.CharCustomization.ItemType.Skin);
            character3d.SetCharacterType(lobbyNetwork.LocalProfile.curCharacterType, true, skinInfo.name);
        }
        #endregion
        #region TournamentView
        /// <summary>
        /// Opens the tournament screen. Any exception while reading or showing the event info is
        /// logged, the main screen is restored, and a sign-up request is sent. On a successful
        /// response, the screen is opened again.
        /// </summary>
        void ShowTournamentInfo()
        {
            try
            {
                HideAll();
                var info = lobbyNetwork.LocalProfile.curWeeklyEventInfo;
                var ratingSystemInfo = lobbyNetwork.LocalProfile.ratingSystemInfo;
                tournamentView.Init(info, ratingSystemInfo);
                ShowView(tournamentView);
                matchSearchingScreen.SetOpenButtonActive(false);
                headView.SetStateBack();
                character3d.Hide();
                var analytics = new AnalyticsData("ShowTournamentInfoClick");
                lobbyNetwork.SendAnalyticsEvent(analytics);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("Failed to show Tournaments info, msg: " + ex.Message);
                ShowMainScreen();
                lobbyNetwork.WeeklyEventSignUpRequest(r =>
                {
                    if (!r.HasError) ShowTournamentInfo();
                });
            }
        }

        /// <summary>
        /// Queues the chests from the weekly event reward window and starts opening them. With no
        /// chests, it goes straight back to the main screen.
        /// </summary>
        void OnOpenChestsClick()
        {
            // The queue is cleared first so chests left from an earlier batch are not opened with
            // this one.
            chestsQueue.Clear();
            if (weeklyEventRewardWindow.Chests is null || weeklyEventRewardWindow.Chests.Length == 0)
            {
                ShowMainScreen();
                return;
            }
            for (int i = 0; i < weeklyEventRewardWindow.Chests.Length; i++)
            {
                chestsQueue.Enqueue(weeklyEventRewardWindow.Chests[i]);
            }
            OpenChests();
            var analytics = new AnalyticsData("OpenTournamentRewardChests");
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        /// <summary>
        /// Opens the next queued chest. It shows the chest name in the header-only chest view,
        /// drops the 3D chest in, plays its opening, then swaps to the reward view. The reward
        /// view's back button calls this method again until the queue is empty.
        /// </summary>
        void OpenChests()
        {
            // An empty queue while the chest view is showing closes the chest screen instead of
            // dequeuing.
            if (chestsQueue.Count == 0 && chestView.IsVisible)
            {
                HideChestView();
                return;
            }
            var chest = chestsQueue.Dequeue();
            HideAll();
            character3d.Hide();
            matchSearchingScreen.SetOpenButtonActive(false);

            rewardView.onBackClick = () =>
            {
                if (chestsQueue.Count > 0) OpenChests();
                else HideRewardView();
            };
            // A 3D chest still visible from the previous round is hidden before the next one is
            // shown.
            if (chest3d.IsVisible) chest3d.Hide();
            chestView.HeaderOnly = true;
            chestView.SetHeaderName(chest.name);
            ShowView(chestView);
            // Show and Open are chained through callbacks, so the open animation starts only after
            // the chest has appeared, and the reward view appears only after it opens.
            chest3d.Show(() =>
            {
                chest3d.Open(() =>
                {
                    HideView(chestView);
                    MonoBehaviours.Settings.Instance.GetCharacterSettings(lobbyNetwork.LocalProfile.curCharacterType);
                    rewardView.Init(chest.reward);
                    ShowView(rewardView);
                });

            });
            menuCam.LookAtChest();
        }
        #endregion

        /// <summary>
        /// Rebuilds the main screen. It hides everything except the weekly event window and the
        /// chest row, re-shows the standard views, resets the camera, 3D models, header and
        /// background, stops any search, and reapplies the current skin.
        /// </summary>
        void ShowMainScreen()
        {
            // The weekly event window and chest row are excluded from hiding so they do not blink,
            // then shown again to put them back into enabledViews.
            HideAll(weeklyEventInfoWindow, chestsView);

            ShowView(weeklyEventInfoWindow);
            ShowView(chestsView);
            ShowView(newsManager);
            ShowView(buttonsGroup);
            if (chest3d.IsVisible)
                chest3d.Hide();
            menuCam.LookAtCharacter();
            character3d.Show();
            matchSearchingScreen.SetOpenButtonActive(true);
            headView.SetStateMain();
            background.SetBlackRectOpacity();
            // Every return to the main screen stops a matchmaking search that is still in
            // progress.
            CancelMatchSearching();
            var skinInfo = lobbyNetwork.LocalProfile.customizationInfo.GetItem(
                lobbyNetwork.LocalProfile.curCharacterType,
                Lobby.CharCustomization.ItemType.Skin);
            character3d.SetCharacterType(lobbyNetwork.LocalProfile.curCharacterType, true, skinInfo.name);
            character3d.CancelMatchSearchingPose();
        }

        /// <summary>
        /// When the event timer runs out, fresh weekly event info is requested, but only while the
        /// profile holds a current event with a non-zero id.
        /// </summary>
        void OnWeeklyEventTimerElapsed()
        {
            if (lobbyNetwork.LocalProfile.curWeeklyEventInfo.id != 0)
            {
                lobbyNetwork.UpdateWeeklyEventInfo();
            }
        }

        void ShowShopChests()
        {
            ShowShop("Chest");
        }

        #region RatingSystem
        /// <summary>
        /// Pushes the rating into the header and the rating window. The float score is truncated
        /// for the header, so 1234.9 shows as 1234.
        /// </summary>
        void OnRatingSystemInfoUpdated()
        {
            RatingSystemInfo.UserRatingDetails details = lobbyNetwork.LocalProfile.ratingSystemInfo.GetUserRatingDetails();
            float score = lobbyNetwork.LocalProfile.ratingSystemInfo.score;
            headView.SetRatingBlock(details.currentRankNum, details.currentLeagueNum, (int)score);
            ratingWindow.Init(lobbyNetwork.LocalProfile.ratingSystemInfo);
        }

        /// <summary>
        /// Opens the rating window. It does nothing while the profile has no rating info.
        /// </summary>
        void ShowRatingScreen()
        {
            if (lobbyNetwork.LocalProfile.ratingSystemInfo == null)
                return;
            character3d.Hide();
            HideAll(ratingWindow);
            matchSearchingScreen.SetOpenButtonActive(false);
            headView.SetStateBack();
            ShowView(ratingWindow);
        }
        #endregion
        #region NewsWindow
        /// <summary>
        /// Selects a news screen before opening the window, so the window opens on that theme.
        /// </summary>
        public void OpenNewsScreen(NewsScreenTheme theme)
        {
            newsWindow.SetScreen(theme);
            ShowNewsWindow();
        }

        void ShowNewsWindow()
        {
            matchSearchingScreen.SetOpenButtonActive(false);
            HideAll(newsWindow);
            headView.SetStateBack();
            ShowView(newsWindow);
            character3d.Hide();
        }

        /// <summary>
        /// Follows a link from a news screen. NewSession and FastLoading both start matchmaking,
        /// and NewSession shows the 3D character first.
        /// </summary>
        void OnNewsWindowLink(NewsScreenTheme theme)
        {
            switch (theme)
            {
                case NewsScreenTheme.RatingSystem:
                    ShowRatingScreen();
                    break;
                case NewsScreenTheme.WeeklyEvent:
                    break;
                case NewsScreenTheme.NewSession:
                    character3d.Show();
                    matchMaking.Play();
                    break;
                case NewsScreenTheme.FastLoading:
                    matchMaking.Play();
                    break;
            }
        }

        /// <summary>
        /// Refreshes the news manager and the unseen marker, then logs the opened theme. An enum
        /// value of 0 is reported as newsId 1.
        /// </summary>
        void OnNewsScreenOpened(NewsScreenTheme theme)
        {
            newsManager.Refresh();
            buttonsGroup.SetMarker(ButtonTheme.Messages, newsWindow.GetHasUnseenScreen());
            var analytics = new AnalyticsData("uiNews")
                                .AddParam("newsId", (int)theme + 1)
                                .AddParam("newsName", theme.ToString());
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }

        void ShowShopGold()
        {
            ShowShop("Gold");
        }
        #endregion
        #region Public methods
        public bool GetNewsScreenSeen(NewsScreenTheme theme)
        {
            return newsWindow.GetScreenSeen(theme);
        }
        #endregion
        #region Analytics events
        public void OnRatingMapEnabled()
        {
            var analytics = new AnalyticsData("uiRatingMap");
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }
        public void OnPositionsScreenEnabled(Rank rank)
        {
            var analytics = new AnalyticsData("uiRatingPosition")
                .AddParam("page", rank.ToString());
            lobbyNetwork.SendAnalyticsEvent(analytics);
        }
        #endregion
        #region CharacterCustomization
        /// <summary>
        /// Opens character customization on the current character. The background is darkened to
        /// half opacity, and the camera uses the customization camera settings.
        /// </summary>
        void ShowCharCustomization()
        {
            var charType = lobbyNetwork.LocalProfile.curCharacterType;

            matchSearchingScreen.SetOpenButtonActive(false);
            charCustomization.SetChoosedCharacter(charType);
            background.SetBlackRectOpacity(0.5f);
            HideAll();
            headView.SetStateBack();
            ShowView(charCustomization);
            menuCam.LookAtCharacter(true, MonoBehaviours.Settings.Instance.cameraSettings.charCustomization);
            character3d.Show();
        }

        /// <summary>
        /// Equips the selected item. Default or owned items are set directly. Unowned items are
        /// bought with silver and set only after a successful purchase response. Short silver opens
        /// the silver shop instead.
        /// </summary>
        void OnSetCustomizationItemClick()
        {
            var charType = charCustomization.GetSelectedCharacter();
            var itemData = charCustomization.GetSelectedItem();
            var itemInfo = lobbyNetwork.VirtualGoodsInfo.GetVirtualGoodInfo(itemData.name);
            if (itemData.isDefault || itemInfo.possessionAmount > 0)
            {
                lobbyNetwork.SetCharCustomizationItem(charType, itemData);
            }
            else
            {
                // Silver and cost both come from local copies, so the shop opens without a server
                // round trip.
                if (lobbyNetwork.LocalProfile.silver < itemInfo.softCurrencyCost)
                {
                    HideView(charCustomization);
                    ShowShop("Silver");
                    return;
                }
                lobbyNetwork.BuyCharCustomizationItem(itemData.name, resp =>
                {
                    if (!resp.HasError)
                    {
                        lobbyNetwork.SetCharCustomizationItem(charType, itemData);
                    }
                });
            }
        }

        /// <summary>
        /// Previews a skin on the 3D character. The second argument is true when the character's
        /// base skin is owned or is a default item. Characters with no base skin item are ignored.
        /// </summary>
        void OnSkinSelected(string name)
        {
            var charType = charCustomization.GetSelectedCharacter();
            var defaultSkinInfo = Lobby.CharCustomization.CustomizationItemsInfo.GetBaseSkinItem(charType);
            if (defaultSkinInfo == null) return;
            var skinInfo = lobbyNetwork.VirtualGoodsInfo.GetVirtualGoodInfo(defaultSkinInfo.name);
            character3d.SetCharacterType(charType, skinInfo.possessionAmount > 0 || defaultSkinInfo.isDefault, name);
        }

        /// <summary>
        /// Opens the match-searching screen. It sets the search pose and camera and fills the skin
        /// panel from the equipped skin's item data.
        /// </summary>
        void ShowMatchSearchingScreen()
        {
            HideAll();
            var charType = lobbyNetwork.LocalProfile.curCharacterType;
            var skinInfo = lobbyNetwork.LocalProfile.customizationInfo.GetItem(charType, Lobby.CharCustomization.ItemType.Skin);

            // The as-cast yields null when the equipped item is not a SkinItemData. The skin panel
            // is then left as it was and a warning is logged, but the screen still opens.
            var baseItem = Lobby.CharCustomization.CustomizationItemsInfo.GetItem(
                charType,
                Lobby.CharCustomization.ItemType.Skin,
                skinInfo.name) as Lobby.CharCustomization.SkinItemData;

            character3d.SetMatchSearchingPose();
            if (baseItem == null)
            {
                Debug.LogWarning("Can't cast itemData to skinItemData, name: " + skinInfo.name);
            }
            else
            {
                matchSearchingScreen.SetSkinInfo(baseItem, charType);
            }
            ShowView(matchSearchingScreen);
            headView.SetStateBack();
            menuCam.LookAtCharacter(true, MonoBehaviours.Settings.Instance.cameraSettings.matchSearching);
            lobbyNetwork.SendAnalyticsEvent(new AnalyticsData("ShowMatchSearchingScreen"));
        }

        /// <summary>
        /// A cancel is sent only while matchmaking is InProgress, so HideView and ShowMainScreen
        /// can call this at any time.
        /// </summary>
        void CancelMatchSearching()
        {
            if (lobbyNetwork.MatchMakingStatus == Network.Lobby.MatchMakingStatus.InProgress)
            {
                lobbyNetwork.CancelMatchMaking();
            }
        }
        #endregion
        #region CharLevels
        /// <summary>
        /// A level gained during the match result animation queues a level-up window over the
        /// current screen. The result view is hidden but keeps its own WaitingForContinue state.
        /// </summary>
        void OnLevelUp(int level)
        {
            HideAll(levelUpWindow);
            var charType = lobbyNetwork.LocalProfile.curCharacterType;
            levelUpWindow.AddLevelIntoQueue(charType, level);
            ShowView(levelUpWindow);
        }

        /// <summary>
        /// After the level-up window, the result view comes back and resumes applying experience if
        /// it was waiting. Otherwise the player goes to the main screen.
        /// </summary>
        void OnLevelUpApproved()
        {
            if (matchResultView.WaitingForContinue)
            {
                HideAll();
                ShowView(matchResultView);
                matchResultView.ContinueExpApplying();
            }
            else
            {
                ShowMainScreen();
            }
        }

        /// <summary>
        /// Opens the levels map focused on the given level. It does nothing until the profile has
        /// arrived.
        /// </summary>
        void ShowLevelsMap(int level)
        {
            if (!lobbyNetwork.ProfileReceived) return;

            matchSearchingScreen.SetOpenButtonActive(false);
            HideAll(levelsMapWindow);
            character3d.Hide();
            headView.SetStateBack();
            levelsMapWindow.TargetLevel = level;
            ShowView(levelsMapWindow);
        }

        /// <summary>
        /// Opens the map with a target level of -1, used by the header and customization links that
        /// name no level.
        /// </summary>
        void ShowLevelsMap()
        {
            ShowLevelsMap(-1);
        }

        /// <summary>
        /// Claims a level reward and shows it at once from local level data, without waiting for
        /// the server. The reward's continue button leads to the screen for anything the level
        /// unlocked, and to the levels map by default.
        /// </summary>
        void GetLevelUpReward(int level)
        {
            // Only levels 2 up to LevelsInfo.MaxLevel are accepted. Level 1 or 0 returns without a
            // request.
            if (level < 2 || level > lobbyNetwork.LevelsInfo.MaxLevel) return;
            lobbyNetwork.GetLevelUpReward(level);

            LevelInfo levelInfo = lobbyNetwork.LevelsInfo.GetLevelInfo(level);
            RewardInfo reward = new RewardInfo
            {
                currencies = levelInfo.currenciesReward,
                VGoods = levelInfo.vGoodsReward,
                reason = "levelUp" + level
            };

            rewardView.Init(reward);
            rewardView.onContinueButtonClick = ShowLevelsMap;
            rewardView.SetButtonLabel(LocalizationManager.GetLocalizedValue("rewardWindowToLevels"));
            //Looking for unlocks
            foreach (var vGoodReward in levelInfo.vGoodsReward)
            {
                // Each matching reward overwrites the continue target. When a level grants both
                // rating access and a skin, the one later in vGoodsReward decides the button. The
                // Skin check is a case-sensitive substring match on the item name.
                if (vGoodReward.name == RatingSystemInfo.accessItemName)
                {
                    rewardView.onContinueButtonClick = ShowRatingScreen;
                    rewardView.SetButtonLabel(LocalizationManager.GetLocalizedValue("rewardWindowToRating"));
                }
                else if (vGoodReward.name == Network.Lobby.WeeklyEventInfo.accessItemName)
                {
                    rewardView.onContinueButtonClick = ShowTournamentInfo;
                    rewardView.SetButtonLabel(LocalizationManager.GetLocalizedValue("rewardWindowToWeeklyEvent"));
                }
                else if (vGoodReward.name.Contains("Skin"))
                {
                    rewardView.onContinueButtonClick = ShowCharCustomization;
                    rewardView.SetButtonLabel(LocalizationManager.GetLocalizedValue("rewardWindowToCharacters"));
                }
            }
            // The reward view is excluded from HideAll and then shown and tracked again, keeping
            // it on screen over the levels map.
            HideAll(rewardView);
            ShowView(rewardView);
            headView.SetStateBack();
        }
        #endregion
    }
}
