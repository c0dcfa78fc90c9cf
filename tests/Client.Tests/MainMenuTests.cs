using System;
using System.Collections.Generic;
using System.Reflection;
using Client.Lobby;
using Client.MainMenu;
using Client.MainMenu.UI;
using Client.Network;
using Client.Network.Lobby;
using Client.UI;
using GameServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>The main menu's jobs through MainMenuManager as Main creates it, signed in as a guest against the server stand-in.</summary>
    [Collection("Game")]
    public sealed class MainMenuTests
    {
        private readonly GameFixture game;

        public MainMenuTests(GameFixture game)
        {
            this.game = game;
            game.RunUntilMainMenu();
        }

        private static Transform View(string name)
        {
            return GameObject.Find("MainCanvas").transform.Find(name);
        }

        private static void Press(Transform view, string path)
        {
            view.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        // The menu's Play button, then the search button: the guest is matched.
        private MatchInfo Search()
        {
            var screen = UnityEngine.Object.FindObjectOfType<MatchSearchingScreen>().transform;
            Press(screen, "openScreenButton");
            Assert.True(screen.Find("startSearchingButton").gameObject.activeSelf);
            Press(screen, "startSearchingButton");
            Assert.Equal(MatchMakingStatus.InProgress, game.Lobby.MatchMakingStatus);
            game.RunFramesUntil(() => game.Lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            return game.Lobby.MatchInfo;
        }

        // The match loads, and the game goes back to the menu (leaving the match ends it for the guest).
        private void BackFromTheMatch()
        {
            game.RunFramesUntil(() => Main.CurrentState == Main.State.Game);
            Main.LoadMainMenu();
            game.RunUntilMainMenu();
        }

        [Fact]
        public void AfterAGuestLoginTheHeadViewShowsTheProfilesGoldAndSilver()
        {
            var gold = View("Head").Find<ITextMeshProUGUIAdapter>("Content/GoldText");
            var silver = View("Head").Find<ITextMeshProUGUIAdapter>("Content/SilverText");
            var profile = game.Lobby.LocalProfile;
            game.RunFramesUntil(() => gold.Text == profile.gold.ToString() && silver.Text == profile.silver.ToString());
            Assert.NotEqual("0", silver.Text);
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void PlayStartsATutorialMatchWhileFewerThanThreeWerePlayed()
        {
            // Other tests' matches count too: after three, Play starts a death match.
            var tutorial = game.Lobby.PlayedMatchCount < 3;
            var match = Search();
            Assert.Equal(tutorial, match.isTutorial);
            Assert.Equal(tutorial, game.LobbyServer.FindMatch(match.matchId).MatchType == LobbyServer.TutorialMatchType);
            BackFromTheMatch();
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void OpeningAChestFromItsViewEmptiesItsSlot()
        {
            // The server gives a chest for a match result: 7th place in a match (a common chest, its gold cost within the start gold).
            var match = Search();
            var slot = Array.FindIndex(game.Lobby.LocalProfile.ChestSlotsInfo.Slots, s => s.IsEmpty);
            // With every slot taken (other tests' matches give chests too), a chest that the guest's gold opens.
            if (slot < 0)
                slot = Array.FindIndex(game.Lobby.LocalProfile.ChestSlotsInfo.Slots, s => s.GetCrackingCost() <= game.Lobby.LocalProfile.gold);
            game.LobbyServer.ReportResult(match.matchId, match.playerId, new MatchResultInfo { place = 7 });
            BackFromTheMatch();
            game.RunFramesUntil(() => !game.Lobby.LocalProfile.ChestSlotsInfo.Slots[slot].IsEmpty);
            var gold = game.Lobby.LocalProfile.gold;

            Press(View("LootBox"), slot.ToString());
            Press(View("ChestView"), "Group/ButtonOpenGold");
            game.RunFramesUntil(() => game.Lobby.LocalProfile.ChestSlotsInfo.Slots[slot].IsEmpty);
            Assert.True(game.Lobby.LocalProfile.gold < gold);
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void AGooglePurchaseEndsInOnPurchaseFailedAndItsCallbackGetsFalse()
        {
            var log = new List<string>();
            Application.LogCallback record = (message, stackTrace, type) => log.Add(message);
            Application.logMessageReceived += record;
            try
            {
                Press(View("Head"), "Content/IconGold");
                var shop = View("Shop");
                Press(shop, "FrameBody/Scroll View/Viewport/Content/silver_pack_1");
                Assert.True(shop.Find("BuyButton").gameObject.activeSelf);
                Press(shop, "BuyButton");
                Assert.False(shop.Find("Progress").gameObject.activeSelf);
                var menu = (MainMenuManager)typeof(Main).GetField("mainMenuManager", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(UnityEngine.Object.FindObjectOfType<Main>());
                bool? paid = null;
                menu.googlePurchaseManager.BuyProduct("gold_pack_1", ok => paid = ok);
                Assert.False(paid);
                Assert.Contains(log, line => line.Contains("OnPurchaseFailed") && line.Contains("silver_pack_1"));
                Assert.Contains(log, line => line.Contains("OnPurchaseFailed") && line.Contains("gold_pack_1"));
                var end = Time.frameCount + 30;
                game.RunFramesUntil(() => Time.frameCount >= end);
                Assert.False(ErrorWindow.Enabled);
            }
            finally
            {
                Application.logMessageReceived -= record;
            }
        }
    }
}
