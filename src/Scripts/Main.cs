/*
 * Keeps one persistent MonoBehaviour that steps the client through a state machine, Init →
 * LoadingMainMenu → MainMenu → LoadingGame → InitGame → Game, with LoadMainMenu leading back to
 * the menu. Each loading state takes two Update calls: the first calls SceneManager.LoadScene, and
 * a later one creates the manager once the scene is in. It writes every log message to a session
 * file and sends errors and exceptions as analytics through the lobby network, which
 * InitNetworkInterfaces registers exactly once. For multiplayer it returns to the menu on a match
 * id mismatch or on connect, start or init timeouts. Static members reach the object through
 * instance, so they need Awake to have run first.
 */
using System;
using System.IO;
using System.Net;
using Client.Analytics;
using Client.Game;
using Client.Loading;
using Client.Lobby.CharCustomization;
using Client.MainMenu;
using Client.MonoBehaviours;
using Client.Network;
using Client.Network.Game;
using Client.Network.Lobby;
using Client.Network.Lobby.Skills;
using Client.UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Client
{
    public class Main : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Awake, which throws while it is null.
        /// </summary>
        public static string ApplicationId;

        /// <summary>
        /// Volatile so that writes from other threads are seen on read; Awake reads the realtime
        /// address to build the address server endpoint.
        /// </summary>
        public static volatile IPAddress currentLobbyProxyIp = IPAddress.Parse("203.0.113.10");
        public static volatile IPAddress currentRealtimeProxyIp = IPAddress.Parse("203.0.113.20");
        public static volatile string proxyListCheckerUrl = "http://203.0.113.10:9000/state/";

        /// <summary>
        /// Update switches on this; Lobby and Game run match validation.
        /// </summary>
        internal enum State : byte
        {
            Init = 0,
            LoadingMainMenu,
            MainMenu,
            LoadingGame,
            InitGame,
            Lobby,
            Game,
        }

        private State currentState;
        private GameType gameType;

        private ILobbyNetwork lobbyNetwork;
        private IGameNetwork gameNetwork;
        private MainMenuManager mainMenuManager;
        private GameManager gameManager;
        private LoadingScreenManager loadingScreenManager;

        /// <summary>
        /// The single registered object; later copies destroy themselves in Awake, and the static
        /// accessors dereference this without a null check.
        /// </summary>
        private static Main instance;

        public enum GameType:byte
        {
            Multiplayer,
            BalanceTest,
            Tutorial,
        }

        internal static State CurrentState { get { return instance.currentState; } }
        /// <summary>
        /// Set once, by InitNetworkInterfaces.
        /// </summary>
        internal static string StateServerStack { get; private set; }

        private Texture2D shadowTex;
        private Texture2D defaultFogOfWarTexture;
        private bool networkInterfacesInitialized;
        /// <summary>
        /// First step of a loading state: false means the scene still has to be requested; true
        /// means the request was made and the manager can be created.
        /// </summary>
        private bool sceneLoadCalled;
        /// <summary>
        /// Set when entering the menu or when the lobby loses connection or authorization, and
        /// cleared when UpdateProfile is sent.
        /// </summary>
        private bool updateProfileRequired;

        public enum ValidatMatchStatus
        {
            Default,
            MismatchMatchId,
            ConnectTimeout,
            StartMatchTimeout
        }

        /// <summary>
        /// Why the last multiplayer match was abandoned; reset to Default each time a game scene
        /// load starts.
        /// </summary>
        public static ValidatMatchStatus MatchValidationStatus { get;private set; }

        public AudioMixer masterAudioMixer;
        public AudioMixerGroup musicAudioMixerGroup;
        public AudioMixerGroup soundEffectAudioMixerGroup;

        public static AudioMixer MasterAudioMixer { get { return instance.masterAudioMixer; } }
        public static AudioMixerGroup MusicAudioMixerGroup { get { return instance.musicAudioMixerGroup; } }
        public static AudioMixerGroup SoundEffectAudioMixerGroup { get { return instance.soundEffectAudioMixerGroup; } }

        /// <summary>
        /// Time.time reference for ValidateMatch timeouts; reset when InitGame completes and again
        /// when the init message is first seen.
        /// </summary>
        private float startWaitTime;
        private bool connected;

        /// <summary>
        /// Seconds, compared against Time.time differences.
        /// </summary>
        private const float connectTimeout = 40f;
        private const float startMatchTimeout = 40f;
        private const float initMatchTimeout = 10f;

        /// <summary>
        /// The endpoint assignment runs before the duplicate check, so every copy sets it. The old
        /// session log is deleted before HandleLog subscribes, so this run starts with an empty
        /// file, and delete failures are ignored. If ApplicationId is null, the throw comes after
        /// the log subscription but before instance is set.
        /// </summary>
        private void Awake()
        {
            ProxyAddress.addressServerEndPoint = new IPEndPoint(currentRealtimeProxyIp, 20000);
            if (instance != null)
            {
                Object.Destroy(gameObject);
                return;
            }
            try
            {
                if (File.Exists(Application.persistentDataPath + "/SessionLog.txt"))
                {
                    File.Delete(Application.persistentDataPath + "/SessionLog.txt");
                }
            }
            catch
            {
            }
            Application.logMessageReceived += HandleLog;
            SkillSystem.Init();
            if (ApplicationId == null)
                throw new Exception("Application ID not found!");
            instance = this;
            DontDestroyOnLoad(gameObject);
            GeneralAudioManager.Init();
            VkApi.Init();
            LocalizationManager.Init();
            CustomizationItemsInfo.Init();

            loadingScreenManager = new LoadingScreenManager();

            shadowTex = Resources.Load<Texture2D>("Textures/CloudShadow");
            Shader.SetGlobalTexture("_CloudShadowTex", shadowTex);
            // A 1x1 zero texture that LoadMainMenu binds as _FogOfWar when returning to the menu.
            defaultFogOfWarTexture = new Texture2D(1, 1, TextureFormat.RFloat, false);
            defaultFogOfWarTexture.SetPixel(0, 0, new Color32(0, 0, 0, 0));
            defaultFogOfWarTexture.Apply();
        }

        /// <summary>
        /// Only the registered instance unsubscribes; destroyed duplicates return from Awake before
        /// subscribing.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                Application.logMessageReceived -= HandleLog;
                instance = null;
            }
        }

        /// <summary>
        /// Serializes file appends so lines from concurrent callers don't interleave.
        /// </summary>
        private static readonly object logLockObject = new object();

        /// <summary>
        /// Each line holds the local time, " UTC: ", the UTC time, the log type and the message.
        /// Errors and exceptions are also sent as analytics with their stack trace, and any failure
        /// in writing or sending is swallowed. Exceptions then open the ErrorWindow outside the
        /// lock, and while it is enabled Update skips the state machine.
        /// </summary>
        public static void HandleLog(string msg, string stackTrace, LogType logType)
        {
            lock (logLockObject)
            {
                try
                {
                    File.AppendAllText(Application.persistentDataPath + "/SessionLog.txt", DateTime.Now + " UTC: " + DateTime.UtcNow + ": " + logType + " " + msg + "\r\n");
                    if (logType == LogType.Exception || logType == LogType.Error)
                    {
                        var errorEvent = new AnalyticsData("Error");
                        errorEvent.AddParam("stackTrace", stackTrace);
                        errorEvent.AddParam("msg", msg);
                        instance.SendAnalyticsEvent(errorEvent);
                    }
                }
                catch
                {
                }
            }
            if (logType == LogType.Exception)
                ErrorWindow.ShowError(msg, stackTrace);
        }

        /// <summary>
        /// A second call throws. The Init state waits for this before loading the main menu.
        /// </summary>
        public static void InitNetworkInterfaces(ILobbyNetwork lobby, IGameNetwork game, string stateServerStack)
        {
            if (instance.networkInterfacesInitialized)
                throw new Exception("Network interfaces already initialized!");
            instance.lobbyNetwork = lobby;
            instance.gameNetwork = game;
            StateServerStack = stateServerStack;
            instance.networkInterfacesInitialized = true;
        }

        /// <summary>
        /// Allowed from MainMenu, Game, Init and Lobby only; the analytics event is sent before the
        /// check, so rejected calls are reported too. It stops both managers and resets the
        /// connection and scene flags, and the scene itself is loaded by the next Update in
        /// LoadingMainMenu. lobbyNetwork must already be registered.
        /// </summary>
        internal static void LoadMainMenu()
        {
            var loadMainMenuRequestEvent = new AnalyticsData("LoadMainMenuRequest");
            instance.SendAnalyticsEvent(loadMainMenuRequestEvent);
            if (instance.currentState != State.MainMenu && instance.currentState != State.Game && instance.currentState != State.Init && instance.currentState != State.Lobby)
                throw new Exception("LoadMainMenu allowed from MainMenu or Game or Init or Lobby!");
            if (instance.gameManager != null)
            {
                instance.gameManager.Stop();
                instance.gameManager = null;
            }
            if (instance.mainMenuManager != null)
            {
                instance.mainMenuManager.Stop();
                instance.mainMenuManager = null;
            }
            instance.lobbyNetwork.ResetMatchMakingStatus();
            instance.connected = false;
            instance.sceneLoadCalled = false;
            instance.currentState = State.LoadingMainMenu;
            instance.updateProfileRequired = true;
            // The menu uses 0 in the second component where LoadGame uses 0.35.
            Shader.SetGlobalVector("_CloudShadowParams", new Vector4(0.018f, 0f, 0.93f));
            Shader.SetGlobalTexture("_FogOfWar", instance.defaultFogOfWarTexture);
            GC.Collect();
            instance.loadingScreenManager.Show(instance.transform, GameType.BalanceTest);
        }

        /// <summary>
        /// Only Multiplayer is restricted to MainMenu; BalanceTest and Tutorial are accepted from
        /// any state. Only mainMenuManager is stopped here.
        /// </summary>
        public static void LoadGame(GameType gameType)
        {
            if (gameType == GameType.Multiplayer && instance.currentState != State.MainMenu)
                throw new InvalidOperationException(string.Format("{0}({1}) allowed from {2} only!", "LoadGame", gameType, "MainMenu"));
            if (instance.mainMenuManager != null)
            {
                instance.mainMenuManager.Stop();
                instance.mainMenuManager = null;
            }
            instance.sceneLoadCalled = false;
            instance.currentState = State.LoadingGame;
            instance.gameType = gameType;
            GC.Collect();
            instance.loadingScreenManager.Show(instance.transform, gameType);
            Shader.SetGlobalVector("_CloudShadowParams", new Vector4(0.018f, 0.35f, 0.93f));
        }

        /// <summary>
        /// Unlike SendAnalyticsEvent it has no null check, so it needs InitNetworkInterfaces to
        /// have run.
        /// </summary>
        internal static void SendAnalyticsEventGlobal(AnalyticsData gameEvent)
        {
            instance.lobbyNetwork.SendAnalyticsEvent(gameEvent);
        }

        private void SendAnalyticsEvent(AnalyticsData gameEvent)
        {
            if (lobbyNetwork == null)
            {
                Debug.LogWarning("Failed to send analytics event, lobbyNetwork is not ready");
                return;
            }

            lobbyNetwork.SendAnalyticsEvent(gameEvent);
        }

        /// <summary>
        /// Connects only from Disconnected, so calls made while connecting or connected do nothing;
        /// it uses the lobby's current MatchInfo.
        /// </summary>
        internal static void ConnectToGamesparksRT()
        {
            if (instance.gameNetwork.GameNetworkStatus == GameNetworkStatus.Disconnected)
            {
                Debug.Log("Connect to GameSparksRT");
                instance.gameNetwork.Connect(instance.lobbyNetwork.MatchInfo);
            }
        }

        /// <summary>
        /// Runs the service checker outside Game and reapplies the 30 fps target every frame. While
        /// the error window is open it stops before the skin queue and the state machine.
        /// </summary>
        private void Update()
        {
            if (currentState != State.Game)
            {
                ExternalServiceAvailableChecker.Update();
            }

            Application.targetFrameRate = 30;

            if (ErrorWindow.Enabled)
                return;
            // Processes the skin queue by one step per frame, in every state.
            CharacterSkinnedMeshCreator.Update();
            switch (currentState)
            {
                case State.Init:
                    MonoBehaviours.AudioSettings.Init();

                    SetSleepTimeOut(Screen.SleepNever);

                    // Stays in Init until the network interfaces are registered; LoadMainMenu then
                    // moves to LoadingMainMenu.
                    if (networkInterfacesInitialized)
                    {
                        PlayerPrefs.GetInt("tutorial_state", 0);
                        LoadMainMenu();
                    }
                    break;
                case State.LoadingMainMenu:
                    SetSleepTimeOut(Screen.SleepNever);

                    // LoadScene finishes on the next frame, so the else branch runs after the
                    // MainMenu scene is in place.
                    if (!sceneLoadCalled)
                    {
                        sceneLoadCalled = true;
                        var startMainMenuLoadingEvent = new AnalyticsData("StartMainMenuLoading");
                        SendAnalyticsEvent(startMainMenuLoadingEvent);
                        SceneManager.LoadScene("MainMenu");
                    }
                    else
                    {
                        currentState = State.MainMenu;
                        mainMenuManager = new MainMenuManager(lobbyNetwork);
                        loadingScreenManager.Hide();
                    }
                    break;
                case State.MainMenu:

                    // A dropped connection or lost authorization in the menu schedules a profile
                    // refresh.
                    if (!updateProfileRequired)
                    {
                        if (mainMenuManager.lobbyNetwork.NetworkStatus != LobbyNetworkStatus.Connected || !mainMenuManager.lobbyNetwork.IsAuthorized)
                        {
                            updateProfileRequired = true;
                        }
                    }

                    // 10*2 lets the screen sleep after 20 seconds idle, where the loading states
                    // keep it awake.
                    SetSleepTimeOut(10*2);

                    // The refresh is sent once the lobby is connected and authorized and no
                    // profile request is in progress, then the flag clears.
                    if (updateProfileRequired && instance.lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected && instance.lobbyNetwork.IsAuthorized && instance.lobbyNetwork.RequestingProfileStatus != RequestingProfileStatus.InProgress)
                    {
                        updateProfileRequired = false;
                        instance.lobbyNetwork.UpdateProfile();
                    }
                    mainMenuManager.Update();
                    break;
                case State.LoadingGame:
                    SetSleepTimeOut(Screen.SleepNever);
                    if (!sceneLoadCalled)
                    {
                        sceneLoadCalled = true;
                        MatchValidationStatus = ValidatMatchStatus.Default;

                        // An unknown type returns before any scene load, with sceneLoadCalled
                        // already set.
                        switch (gameType)
                        {
                            case GameType.BalanceTest:
                                SceneManager.LoadScene("BalanceTest");
                                break;
                            case GameType.Tutorial:
                                var tutorStartLoadingEvent = new AnalyticsData("TutorSceneLoadingStart");
                                instance.SendAnalyticsEvent(tutorStartLoadingEvent);
                                SceneManager.LoadScene("Tutorial");
                                break;
                            case GameType.Multiplayer:
                                var gameStartLoadingEvent = new AnalyticsData("GameSceneLoadingStart");
                                instance.SendAnalyticsEvent(gameStartLoadingEvent);
                                SceneManager.LoadScene("Game");
                                break;
                            default:
                                return;
                        }
                    }
                    else
                    {
                        // The scene is loaded by now; the manager matches the scene picked above.
                        currentState = State.InitGame;
                        switch (gameType)
                        {
                            case GameType.BalanceTest:
                                gameManager = new SinglePlayerGameManger(GameManager.GameMode.BalanceTest);
                                break;
                            case GameType.Tutorial:
                                gameManager = new SinglePlayerGameManger(GameManager.GameMode.Tutorial);
                                break;
                            case GameType.Multiplayer:
                                gameManager = new MultiplayerGameManager(lobbyNetwork, gameNetwork, lobbyNetwork.MatchInfo);
                                break;
                            default:
                                return;
                        }
                    }
                    break;
                case State.InitGame:
                    SetSleepTimeOut(Screen.SleepNever);
                    // Load is called every frame until InitComplete becomes true.
                    gameManager.Load();
                    if (gameManager.InitComplete)
                    {
                        var gameLoadCompleteEvent = new AnalyticsData("GameManagerInitialized").AddParam("playedMatchCount", lobbyNetwork.PlayedMatchCount);
                        instance.SendAnalyticsEvent(gameLoadCompleteEvent);
                        // Starts the connect timeout for multiplayer.
                        startWaitTime = Time.time;
                        currentState = State.Game;
                        // Multiplayer keeps the loading screen until its manager reports IsReady
                        // in the Game state.
                        if (gameType != GameType.Multiplayer)
                            loadingScreenManager.Hide();
                    }
                    break;
                case State.Lobby:
                    SetSleepTimeOut(Screen.SleepNever);
                    // Notes the first frame with the init message and restarts the timer for the
                    // start-match timeout.
                    if (((MultiplayerGameManager)gameManager).InitMessageRecieved && !connected)
                    {
                        Debug.Log("Connected after " + (Time.time - startWaitTime) + " seconds");
                        connected = true;
                        startWaitTime = Time.time;
                    }
                    ValidateMatch();
                    break;
                case State.Game:
                    SetSleepTimeOut(10*2);
                    // A failed validation has already called LoadMainMenu, so the manager is not
                    // updated that frame.
                    if (ValidateMatch())
                    {
                        gameManager.Update();
                        if (gameType == GameType.Multiplayer && ((MultiplayerGameManager)gameManager).IsReady)
                            loadingScreenManager.Hide();
                    }
                    break;
            }
        }

        private void LateUpdate()
        {
            if (currentState == State.Game)
                gameManager.LateUpdate();
        }

        /// <summary>
        /// Non-multiplayer games always pass. In order, it checks the match id against the lobby,
        /// the 40 s connect timeout while no init message has come, the 40 s start timeout in
        /// Lobby, and the 10 s init timeout in Game. Example: InitGame finishes at t=100. With no
        /// init message by t=140 it is ConnectTimeout. If the message arrives at t=105 without
        /// IsReady, the timer resets to 105 and t=115 triggers the init timeout.
        /// </summary>
        private bool ValidateMatch()
        {
            var matchManager = gameManager as MultiplayerGameManager;
            if (matchManager == null)
                return true;

            if (lobbyNetwork.MatchInfo != null)
            {
                if (!matchManager.CheckMatch(lobbyNetwork.MatchInfo.matchId))
                {
                    Debug.LogWarning("Mismatch match id! Returning to main menu!");
                    MatchValidationStatus = ValidatMatchStatus.MismatchMatchId;
                    LoadMainMenu();
                    SendAnalyticsEvent(new AnalyticsData("MismatchMatchId"));
                    return false;
                }
            }

            if (!matchManager.InitMessageRecieved)
            {
                if (Time.time - startWaitTime >= connectTimeout)
                {
                    Debug.LogWarning("Connect timeout!");
                    MatchValidationStatus = ValidatMatchStatus.ConnectTimeout;
                    LoadMainMenu();
                    SendAnalyticsEvent(new AnalyticsData("ConnectTimeout"));
                    return false;
                }
            }

            if (currentState == State.Lobby)
            {
                if (matchManager.InitMessageRecieved)
                {
                    if (Time.time - startWaitTime >= startMatchTimeout)
                    {
                        Debug.LogWarning("Start match timeout!");
                        MatchValidationStatus = ValidatMatchStatus.StartMatchTimeout;
                        LoadMainMenu();
                        SendAnalyticsEvent(new AnalyticsData("StartMatchTimeout"));
                        return false;
                    }
                }
            }
            // The init timer starts from the frame the init message is first seen, not from
            // InitGame completion.
            if (currentState == State.Game && matchManager.InitMessageRecieved && !matchManager.IsReady)
            {
                if (!connected)
                {
                    Debug.Log("Connected after " + (Time.time - startWaitTime) + " seconds");
                    connected = true;
                    startWaitTime = Time.time;
                }
                if (Time.time - startWaitTime >= initMatchTimeout)
                {
                    Debug.LogWarning("Init match timeout!");
                    // Shares the StartMatchTimeout status; only the analytics event name tells it
                    // apart.
                    MatchValidationStatus = ValidatMatchStatus.StartMatchTimeout;
                    LoadMainMenu();
                    SendAnalyticsEvent(new AnalyticsData("InitMatchTimeout"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes only when the value changes, since Update calls this every frame.
        /// </summary>
        private void SetSleepTimeOut(int timeOut)
        {
            if (Screen.sleepTimeout != timeOut)
                Screen.sleepTimeout = timeOut;
        }

        /// <summary>
        /// An exact string comparison with Application.version; any difference shows the update
        /// window, reports it and stops the menu manager, which stays referenced.
        /// </summary>
        private void CheckVersion(string serverVersion)
        {
            if (!Application.version.Equals(serverVersion))
            {
                NeedUpdateWindow.Show();
                SendAnalyticsEvent(new AnalyticsData("NotCompatibleVersion"));
                if (mainMenuManager != null)
                {
                    mainMenuManager.Stop();
                }
            }
        }
    }
}
