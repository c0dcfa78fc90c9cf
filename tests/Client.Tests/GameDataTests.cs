using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client.Game;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.MainMenu;
using Client.MainMenu.UI.CharacterCustomization;
using Client.MainMenu.UI.PassiveSkills;
using Client.Network.Lobby.Skills;
using GameServer;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Client.Tests.MainMenuTests;

namespace Client.Tests
{
    /// <summary>Jobs that rest on the game's data (Settings.json, Localization.json) and on the engine's editor flag, through the running game.</summary>
    [Collection("Game")]
    public sealed class GameDataTests
    {
        private readonly GameFixture game;

        public GameDataTests(GameFixture game)
        {
            this.game = game;
            game.RunUntilMainMenu();
        }

        private static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name; a wrong name makes GetField give null and
            // this line throw.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        // The guest's profile as the server stand-in keeps it.
        private PlayerProfile ServerProfile()
        {
            return game.LobbyServer.FindProfile(game.Lobby.LocalProfile.id);
        }

        // Gives the guest this much silver on the server, and the menu its profile.
        private void SetSilver(int silver)
        {
            ServerProfile().Silver = silver;
            game.Lobby.UpdateProfile();
            game.RunFramesUntil(() => game.Lobby.LocalProfile.silver == silver);
        }

        private static MainMenuManager Menu()
        {
            return Field<MainMenuManager>(Object.FindObjectOfType<Main>(), "mainMenuManager");
        }

        // Puts the guest at this level on the server (its experience the level's, the rewards up to it not taken), and gives the menu its profile.
        private void SetLevel(int level)
        {
            var profile = ServerProfile();
            // The experience is that of entry level - 1, so level 4 reads Levels[3]. The rewards
            // of levels 2 up to level are left to take, 2, 3 and 4 for level 4. The version goes
            // up by one, as the finally blocks also do when they restore a level.
            profile.LevelInfo = new ProfileLevelInfo
            {
                level = level, experience = Catalog.Levels[level - 1].expRequirement,
                availableLevelRewards = Enumerable.Range(2, level - 1).ToArray(), version = profile.LevelInfo.version + 1
            };
            game.Lobby.UpdateProfile();
            game.RunFramesUntil(() => game.Lobby.LocalProfile.levelInfo.level == level);
            RunFrames(2); // the menu takes the new level in its next update
        }

        // The HUD's settings button, then its main menu button.
        private void BackToTheMenuThroughTheHud(Game.GameManager manager)
        {
            // The settings button opens the settings window, and its main menu button leaves the
            // match; then the menu is waited for.
            manager.HUD.settings.settingsButtonObject.GetComponent<Button>().onClick.Invoke();
            manager.HUD.canvas.transform.Find("Settings(Clone)/Window/MainMenuButton").GetComponent<Button>().onClick.Invoke();
            game.RunUntilMainMenu();
        }

        private void RunFrames(int count)
        {
            // Counted from the current frame: RunFrames(10) waits until ten more frames have
            // passed.
            var end = Time.frameCount + count;
            game.RunFramesUntil(() => Time.frameCount >= end);
        }

        [Fact]
        public void AGuestBuysASkinForHisCharacterAtItsLevelWithSilverAndItIsPutOnNotWithoutSilver()
        {
            var profile = ServerProfile();
            var silver = profile.Silver;
            var level = profile.LevelInfo;
            var character = game.Lobby.LocalProfile.curCharacterType;
            var window = View("CustomizationWindow");
            var content = window.Find("Items/Viewport/Content");
            // The menu's Characters button, the character, its skins, and the cell of the skin for sale.
            System.Func<bool, ItemData> selectSkin = onSale =>
            {
                Press(View("ButtonsGroup"), "Characters");
                Press(window, "Characters/" + character);
                Press(window, "Categories/" + ItemType.Skin);
                // onSale true picks the first skin that is not default, and false the first
                // default one. The cells named Item(Clone) are taken to be in the same order as
                // the items.
                var index = Enumerable.Range(0, CustomizationItemsInfo.GetCount(character, ItemType.Skin))
                    .First(i => CustomizationItemsInfo.GetItem(character, ItemType.Skin, i).isDefault != onSale);
                var cells = Enumerable.Range(0, content.childCount).Select(content.GetChild).Where(c => c.name == "Item(Clone)").ToArray();
                cells[index].GetComponent<Button>().onClick.Invoke();
                return CustomizationItemsInfo.GetItem(character, ItemType.Skin, index);
            };
            try
            {
                var skin = selectSkin(true);
                // One level short, the equip button is hidden; at the skin's required level it
                // shows.
                SetLevel(skin.requiredLevel - 1);
                Assert.False(window.Find("EquipButton").gameObject.activeSelf);
                SetLevel(skin.requiredLevel);
                Assert.True(window.Find("EquipButton").gameObject.activeSelf);
                var price = game.Lobby.VirtualGoodsInfo.GetVirtualGoodInfo(skin.name).softCurrencyCost;
                Assert.True(price > 0);

                // Too little silver: the shop opens and nothing is bought.
                SetSilver(price - 1);
                // One silver short, equip opens the shop instead. Ten frames then pass, after
                // which the server profile must still not own the skin.
                Press(window, "EquipButton");
                Assert.True(Menu().shop.IsVisible);
                RunFrames(10);
                Assert.Equal(0, profile.Possession(skin.name));
                Assert.Equal(price - 1, profile.Silver);
                Press(View("Head"), "Content/IconReturn");

                // Enough silver: bought for its price and put on the character.
                SetSilver(price);
                selectSkin(true);
                Press(window, "EquipButton");
                game.RunFramesUntil(() => game.Lobby.LocalProfile.customizationInfo.GetItem(character, ItemType.Skin).name == skin.name);
                Assert.Equal(skin.name, profile.Customization[(int)character][(int)ItemType.Skin]);
                Assert.Equal(1, profile.Possession(skin.name));
                // Bought at exactly its price, so the silver is now 0.
                Assert.Equal(0, profile.Silver);

                // Back to the character's base skin.
                var baseSkin = selectSkin(false);
                Press(window, "EquipButton");
                game.RunFramesUntil(() => game.Lobby.LocalProfile.customizationInfo.GetItem(character, ItemType.Skin).name == baseSkin.name);
                Press(View("Head"), "Content/IconReturn");
            }
            finally
            {
                // The saved level info is put back with a version one past the current one, then
                // the silver.
                level.version = profile.LevelInfo.version + 1;
                profile.LevelInfo = level;
                SetSilver(silver);
            }
        }

        [Fact]
        public void AGuestBuysPassiveSkillsIntoSlotsWithSilverOpensTheShopWithoutAndUnequipsAndEquipsAgain()
        {
            var view = Object.FindObjectOfType<PassiveSkillSetView>();
            var slots = Field<SkillSlot[]>(view, "skillSlots");
            var inventory = Field<PassiveSkillsInventory>(view, "inventoryView");
            var profile = ServerProfile();
            var silver = profile.Silver;
            var set = game.Lobby.LocalProfile.passiveSkillSet;
            // Waits for the panel to show the current skill set before reading it.
            game.RunFramesUntil(() => view.SkillSetVersion == set.Version);
            // The first slot's cost stands for all three: 3 × cost - 1 buys two and leaves one
            // short for the third.
            var cost = slots[0].CurrentSkill.cost;
            try
            {
                SetSilver(3 * cost - 1);

                // An empty slot shows a skill not owned; pressing it opens the inventory, whose buy button buys that skill into the slot.
                Skill[] bought = new Skill[2];
                for (var slot = 0; slot < 2; slot++)
                {
                    var skill = bought[slot] = slots[slot].CurrentSkill;
                    Assert.Equal(0, skill.count);
                    // The inventory is closed first, so its being open afterwards shows that the
                    // slot's press opened it.
                    Press(inventory.transform, "closeButton");
                    slots[slot].GetComponent<Button>().onClick.Invoke();
                    Assert.True(inventory.gameObject.activeSelf);
                    Press(InventorySlot(inventory, skill), "buyBtn");
                    game.RunFramesUntil(() => set.GetSkill(slot) == skill && view.SkillSetVersion == set.Version);
                    Assert.Equal(skill.Code, profile.PassiveSkills.GetSkill(slot)?.Code);
                    Assert.Equal(1, profile.Skills[skill.Code].count);
                    // The silver after each buy: with a cost of 100, 299 becomes 199, then 99.
                    Assert.Equal((2 - slot) * cost - 1, profile.Silver);
                }

                // Too little silver for the third: the shop opens and nothing is bought.
                var third = slots[2].CurrentSkill;
                // The third slot opens the inventory on its skill; the buy, one silver short,
                // opens the shop and closes the inventory.
                slots[2].GetComponent<Button>().onClick.Invoke();
                Press(InventorySlot(inventory, third), "buyBtn");
                Assert.True(Menu().shop.IsVisible);
                Assert.False(inventory.gameObject.activeSelf);
                RunFrames(10);
                Assert.Null(profile.PassiveSkills.GetSkill(2));
                Assert.Equal(0, profile.Skills[third.Code].count);
                Assert.Equal(cost - 1, profile.Silver);
                Press(View("Head"), "Content/IconReturn");
                Assert.False(Menu().shop.IsVisible);

                // From the panel's inventory: unequip the first, equip it again (into the first free slot), then unequip both.
                Press(view.transform, "shopButton");
                // The panel's shop button opens the inventory, where the first bought skill is
                // unequipped.
                Press(InventorySlot(inventory, bought[0]), "unselectBtn");
                game.RunFramesUntil(() => set.GetSkill(0) == null);
                Assert.Null(profile.PassiveSkills.GetSkill(0));
                Press(InventorySlot(inventory, bought[0]), "selectBtn");
                game.RunFramesUntil(() => set.GetSkill(0) == bought[0]);
                Assert.Equal(bought[0].Code, profile.PassiveSkills.GetSkill(0)?.Code);
                foreach (var skill in bought)
                    Press(InventorySlot(inventory, skill), "unselectBtn");
                // Every slot is empty, on the client's set and, as checked next, on the server.
                game.RunFramesUntil(() => set.EmptySlotsCount == set.SlotsCount && view.SkillSetVersion == set.Version);
                Assert.All(profile.PassiveSkills.GetSkills(), Assert.Null);
                Press(inventory.transform, "closeButton");
            }
            finally
            {
                SetSilver(silver);
            }
        }

        // The inventory's entry for a skill.
        private static Transform InventorySlot(PassiveSkillsInventory inventory, Skill skill)
        {
            // Single throws unless exactly one entry's slot shows this skill.
            return Field<List<InventorySkillSlot>>(inventory, "skills").Single(s => Field<SkillSlot>(s, "skillSlot").CurrentSkill == skill).transform;
        }

        [Fact]
        public void TheMenusScreensAndAMatchReachedByPlayFindEveryTextTheyLookUp()
        {
            var missing = new List<string>();
            // Collects only the missing-text messages logged while the menus and the match run;
            // the handler is removed in finally, before the assert.
            Application.LogCallback record = (message, stackTrace, type) =>
            {
                if (message.StartsWith("Localized text not found"))
                    missing.Add(message);
            };
            var profile = ServerProfile();
            var silver = profile.Silver;
            var level = profile.LevelInfo;
            Application.logMessageReceived += record;
            try
            {
                // The levels map's rewards (currencies, the rating's and the weekly event's access) and where they lead.
                SetLevel(4);
                // At level 4 the rewards of levels 2 to 4 are open. This presses the level block,
                // a reward's button, then the reward view's continue.
                System.Action<int> takeLevelReward = reward =>
                {
                    Press(View("Head"), "Content/LevelBlock");
                    Press(View("LevelsMapWindow"), "ScrollView/Viewport/Content/Level" + reward + "/GetRewardButton");
                    Press(View("RewardView"), "ContinueButton");
                };
                takeLevelReward(2);
                // Level 2's reward leads to the rating window and level 4's to the weekly event's
                // tournaments, which is waited for over frames.
                Assert.True(Field<MainMenu.UI.Rating.RatingWindow>(Menu(), "ratingWindow").IsVisible);
                Press(View("Head"), "Content/IconReturn");
                takeLevelReward(4);
                game.RunFramesUntil(() => Field<MainMenu.UI.WeeklyEvent.TournamentsView>(Menu(), "tournamentView").IsVisible);
                Press(View("Head"), "Content/IconReturn");

                // The shop's chests.
                Press(View("Head"), "Content/IconSilver");
                Press(View("Shop"), "FrameHead/BoosterPacksButton");
                var products = View("Shop").Find("FrameBody/Scroll View/Viewport/Content");
                // The test waits for the shop's goods to hold a Chest entry before pressing the
                // chest products.
                game.RunFramesUntil(() => Field<Dictionary<string, Network.Lobby.VirtualGood[]>>(Menu().shop, "virtualGoods").ContainsKey("Chest"));
                foreach (var chest in new[] { "Common", "Rare", "Epic" })
                    Press(products, chest);
                Press(View("Head"), "Content/IconReturn");

                // Every character's skins, the news and the settings.
                var window = View("CustomizationWindow");
                Press(View("ButtonsGroup"), "Characters");
                foreach (CharacterType character in System.Enum.GetValues(typeof(CharacterType)))
                {
                    Press(window, "Characters/" + character);
                    var content = window.Find("Items/Viewport/Content");
                    // Only active cells are pressed, in every character's skin list.
                    foreach (var cell in Enumerable.Range(0, content.childCount).Select(content.GetChild).Where(c => c.name == "Item(Clone)" && c.gameObject.activeSelf))
                        cell.GetComponent<Button>().onClick.Invoke();
                }
                Press(View("Head"), "Content/IconReturn");
                Press(View("ButtonsGroup"), "Messages");
                Press(View("Head"), "Content/IconReturn");
                Press(View("Head"), "Content/IconSettings");
                RunFrames(10);

                // A match reached by Play.
                var screen = Object.FindObjectOfType<MainMenu.UI.MatchSearchingScreen>().transform;
                Press(screen, "openScreenButton");
                Press(screen, "startSearchingButton");
                // The match runs sixty frames after its manager is ready, then the HUD leads back
                // to the menu.
                game.RunFramesUntil(() => Main.CurrentState == Main.State.Game);
                var manager = Field<Game.MultiplayerGameManager>(Object.FindObjectOfType<Main>(), "gameManager");
                game.RunFramesUntil(() => manager.IsReady);
                RunFrames(60);
                BackToTheMenuThroughTheHud(manager);
            }
            finally
            {
                Application.logMessageReceived -= record;
                level.version = profile.LevelInfo.version + 1;
                profile.LevelInfo = level;
                SetSilver(silver);
            }
            // Checked after the finally, so the profile is restored whether or not texts were
            // missing; repeated messages are shown once.
            Assert.True(missing.Count == 0, string.Join("\n", missing.Distinct()));
        }

        [Fact]
        public void InTheEditorKeyBInTheMenuLoadsTheBalanceTestWithItsAvatarsAndTheHudGoesBack()
        {
            string scene = null;
            // Holds the name of the last scene loaded: the balance test at first, the main menu
            // after going back.
            UnityAction<Scene, LoadSceneMode> loaded = (s, mode) => scene = s.name;
            SceneManager.sceneLoaded += loaded;
            // The editor flag is turned on for this test and off again in finally.
            Application.isEditor = true;
            try
            {
                Input.SetKey(KeyCode.B, true);
                game.RunFramesUntil(() => Main.CurrentState == Main.State.Game);
                Input.SetKey(KeyCode.B, false);
                Assert.Equal("BalanceTest", scene);
                var manager = Field<Game.SinglePlayerGameManger>(Object.FindObjectOfType<Main>(), "gameManager");
                Assert.Equal(Game.GameManager.GameMode.BalanceTest, manager.gameMode);
                Assert.NotNull(manager.AvatarManager.LocalAvatar);
                Assert.Equal(4, manager.AvatarManager.avatars.Count); // the player, the two shot bots and the inactive bot
                RunFrames(30);

                BackToTheMenuThroughTheHud(manager);
            }
            finally
            {
                Input.SetKey(KeyCode.B, false);
                Application.isEditor = false;
                SceneManager.sceneLoaded -= loaded;
            }
            // scene is read after the finally, when the main menu is the last scene loaded.
            Assert.Equal("MainMenu", scene);
        }
    }
}
