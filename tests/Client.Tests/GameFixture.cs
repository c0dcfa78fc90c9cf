using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Client.Network.Lobby;
using GameServer;
using UnityEngine;
using UnityEngine.SceneManagement;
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
        public readonly LobbyServer.Options LobbyOptions = new LobbyServer.Options { MatchSize = 1, Newsfeed = new[] { "WeeklyEvent" } };
        private readonly StateServer stateServer;
        private readonly RealtimeServer realtimeServer;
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
            realtimeServer = new RealtimeServer(new IPEndPoint(IPAddress.Loopback, 20000), LobbyServer);
            realtimeServer.Start();
            Application.logMessageReceived += OnLog;
            SceneManager.sceneLoaded += LayOutScene;
            Bootstrap.Arguments = new[] { "-lobbyPort", LobbyServer.EndPoint.Port.ToString(), "-stateUrl", stateServer.Url + "state/" };
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            Lobby = (ILobbyNetwork)typeof(Main).GetField("lobbyNetwork", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindObjectOfType<Main>());
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            SceneManager.sceneLoaded -= LayOutScene;
            EngineLoop.Reset();
            realtimeServer.Stop();
            stateServer.Stop();
            LobbyServer.Stop();
        }

        /// <summary>Runs frames until the game is in the main menu, signed in with its profile received.</summary>
        public void RunUntilMainMenu()
        {
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && Lobby.IsAuthorized && Lobby.ProfileReceived);
        }

        public void RunFramesUntil(Func<bool> done, float frame = 1f / 30f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(Exceptions.Count == 0, string.Join("\n", Exceptions));
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the game did not get there in time: " + Main.CurrentState);
                EngineLoop.Step(frame);
                Thread.Sleep(2);
            }
            Assert.True(Exceptions.Count == 0, string.Join("\n", Exceptions));
        }

        // Scene data, which the blank scenes lack: the main menu background's image for each background type, the character's place
        // that the menu camera looks at, the reward view's hidden start and the news item's action; the match's camera rig and spawn points.
        private static void LayOutScene(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Game")
            {
                var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
                camera.transform.SetParent(new GameObject("CameraRig").transform);
                var points = GameObject.Find("PlayerSpawnPoints").transform;
                for (var zone = 1; zone < 9; zone++)
                {
                    var point = new GameObject("SpawnPoint" + zone).AddComponent<MonoBehaviours.SpawnPoint>();
                    point.zoneId = zone;
                    point.transform.SetParent(points);
                    point.transform.position = new Vector3(zone * 10f, 0f, 0f);
                }
            }
            if (scene.name != "MainMenu")
                return;
            var background = GameObject.Find("BackCanvas").GetComponent<MainMenu.UI.Background>();
            var settings = (MainMenu.UI.BackSetting[])typeof(MainMenu.UI.Background).GetField("settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(background);
            for (var i = 0; i < settings.Length; i++)
            {
                settings[i].type = (MainMenu.UI.BackType)i;
                settings[i].image = new GameObject(settings[i].type.ToString()).AddComponent<UnityEngine.UI.Image>();
                settings[i].image.transform.SetParent(background.transform);
            }
            UnityEngine.Object.FindObjectOfType<MainMenu.MenuCamera>().transform.Find("characterTransform").position = new Vector3(0f, 1f, 5f);
            Resources.Load<CanvasGroup>("Prefabs/UI/MainMenu/RewardView").blocksRaycasts = false;
            var news = Resources.Load<MonoBehaviours.NewsItem>("Prefabs/UI/MainMenu/News/WeeklyEvent");
            news.clickAction = MonoBehaviours.NewsItem.ClickAction.OpenNewsScreen;
            news.associationTheme = MainMenu.UI.NewsWindow.NewsScreenTheme.WeeklyEvent;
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
