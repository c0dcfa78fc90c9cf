using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client.Lobby;
using Client.MainMenu;
using Client.MainMenu.UI;
using Client.MonoBehaviours;
using Client.Network;
using Client.Network.Lobby;
using Client.Network.Profile;
using Client.UI;
using GameServer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// The main menu's jobs through MainMenuManager as Main creates it, signed in as a guest against the server stand-in;
    /// a test that needs a profile of its own signs in a new guest.
    /// </summary>
    [Collection("Game")]
    public sealed class MainMenuTests
    {
        /// <summary>
        /// All tests in the "Game" collection share one fixture, one game and one signed-in guest,
        /// and xUnit runs them one at a time.
        /// </summary>
        private readonly GameFixture game;

        public MainMenuTests(GameFixture game)
        {
            this.game = game;
            // Every test starts from the main menu, whatever the previous test left open.
            game.RunUntilMainMenu();
        }

        internal static Transform View(string name)
        {
            return GameObject.Find("MainCanvas").transform.Find(name);
        }

        internal static void Press(Transform view, string path)
        {
            // Invokes the button's listeners directly. No pointer event or raycast takes part.
            view.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        // The menu's Play button, then the search button: the guest is matched.
        private MatchInfo Search()
        {
            var screen = UnityEngine.Object.FindObjectOfType<MatchSearchingScreen>().transform;
            Press(screen, "openScreenButton");
            // The search button must be shown once the screen is open.
            Assert.True(screen.Find("startSearchingButton").gameObject.activeSelf);
            Press(screen, "startSearchingButton");
            // Pressing search sets matchmaking in progress at once, before any frame runs.
            Assert.Equal(MatchMakingStatus.InProgress, game.Lobby.MatchMakingStatus);
            game.RunFramesUntil(() => game.Lobby.MatchMakingStatus == MatchMakingStatus.MatchFound);
            return game.Lobby.MatchInfo;
        }

        // The match loads (the menu's made-up search time passes in long frames), and the game goes back to the menu (leaving the
        // match ends it for the guest, unless the test has reported the guest's result already, as the realtime server would).
        private void BackFromTheMatch(MatchInfo match = null, MatchResultInfo result = null)
        {
            game.RunFramesUntil(() => Main.CurrentState == Main.State.Game, 0.25f);
            // The result must reach the server before the match is left, since leaving ends the
            // match for the guest.
            if (result != null)
                game.LobbyServer.ReportResult(match.matchId, match.playerId, result);
            Main.LoadMainMenu();
            game.RunUntilMainMenu();
        }

        // The settings' logout key: the menu signs in a new guest, whose profile is the server's start profile.
        private PlayerProfile NewGuest()
        {
            // The L key is held only until the lobby drops authorization. It is released in
            // finally so a timeout cannot leave it down for the next test.
            Input.SetKey(KeyCode.L, true);
            try
            {
                game.RunFramesUntil(() => !game.Lobby.IsAuthorized);
            }
            finally
            {
                Input.SetKey(KeyCode.L, false);
            }
            game.RunUntilMainMenu();
            // This is the server's record, not the client's copy, and later asserts read its
            // current gold, silver and chests.
            return game.LobbyServer.FindProfile(game.Lobby.LocalProfile.id);
        }

        private static string Text(Transform view, string path)
        {
            return view.Find<ITextMeshProUGUIAdapter>(path).Text;
        }

        private void Wait(float seconds)
        {
            // Waits in game time (Time.time), not wall-clock time.
            var end = Time.time + seconds;
            game.RunFramesUntil(() => Time.time >= end);
        }

        [Fact]
        public void AfterAGuestLoginTheHeadViewShowsTheProfilesGoldAndSilver()
        {
            var gold = View("Head").Find<ITextMeshProUGUIAdapter>("Content/GoldText");
            var silver = View("Head").Find<ITextMeshProUGUIAdapter>("Content/SilverText");
            var profile = game.Lobby.LocalProfile;
            // The head view's texts catch up with the profile over frames.
            game.RunFramesUntil(() => gold.Text == profile.gold.ToString() && silver.Text == profile.silver.ToString());
            // The starting silver is not zero, so "0" would mean the text was never filled in.
            Assert.NotEqual("0", silver.Text);
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void LinkingVkInTheSettingsGivesTheProfileTheVkIdAndNameAndLoggingOutSignsInANewGuest()
        {
            // A fresh guest, so the linking starts with no linked account.
            var profile = NewGuest();
            var settings = View("Settings(Clone)/Window");
            Press(View("Head"), "Content/IconSettings");
            Assert.True(View("Settings(Clone)").gameObject.activeSelf);

            var guestName = profile.DisplayName;
            Press(settings, "VkLinkButton");
            game.RunFramesUntil(() => game.Lobby.LocalProfile.linkedAccounts.Contains(LinkedAccount.Vk));
            // A short wait lets the linked name reach the head view after the link flag arrives.
            Wait(0.1f);
            // The profile's VkId is the access token with the token prefix cut off.
            Assert.Equal(VkApi.AccessToken.Substring(VkApi.TokenPrefix.Length), profile.VkId);
            Assert.NotEqual(guestName, profile.DisplayName);
            Assert.Equal(profile.DisplayName, Text(View("Head"), "Content/PlayerName"));
            Assert.True(settings.Find<Image>("VkLinkedImage").enabled);

            // Pressed again while linked, the button logs out: the token is cleared and a new
            // guest is signed in.
            Press(settings, "VkLinkButton");
            game.RunUntilMainMenu();
            Assert.Null(VkApi.AccessToken);
            Assert.NotEqual(profile.Id, game.Lobby.LocalProfile.id);
            Assert.Empty(game.Lobby.LocalProfile.linkedAccounts);
        }

        [Fact]
        public void PlayStartsATutorialMatchWhileFewerThanThreeWerePlayed()
        {
            // The guest is shared with the other tests, which may have played matches already: a death match after three.
            var tutorial = game.Lobby.PlayedMatchCount < 3;
            var match = Search();
            Assert.Equal(tutorial, match.isTutorial);
            // A tutorial match is recorded on the server under its own match type.
            Assert.Equal(tutorial ? LobbyServer.TutorialMatchType : "DeathMatch", game.LobbyServer.FindMatch(match.matchId).MatchType);
            BackFromTheMatch();
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void AfterAMatchTheResultViewShowsThePlaceKillsExperienceFromTheOldValueTheLevelUpAndTheChestWon()
        {
            // A first match, its result reported in it: 80 experience (3rd place, 2 kills) and a common chest.
            NewGuest();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 3, killsCount = 2 });
            // A second match, left alone: the realtime server gives the guest the first place, 80 experience more and a rare chest.
            Search();
            BackFromTheMatch();
            var view = View("MatchRewardView/WindowBg");
            game.RunFramesUntil(() => Text(view, "PlaceCard/Mask/ValueLabel") == "1");
            Assert.Equal("0", Text(view, "KillsCard/Mask/ValueLabel"));
            // The experience label starts at the gain of this match alone: 80.
            Assert.Equal("80", Text(view, "LevelObjects/expLabelObj"));
            Assert.Equal("1", Text(view, "LevelObjects/levelObjLeft/LevelText"));
            Assert.Equal("2", Text(view, "LevelObjects/levelObjRight/LevelText"));

            // Skipped, the bar fills to 100, and the level-up follows; once approved, the bar goes on from level 2 to 160.
            Press(view.parent, "Back");
            game.RunFramesUntil(() => Text(View("LevelUpWindow"), "LevelObject/LevelText") == "2");
            Press(View("LevelUpWindow"), "ContinueButton");
            game.RunFramesUntil(() => view.Find("Button").gameObject.activeSelf);
            // After the level-up the bar shows 80 + 80 = 160 experience.
            Assert.Equal("160", Text(view, "LevelObjects/expLabelObj"));
            Assert.Equal("2", Text(view, "LevelObjects/levelObjLeft/LevelText"));
            Assert.True(view.Find("Chest").gameObject.activeSelf);

            // Continue: the chest won, in its slot.
            Press(view, "Button");
            Assert.Equal(LocalizationManager.GetLocalizedValue("chest_Rare"), Text(View("ChestView"), "ChestNameLabel"));
        }

        [Fact]
        public void ExperiencePastTheLastLevelIsSkippedToTheMaxLevel()
        {
            // 400 kills give more experience than the last level needs; skipping the bar stops at the last level.
            NewGuest();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 1, killsCount = 400 });
            var view = View("MatchRewardView/WindowBg");
            game.RunFramesUntil(() => Text(view, "PlaceCard/Mask/ValueLabel") == "1");
            Press(view.parent, "Back");
            // Skipping jumps the target level straight to 10, the last level, however much more
            // the experience would give.
            Assert.Equal("10", Text(view, "LevelObjects/levelObjRight/LevelText"));

            // The level-ups one after another, then the result view goes on to its chest.
            game.RunFramesUntil(() =>
            {
                var levelUp = View("LevelUpWindow");
                if (levelUp.gameObject.activeSelf)
                    Press(levelUp, "ContinueButton");
                return view.Find("Button").gameObject.activeSelf;
            });
            Press(view, "Button");
        }

        [Fact]
        public void ChestsWonOneAfterAnotherUnlockOneAfterTheOtherAndOneOpenedFromItsViewEmptiesItsSlot()
        {
            // A match left alone gives the new guest the first place and a rare chest; the next, 7th place, a common one.
            var profile = NewGuest();
            Search();
            BackFromTheMatch();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 7 });
            var slots = profile.Chests.Slots;
            Assert.Equal(new[] { "Rare", "Common" }, new[] { slots[0].chest.name, slots[1].chest.name });
            // The common chest's end time is its 3 hours counted from the rare one's end, so it
            // unlocks only after the rare one.
            Assert.Equal(slots[0].endTime.AddHours(3), slots[1].endTime);

            // The rare one unlocks, the common one waits for it (locked, its whole unlock time left).
            var lootBox = View("LootBox");
            Wait(1.1f);
            Assert.False(lootBox.Find("0/LockImage").GetComponent<Image>().enabled);
            Assert.True(lootBox.Find("1/LockImage").GetComponent<Image>().enabled);
            // The empty first argument leaves only the hours and minutes, 3 and 0, in the timer
            // text.
            Assert.Equal(LocalizationManager.GetFormat("chestOpenTimer2", "", 3, 0), Text(lootBox, "1/TimeLeftText"));

            var gold = profile.Gold;
            Press(lootBox, "1");
            Press(View("ChestView"), "Group/ButtonOpenGold");
            game.RunFramesUntil(() => game.Lobby.LocalProfile.ChestSlotsInfo.Slots[1].IsEmpty);
            // Opening the common chest now, with its whole time left, costs 26 gold.
            Assert.Equal(gold - 26, profile.Gold);
            Assert.True(profile.Chests.Slots[1].IsEmpty);
            Assert.Equal("Rare", profile.Chests.Slots[0].chest.name);
            Assert.False(ErrorWindow.Enabled);
        }

        [Fact]
        public void AChestBoughtInTheShopWithSilverIsOpenedAndShowsItsReward()
        {
            var profile = NewGuest();
            var silver = profile.Silver;
            Press(View("Head"), "Content/IconGold");
            var shop = View("Shop");
            Press(shop, "FrameHead/BoosterPacksButton");
            game.RunFramesUntil(() => shop.Find("FrameHead/BoosterPacksButton/SelectFrame").gameObject.activeSelf);
            Press(shop, "FrameBody/Scroll View/Viewport/Content/Common");
            // The common chest costs 200 silver in the shop.
            Assert.Equal("200 " + LocalizationManager.GetLocalizedValue("currencyNameSilver"), Text(shop, "ProductPrice"));
            Press(shop, "BuyButton");
            var chestView = View("ChestView");
            game.RunFramesUntil(() => Text(chestView, "ChestNameLabel") == LocalizationManager.GetLocalizedValue("chest_Common"));
            // The server already holds the chest's 60 silver when its view shows: 200 paid, 60
            // back, net 140, which the head view shows after opening.
            Assert.Equal(silver - 200 + 60, profile.Silver);

            Press(chestView, "Group/ButtonOpenFree");
            game.RunFramesUntil(() => View("RewardView").GetComponent<CanvasGroup>().alpha == 1f);
            var content = View("RewardView").Find("ContentBg/ViewPort/Content");
            var reward = content.GetChild(content.childCount - 1);
            Assert.Equal(LocalizationManager.GetLocalizedValue("vGoodNameSilver"), Text(reward, "Mask/HeadText"));
            Assert.Equal("x60", Text(reward, "CountText"));
            Assert.Equal((silver - 140).ToString(), Text(View("Head"), "Content/SilverText"));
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
                // The purchase fails at once, so no progress indicator is left showing.
                Assert.False(shop.Find("Progress").gameObject.activeSelf);
                // Reads Main's private mainMenuManager field by name. Renaming that field breaks
                // the test.
                var menu = (MainMenuManager)typeof(Main).GetField("mainMenuManager", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(UnityEngine.Object.FindObjectOfType<Main>());
                bool? paid = null;
                menu.googlePurchaseManager.BuyProduct("gold_pack_1", ok => paid = ok);
                // The callback has already run with false by the time BuyProduct returns.
                Assert.False(paid);
                Assert.Contains(log, line => line.Contains("OnPurchaseFailed") && line.Contains("silver_pack_1"));
                Assert.Contains(log, line => line.Contains("OnPurchaseFailed") && line.Contains("gold_pack_1"));
                // Thirty more frames give any error window that is opened later a chance to show.
                var end = Time.frameCount + 30;
                game.RunFramesUntil(() => Time.frameCount >= end);
                Assert.False(ErrorWindow.Enabled);
            }
            finally
            {
                Application.logMessageReceived -= record;
            }
        }

        [Fact]
        public void ALevelsRewardIsTakenFromTheLevelsMap()
        {
            // A match brings a new guest to level 2.
            var profile = NewGuest();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 1, killsCount = 2 });
            // Reaching level 2 makes exactly level 2's reward available.
            Assert.Equal(new[] { 2 }, profile.LevelInfo.availableLevelRewards);
            var silver = profile.Silver;
            var gold = profile.Gold;

            game.RunFramesUntil(() => Text(View("Head"), "Content/LevelBlock/LevelText") == "2");
            Press(View("Head"), "Content/LevelBlock");
            var levels = View("LevelsMapWindow/ScrollView/Viewport/Content");
            Assert.False(levels.Find("Level2/Locked").gameObject.activeSelf);
            Assert.True(levels.Find("Level3/Locked").gameObject.activeSelf);
            Assert.True(levels.Find("Level2/GetRewardButton").gameObject.activeSelf);
            Press(levels, "Level2/GetRewardButton");
            game.RunFramesUntil(() => !levels.Find("Level2/GetRewardButton").gameObject.activeSelf);
            Assert.Empty(profile.LevelInfo.availableLevelRewards);
            // Level 2's reward is 200 silver and 10 gold.
            Assert.Equal(silver + 200, profile.Silver);
            Assert.Equal(gold + 10, profile.Gold);

            var reward = View("RewardView");
            game.RunFramesUntil(() => reward.GetComponent<CanvasGroup>().alpha == 1f);
            Assert.Equal(LocalizationManager.GetLocalizedValue("rewardWindowToRating"), Text(reward, "ContinueButton/Text"));
            Press(reward, "ContinueButton");
            Assert.True(View("RatingWindow/Map").gameObject.activeSelf);
        }

        [Fact]
        public void OnceTheRatingIsOpenItsWindowShowsTheScoreAndLeagueAndALeaguesTooltipItsPoints()
        {
            // A match brings a new guest to level 2, where the menu opens the rating.
            var profile = NewGuest();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 1, killsCount = 2 });
            game.RunFramesUntil(() => !View("Head").Find("Content/RatingBlock/Lock").gameObject.activeSelf);
            // Level 2 gives one rating access item, which unlocks the rating block.
            Assert.Equal(1, profile.Possession(RatingSystemInfo.accessItemName));

            Press(View("Head"), "Content/RatingBlock");
            var map = View("RatingWindow/Map");
            Assert.True(map.gameObject.activeSelf);
            Assert.Equal(((int)profile.Rating.score).ToString(), Text(map, "ScoreText"));
            Assert.True(map.Find("Leagues/Rank0/League0/CurrentMarker").gameObject.activeSelf);
            Assert.False(map.Find("Leagues/Rank0/League1/CurrentMarker").gameObject.activeSelf);
            // The bar's maximum is the first league's ceiling, 99.
            Assert.Equal("99", Text(map, "LeaguesBar/Texts/PointsMax"));

            Press(map, "Leagues/Rank1/League2");
            // The tooltip shows the league's minimum and maximum points.
            Assert.Equal("600 - 749", Text(map, "Tooltip/Text"));
            Assert.Equal(1f, map.Find("Tooltip").GetComponent<CanvasGroup>().alpha);
            // By 3.5 s the tooltip has faded out.
            Wait(3.5f);
            Assert.Equal(0f, map.Find("Tooltip").GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void TheWeeklyEventsSignUpItsScoreAfterAMatchAndItsRewardAtTheWeeksEnd()
        {
            // A match brings a new guest to level 4; its reward taken from the levels map leads to the weekly event, signing him up.
            var profile = NewGuest();
            var match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 1, killsCount = 37 });
            game.RunFramesUntil(() => Text(View("Head"), "Content/LevelBlock/LevelText") == "4");
            Press(View("Head"), "Content/LevelBlock");
            Press(View("LevelsMapWindow/ScrollView/Viewport/Content"), "Level4/GetRewardButton");
            var reward = View("RewardView");
            Assert.Equal(LocalizationManager.GetLocalizedValue("rewardWindowToWeeklyEvent"), Text(reward, "ContinueButton/Text"));
            Press(reward, "ContinueButton");
            // Sign-up starts the event score at 0.
            game.RunFramesUntil(() => Text(View("Tournaments"), "ScoreText") == "0");

            // The next match counts: a kill a point and ten for the win. The week ends as the guest looks at the event's standing.
            match = Search();
            BackFromTheMatch(match, new MatchResultInfo { place = 1, killsCount = 5 });
            var window = View("WeeklyEventInfoWindow");
            // A zero length ends the week at once. It is put back in finally because the options
            // are shared with the other tests.
            game.LobbyOptions.WeeklyEventLength = TimeSpan.Zero;
            try
            {
                Press(window, "CurrentEventInfo/RewardsButton");
                // 5 kills at a point each, plus 10 for the win, gives 15.
                Assert.Equal("15", Text(View("Tournaments"), "ScoreText"));
                Assert.Equal("1", Text(View("Tournaments"), "PlaceText"));
                game.RunFramesUntil(() => window.Find("GetRewardScreen").gameObject.activeSelf);
            }
            finally
            {
                game.LobbyOptions.WeeklyEventLength = TimeSpan.FromDays(7);
            }
            Press(View("Tournaments"), "BackButton");
            Assert.Equal("1", Text(window, "GetRewardScreen/PlaceLabel"));
            Assert.Equal(LocalizationManager.GetLocalizedValue("getReward"), Text(window, "GetRewardScreen/GetRewardButton/ResultComment"));

            // Its reward for the first place: gold, and an epic chest opened at once.
            var gold = profile.Gold;
            Press(window, "GetRewardScreen/GetRewardButton");
            Assert.StartsWith(LocalizationManager.GetFormat("tournamentRewardPosition", 1, ""), Text(View("WeeklyEventRewardWindow"), "PositionText"));
            // The gold is checked only once the server has cleared the event's reward flag.
            game.RunFramesUntil(() => !profile.LastWeeklyEvent.reward);
            Assert.Equal(gold + 20 + 15, profile.Gold);
            Press(View("WeeklyEventRewardWindow"), "OpenChestsButton");
            Assert.Equal(LocalizationManager.GetLocalizedValue("chest_Epic"), Text(View("ChestView"), "ChestNameLabel"));
        }

        [Fact]
        public void ANewsItemOpensItsNewsScreenAndLeavesTheFeedOnceSeen()
        {
            // The server's newsfeed (the fixture's options) holds the item that opens the weekly event's news screen.
            var feed = View("Newsfeed");
            game.RunFramesUntil(() => feed.Find("Root/RectMask/Items").childCount > 0);
            Assert.True(feed.Find("Root").gameObject.activeSelf);
            Assert.True(View("ButtonsGroup/Messages/Marker").gameObject.activeSelf);

            ((IPointerClickHandler)feed.GetComponent<Newsfeed>()).OnPointerClick(new PointerEventData(null));
            var news = View("NewsWindow");
            Assert.True(news.Find("Screens/WeeklyEvent").gameObject.activeSelf);
            Assert.False(news.Find("Screens/RatingSystem").gameObject.activeSelf);
            // Opening the tab clears its unread marker.
            Assert.False(news.Find("Tabs/WeeklyEvent/Marker").gameObject.activeSelf);
            Assert.False(feed.Find("Root").gameObject.activeSelf);
        }

        [Fact]
        public void TheMenuCameraAndBackgroundFollowTheScreenShown()
        {
            var menuCamera = UnityEngine.Object.FindObjectOfType<MenuCamera>().transform;
            var worldCamera = menuCamera.Find("worldCam").GetComponent<Camera>();
            var background = GameObject.Find("BackCanvas").GetComponent<Background>();
            // Reads Background's private settings field by name, to map each background type to
            // its image.
            var images = ((BackSetting[])typeof(Background).GetField("settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(background))
                .ToDictionary(s => s.type, s => s.image);
            var blackRect = background.transform.Find("blackRect").GetComponent<Image>();

            // The characters' screen: the camera zooms in on the character, the background darkens.
            Press(View("ButtonsGroup"), "Characters");
            Wait(3f);
            // The characters' screen narrows the field of view to 30, and the main screen has 60.
            Assert.Equal(30f, worldCamera.fieldOfView, 0);
            Assert.InRange(blackRect.color.a, 0.3f, 0.5f);
            Assert.True(images[BackType.Character].color.a > 0.8f);

            // Back on the main screen: the camera looks at the character again, as it was.
            Press(View("Head"), "Content/IconReturn");
            Wait(3f);
            Assert.Equal(60f, worldCamera.fieldOfView, 0);
            var toCharacter = (menuCamera.Find("characterTransform").position - worldCamera.transform.position).normalized;
            // The camera points at the character to within 1 degree.
            Assert.True(Vector3.Angle(toCharacter, worldCamera.transform.forward) < 1f);
            Assert.False(blackRect.gameObject.activeSelf);

            // The shop hides the character: the background without him fades in, and back on the main screen out.
            Press(View("Head"), "Content/IconGold");
            Wait(3.5f);
            // Three and a half seconds is enough for the fade to finish, leaving the no-character
            // background fully opaque.
            Assert.Equal(1f, images[BackType.NoCharacter].color.a);
            Assert.False(images[BackType.Character].gameObject.activeSelf);
            Press(View("Head"), "Content/IconReturn");
            Wait(3f);
            Assert.True(images[BackType.Character].color.a > 0.8f);
        }
    }
}
