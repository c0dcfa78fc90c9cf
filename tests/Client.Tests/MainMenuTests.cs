using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Client.Lobby;
using Client.MainMenu;
using Client.MainMenu.UI;
using Client.Network.Lobby;
using Client.UI;
using GameServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>The main menu's jobs through MainMenuManager as Main creates it, signed in as a guest against the server stand-in.</summary>
    public sealed class MainMenuTests : IDisposable
    {
        private readonly LobbyServer lobbyServer;
        private readonly StateServer stateServer;
        private readonly List<string> log = new List<string>();
        private readonly ILobbyNetwork lobby;
        private readonly MainMenuManager menu;

        public MainMenuTests()
        {
            EngineLoop.Reset();
            NewProcess();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "menu-tests-" + Guid.NewGuid().ToString("N"));
            lobbyServer = new LobbyServer(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, FreePort()),
                new LobbyServer.Options { MatchWait = TimeSpan.FromMilliseconds(100) });
            lobbyServer.Start();
            stateServer = new StateServer(new IPEndPoint(IPAddress.Loopback, FreePort()), Application.version, lobbyServer);
            stateServer.Start();
            Application.logMessageReceived += OnLog;
            Bootstrap.Arguments = new[] { "-lobbyPort", lobbyServer.EndPoint.Port.ToString(), "-stateUrl", stateServer.Url + "state/" };
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            var main = UnityEngine.Object.FindObjectOfType<Main>();
            lobby = (ILobbyNetwork)Field(main, "lobbyNetwork");
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && lobby.IsAuthorized && lobby.ProfileReceived);
            menu = (MainMenuManager)Field(main, "mainMenuManager");
            Frames(10);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Reset();
            stateServer.Stop();
            lobbyServer.Stop();
            NewProcess();
        }

        // The game starts once a process: its audio manager refuses a second start, as a new player process would not see one.
        private static void NewProcess()
        {
            typeof(Main).Assembly.GetType("Client.GeneralAudioManager").GetField("initialzied", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            lock (log)
                log.Add(type + ": " + message + (type == LogType.Exception ? "\n" + stackTrace : ""));
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void RunFramesUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                AssertNoException();
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "the game did not get there in time");
                EngineLoop.Step(1f / 30f);
                Thread.Sleep(5);
            }
        }

        private static void Frames(int count)
        {
            for (var i = 0; i < count; i++)
                EngineLoop.Step(1f / 30f);
        }

        private static void Press(Transform view, string path)
        {
            view.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        private Transform View(string name)
        {
            return GameObject.Find("MainCanvas").transform.Find(name);
        }

        private void AssertNoException()
        {
            Assert.False(ErrorWindow.Enabled, string.Join("\n", log));
        }

        [Fact]
        public void HeadViewShowsTheProfilesGoldAndSilver()
        {
            var head = View("Head");
            Assert.Equal(Catalog.StartGold.ToString(), head.Find<ITextMeshProUGUIAdapter>("Content/GoldText").Text);
            Assert.Equal(Catalog.StartSilver.ToString(), head.Find<ITextMeshProUGUIAdapter>("Content/SilverText").Text);
            AssertNoException();
        }

        [Fact]
        public void PlayStartsTutorialMatchMaking()
        {
            var screen = UnityEngine.Object.FindObjectOfType<MatchSearchingScreen>().transform;
            Press(screen, "openScreenButton");
            Frames(2);
            Press(screen, "startSearchingButton");
            Assert.Equal(MatchMaking.FakeState.Search, menu.matchMaking.State);
            RunFramesUntil(() => lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            Assert.True(lobby.MatchInfo.isTutorial);
            Assert.NotNull(lobbyServer.FindMatch(lobby.MatchInfo.matchId));
            AssertNoException();
        }

        [Fact]
        public void OpeningAChestFromItsViewEmptiesItsSlot()
        {
            lobby.StartMatchMaking("DeathMatch");
            RunFramesUntil(() => lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            lobbyServer.ReportResult(lobby.MatchInfo.matchId, lobby.MatchInfo.playerId, new MatchResultInfo { place = 7 });
            RunFramesUntil(() => !lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);
            var gold = lobby.LocalProfile.gold;
            Press(View("LootBox"), "0");
            Press(View("ChestView"), "Group/ButtonOpenGold");
            RunFramesUntil(() => lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);
            Assert.True(lobby.LocalProfile.gold < gold);
            AssertNoException();
        }

        [Fact]
        public void GooglePurchaseFailsAsUnpaid()
        {
            bool? paid = null;
            menu.googlePurchaseManager.BuyProduct("gold_pack_1", ok => paid = ok);
            Assert.False(paid);
            Assert.Contains(log, line => line.Contains("OnPurchaseFailed"));
            AssertNoException();
        }
    }
}
