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
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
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
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += StartTests.LayOutScene;
            Bootstrap.Arguments = new[] { "-lobbyPort", lobbyServer.EndPoint.Port.ToString(), "-stateUrl", stateServer.Url + "state/" };
            GameObject.Find("Bootstrap").AddComponent<Bootstrap>();
            var main = UnityEngine.Object.FindObjectOfType<Main>();
            lobby = (ILobbyNetwork)typeof(Main).GetField("lobbyNetwork", Private).GetValue(main);
            RunFramesUntil(() => Main.CurrentState == Main.State.MainMenu && lobby.IsAuthorized && lobby.ProfileReceived);
            menu = (MainMenuManager)typeof(Main).GetField("mainMenuManager", Private).GetValue(main);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= StartTests.LayOutScene;
            EngineLoop.Reset();
            stateServer.Stop();
            lobbyServer.Stop();
            NewProcess();
        }

        // The game starts once a process: its audio manager refuses a second start, which a new player process would not see.
        private static void NewProcess()
        {
            typeof(Main).Assembly.GetType("Client.GeneralAudioManager").GetField("initialzied", Private).SetValue(null, false);
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            lock (log)
                log.Add(type + ": " + message + (type == LogType.Exception ? "\n" + stackTrace : ""));
        }

        private void AssertNoException()
        {
            lock (log)
                Assert.False(ErrorWindow.Enabled, string.Join("\n", log));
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

        private static Transform View(string name)
        {
            return GameObject.Find("MainCanvas").transform.Find(name);
        }

        private static void Press(Transform view, string path)
        {
            view.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        [Fact]
        public void AfterAGuestLoginTheHeadViewShowsTheProfilesGoldAndSilver()
        {
            var gold = View("Head").Find<ITextMeshProUGUIAdapter>("Content/GoldText");
            var silver = View("Head").Find<ITextMeshProUGUIAdapter>("Content/SilverText");
            RunFramesUntil(() => gold.Text == lobby.LocalProfile.gold.ToString() && silver.Text == lobby.LocalProfile.silver.ToString());
            Assert.Equal(Catalog.StartGold.ToString(), gold.Text);
            Assert.Equal(Catalog.StartSilver.ToString(), silver.Text);
            AssertNoException();
        }

        [Fact]
        public void PlayThenSearchStartsATutorialMatchWhileFewerThanThreeWerePlayed()
        {
            var screen = UnityEngine.Object.FindObjectOfType<MatchSearchingScreen>().transform;
            Press(screen, "openScreenButton");
            Assert.True(screen.Find("startSearchingButton").gameObject.activeSelf);
            Press(screen, "startSearchingButton");
            Assert.Equal(MatchMakingStatus.InProgress, lobby.MatchMakingStatus);
            RunFramesUntil(() => lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            Assert.True(lobby.MatchInfo.isTutorial);
            Assert.Equal(LobbyServer.TutorialMatchType, lobbyServer.FindMatch(lobby.MatchInfo.matchId).MatchType);
            AssertNoException();
        }

        [Fact]
        public void OpeningAChestFromItsViewEmptiesItsSlot()
        {
            // The server gives a chest for a match result: a match for the guest, then its 7th place (a common chest).
            lobby.StartMatchMaking("DeathMatch");
            RunFramesUntil(() => lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            lobbyServer.ReportResult(lobby.MatchInfo.matchId, lobby.MatchInfo.playerId, new MatchResultInfo { place = 7 });
            RunFramesUntil(() => !lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);

            Press(View("LootBox"), "0");
            Press(View("ChestView"), "Group/ButtonOpenGold");
            RunFramesUntil(() => lobby.LocalProfile.ChestSlotsInfo.Slots[0].IsEmpty);
            Assert.True(lobby.LocalProfile.gold < Catalog.StartGold);
            AssertNoException();
        }

        [Fact]
        public void AGooglePurchaseFailsAsUnpaidAndItsCallbackGetsFalse()
        {
            Press(View("Head"), "Content/IconGold");
            var shop = View("Shop");
            Press(shop, "FrameBody/Scroll View/Viewport/Content/silver_pack_1");
            Assert.True(shop.Find("BuyButton").gameObject.activeSelf);
            Press(shop, "BuyButton");
            Assert.False(shop.Find("Progress").gameObject.activeSelf);
            bool? paid = null;
            menu.googlePurchaseManager.BuyProduct("gold_pack_1", ok => paid = ok);
            Assert.False(paid);
            Assert.Contains(log, line => line.Contains("OnPurchaseFailed") && line.Contains("silver_pack_1"));
            var end = Time.frameCount + 30;
            RunFramesUntil(() => Time.frameCount >= end);
            AssertNoException();
        }
    }
}
