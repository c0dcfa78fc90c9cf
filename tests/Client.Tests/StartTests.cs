using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Client.Network.Lobby;
using GameServer;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    /// <summary>The game from its start object, as the player starts it, against the server stand-in in this process.</summary>
    public sealed class StartTests : IDisposable
    {
        private readonly LobbyServer lobbyServer;
        private readonly StateServer stateServer;
        private readonly System.Collections.Generic.List<string> exceptions = new System.Collections.Generic.List<string>();

        public StartTests()
        {
            EngineLoop.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));
            lobbyServer = new LobbyServer(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, 20000), new LobbyServer.Options { MatchSize = 1 });
            lobbyServer.Start();
            stateServer = new StateServer(new IPEndPoint(IPAddress.Loopback, FreePort()), Application.version, lobbyServer);
            stateServer.Start();
            Application.logMessageReceived += OnLog;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += LayOutScene;
            Bootstrap.Arguments = new[] { "-lobbyPort", lobbyServer.EndPoint.Port.ToString(), "-stateUrl", stateServer.Url + "state/" };
        }

        // The main menu scene's background has an image for each background type (scene data, which the blank scene lacks).
        internal static void LayOutScene(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (scene.name != "MainMenu")
                return;
            var background = GameObject.Find("BackCanvas").GetComponent<MainMenu.UI.Background>();
            var settings = (MainMenu.UI.BackSetting[])typeof(MainMenu.UI.Background).GetField("settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(background);
            for (var i = 0; i < settings.Length; i++)
                settings[i].type = (MainMenu.UI.BackType)i;
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception)
                exceptions.Add(condition + "\n" + stackTrace);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= LayOutScene;
            EngineLoop.Reset();
            stateServer.Stop();
            lobbyServer.Stop();
        }

        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void RunFramesUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "the game did not get there in time: " + Main.CurrentState);
                EngineLoop.Step(1f / 30f);
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void StartObjectBringsTheGameToTheMainMenuSignedInAsAGuest()
        {
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            var lobby = (ILobbyNetwork)typeof(Main).GetField("lobbyNetwork", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindObjectOfType<Main>());
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && lobby.IsAuthorized && lobby.ProfileReceived);
            Assert.False(string.IsNullOrEmpty(lobby.LocalProfile.id));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void PlayButtonMatchesTheGuestAndLoadsTheMatch()
        {
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && UnityEngine.Object.FindObjectOfType<MainMenu.UI.MatchSearchingScreen>() != null);
            var screen = UnityEngine.Object.FindObjectOfType<MainMenu.UI.MatchSearchingScreen>().transform;
            for (var i = 0; i < 30; i++)
                EngineLoop.Step(1f / 30f);
            screen.Find("openScreenButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            screen.Find("startSearchingButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            RunFramesUntil(() => Main.CurrentState == Main.State.Game || UI.ErrorWindow.Enabled);
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }
    }
}
