using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Reflection;
using Client.Game;
using Client.MainMenu.UI;
using Client.Network.Lobby;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// The game as the player starts it (its start object on the first scene's object), against the server stand-in in this process.
    /// The game starts once a process (its static state allows no second start), so the tests of the running game share it.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly LobbyServer LobbyServer;
        /// <summary>The lobby's options: a test that needs two players in a match sets MatchSize 2 for its time; the newsfeed holds
        /// the news item laid out below.</summary>
        public readonly LobbyServer.Options LobbyOptions = new LobbyServer.Options { MatchSize = 1, Newsfeed = new[] { "WeeklyEvent" } };
        /// <summary>The realtime server's options: a test that wants bots sets the match's MatchSize (its places) for its time.</summary>
        public readonly RealtimeServer.Options RealtimeOptions = new RealtimeServer.Options();
        private readonly StateServer stateServer;
        internal readonly RealtimeServer RealtimeServer;
        public readonly List<string> Exceptions = new List<string>();
        public readonly ILobbyNetwork Lobby;

        public GameFixture()
        {
            EngineLoop.Reset();
            Application.printLog = false;
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            LobbyServer = new LobbyServer(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, 20000), LobbyOptions);
            LobbyServer.Start();
            stateServer = new StateServer(new IPEndPoint(IPAddress.Loopback, FreePort()), Application.version, LobbyServer);
            stateServer.Start();
            RealtimeServer = new RealtimeServer(new IPEndPoint(IPAddress.Loopback, 20000), LobbyServer, RealtimeOptions);
            RealtimeServer.Start();
            Application.logMessageReceived += OnLog;
            SceneManager.sceneLoaded += LayOutScene;
            var certificate = Path.Combine(Directory.CreateDirectory(Application.persistentDataPath).FullName, "lobby-certificate.pem");
            File.WriteAllText(certificate, LobbyServer.Certificate.ExportCertificatePem());
            Bootstrap.Arguments = new[] { "-lobbyPort", LobbyServer.EndPoint.Port.ToString(), "-lobbyCertificate", certificate, "-stateUrl", stateServer.Url + "state/" };
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            Lobby = (ILobbyNetwork)typeof(Main).GetField("lobbyNetwork", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindObjectOfType<Main>());
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            SceneManager.sceneLoaded -= LayOutScene;
            EngineLoop.Reset();
            RealtimeServer.Stop();
            stateServer.Stop();
            LobbyServer.Stop();
        }

        /// <summary>Runs frames until the game is in the main menu, signed in with its profile received.</summary>
        public void RunUntilMainMenu()
        {
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && Lobby.IsAuthorized && Lobby.ProfileReceived);
        }

        /// <summary>The menu's Play, then the search button: the game is matched (the menu's made-up search time passes in long frames),
        /// loads the match, and its player lands (on foot).</summary>
        internal MultiplayerGameManager PlayMatch()
        {
            RunUntilMainMenu();
            var screen = UnityEngine.Object.FindObjectOfType<MatchSearchingScreen>().transform;
            screen.Find("openScreenButton").GetComponent<Button>().onClick.Invoke();
            screen.Find("startSearchingButton").GetComponent<Button>().onClick.Invoke();
            RunFramesUntil(() => Main.CurrentState == Main.State.Game, 0.25f);
            var manager = (MultiplayerGameManager)typeof(Main).GetField("gameManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UnityEngine.Object.FindObjectOfType<Main>());
            RunFramesUntil(() => manager.IsReady && manager.AvatarManager.LocalAvatar?.CurrentState == AvatarController.State.Foot);
            return manager;
        }

        /// <summary>A tutorial match (the first three) lands the player with the easy mode's damage reduction (its buff from the server):
        /// runs until it has ended, for a test that counts the damage he takes.</summary>
        internal void RunUntilEasyModeEnds(MultiplayerGameManager match)
        {
            if (!match.IsEasyMode)
                return;
            var buffs = match.AvatarManager.LocalAvatar.buffs;
            RunFramesUntil(() => buffs[(int)Game.Buffs.BuffType.DamageReduction].isActive);
            RunFramesUntil(() => !buffs[(int)Game.Buffs.BuffType.DamageReduction].isActive);
        }

        /// <summary>Leaves the match for the main menu, as the HUD's exit does.</summary>
        public void LeaveMatch()
        {
            Main.LoadMainMenu();
            RunUntilMainMenu();
        }

        /// <summary>Runs frames of the given length (by default the game's 30 a second) until done.</summary>
        public void RunFramesUntil(Func<bool> done, float frameTime = 1f / 30f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(Exceptions.Count == 0, string.Join("\n", Exceptions));
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the game did not get there in time: " + Main.CurrentState);
                EngineLoop.Step(frameTime);
                Thread.Sleep(1);
            }
            Assert.True(Exceptions.Count == 0, string.Join("\n", Exceptions));
        }

        // Scene data, which the blank scenes lack: the main menu background's image for each background type, the character's place
        // that the menu camera looks at, the reward view's hidden start and the news item's action; the match's map (200 m square
        // around the origin, flat ground), camera rig, spawn points, bot way points (10 m either side of each spawn point) and a vehicle's
        // spawn point (7 m from the first player spawn point).
        private static void LayOutScene(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Game" || scene.name == "BalanceTest")
            {
                var world = GameObject.Find("World").GetComponent<MonoBehaviours.World>();
                world.left = world.bottom = -100f;
                world.right = world.top = 100f;
                var ground = new GameObject("Ground").AddComponent<BoxCollider>();
                ground.transform.position = new Vector3(0f, -0.5f, 0f);
                ground.size = new Vector3(200f, 1f, 200f);
                var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
                camera.transform.SetParent(new GameObject("CameraRig").transform);
                camera.gameObject.AddComponent<MonoBehaviours.CameraShake>();
                var vehicle = new GameObject("VehicleSpawnPoint").transform;
                vehicle.SetParent(GameObject.Find("VehicleSpawnPoints").transform);
                vehicle.position = new Vector3(5f, 0f, -5f);
                var points = GameObject.Find("PlayerSpawnPoints").transform;
                var wayPoints = GameObject.Find("BotWayPoints").transform;
                var chests = GameObject.Find("ChestSpawnPoints").transform;
                for (var zone = 1; zone < 9; zone++)
                {
                    var point = new GameObject("SpawnPoint" + zone).AddComponent<MonoBehaviours.SpawnPoint>();
                    point.zoneId = zone;
                    point.transform.SetParent(points);
                    point.transform.position = new Vector3(zone * 10f, 0f, 0f);
                    for (var side = -1; side < 2; side += 2)
                    {
                        var wayPoint = new GameObject("WayPoint" + zone).transform;
                        wayPoint.SetParent(wayPoints);
                        wayPoint.position = new Vector3(zone * 10f, 0f, side * 10f);
                    }
                    // A map chest's spawn point 4 m behind each player spawn point (out of its open distance).
                    var chest = new GameObject("Chest").transform;
                    chest.SetParent(chests);
                    chest.position = new Vector3(zone * 10f, 0f, -4f);
                }
                // The HUD's consumable bar holds three slots and its skill bar two (a blank prefab has none).
                var hud = Resources.Load<Transform>("Prefabs/UI/HUD/Consumables");
                hud.Find("Consumables").GetChild(2);
                hud.Find("Skills").GetChild(1);
                // A character and the collider of its HitCollider child are on the Player layer (which the aim's line of sight passes,
                // InputManager.BestTarget); a turret's tower holds its muzzle flash and its shells as its last two children.
                foreach (CharacterType type in Enum.GetValues(typeof(CharacterType)))
                {
                    var character = Resources.Load<MonoBehaviours.Character>("Prefabs/Characters/" + type);
                    character.gameObject.layer = LayerMask.NameToLayer("Player");
                    character.transform.Find("HitCollider").GetComponent<SphereCollider>().gameObject.layer = LayerMask.NameToLayer("Player");
                }
                Resources.Load<Transform>("Prefabs/Turret").GetChild(0).GetChild(1);
                // The vehicle's two damage points, from which its crush reaches the players near it.
                Resources.Load<GameObject>("Prefabs/Vehicles/Suv").transform.Find("DamagePoints").GetChild(1);
            }
            if (scene.name != "MainMenu")
                return;
            var background = GameObject.Find("BackCanvas").GetComponent<Background>();
            var settings = (BackSetting[])typeof(Background).GetField("settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(background);
            for (var i = 0; i < settings.Length; i++)
            {
                settings[i].type = (BackType)i;
                settings[i].image = new GameObject(settings[i].type.ToString()).AddComponent<Image>();
                settings[i].image.transform.SetParent(background.transform);
            }
            UnityEngine.Object.FindObjectOfType<MainMenu.MenuCamera>().transform.Find("characterTransform").position = new Vector3(0f, 1f, 5f);
            Resources.Load<CanvasGroup>("Prefabs/UI/MainMenu/RewardView").blocksRaycasts = false;
            var news = Resources.Load<MonoBehaviours.NewsItem>("Prefabs/UI/MainMenu/News/WeeklyEvent");
            news.clickAction = MonoBehaviours.NewsItem.ClickAction.OpenNewsScreen;
            news.associationTheme = MainMenu.UI.NewsWindow.NewsScreenTheme.WeeklyEvent;
            // The settings window's music and sound switches.
            var window = Resources.Load<GameObject>("Prefabs/UI/MainMenu/Settings").transform.Find("Window");
            foreach (var type in new[] { MonoBehaviours.AudioSettings.Type.Music, MonoBehaviours.AudioSettings.Type.SoundEffects })
            {
                var audioSwitch = window.Find(type + "Switch").gameObject;
                if (!audioSwitch.TryGetComponent<MonoBehaviours.AudioSettings>(out _))
                    audioSwitch.AddComponent<UI.SwitchButton>().gameObject.AddComponent<MonoBehaviours.AudioSettings>().type = type;
            }
            // The passive skills panel: a slot for each slot of the skill set.
            var passiveSkills = UnityEngine.Object.FindObjectOfType<MainMenu.UI.PassiveSkills.PassiveSkillSetView>();
            var slots = new MainMenu.UI.PassiveSkills.SkillSlot[new Network.Lobby.Skills.SkillSet().SlotsCount];
            for (var i = 0; i < slots.Length; i++)
                slots[i] = passiveSkills.transform.Find("skillSlots" + i).GetComponent<MainMenu.UI.PassiveSkills.SkillSlot>();
            typeof(MainMenu.UI.PassiveSkills.PassiveSkillSetView).GetField("skillSlots", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(passiveSkills, slots);
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception)
                Exceptions.Add(condition + "\n" + stackTrace);
        }

        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
