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

        public StartTests()
        {
            EngineLoop.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));
            lobbyServer = new LobbyServer(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, 20000), new LobbyServer.Options());
            lobbyServer.Start();
            stateServer = new StateServer(new IPEndPoint(IPAddress.Loopback, FreePort()), Application.version, lobbyServer);
            stateServer.Start();
            Bootstrap.Arguments = new[] { "-lobbyPort", lobbyServer.EndPoint.Port.ToString(), "-stateUrl", stateServer.Url + "state/" };
        }

        public void Dispose()
        {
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
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "the game did not get there in time");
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
            Assert.False(UI.ErrorWindow.Enabled);
        }
    }
}
