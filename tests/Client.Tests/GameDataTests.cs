using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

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
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void InTheEditorKeyBInTheMenuLoadsTheBalanceTestWithItsAvatarsAndTheHudGoesBack()
        {
            string scene = null;
            UnityAction<Scene, LoadSceneMode> loaded = (s, mode) => scene = s.name;
            SceneManager.sceneLoaded += loaded;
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
                var end = Time.frameCount + 30;
                game.RunFramesUntil(() => Time.frameCount >= end);

                manager.HUD.settings.settingsButtonObject.GetComponent<Button>().onClick.Invoke();
                manager.HUD.canvas.transform.Find("Settings(Clone)/Window/MainMenuButton").GetComponent<Button>().onClick.Invoke();
                game.RunUntilMainMenu();
            }
            finally
            {
                Input.SetKey(KeyCode.B, false);
                Application.isEditor = false;
                SceneManager.sceneLoaded -= loaded;
            }
            Assert.Equal("MainMenu", scene);
        }
    }
}
