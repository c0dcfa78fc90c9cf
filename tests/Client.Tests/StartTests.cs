using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>The start: the start object brings the game to the main menu signed in; Play there gets it matched and into the match.</summary>
    [Collection("Game")]
    public sealed class StartTests
    {
        private readonly GameFixture game;

        public StartTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void StartObjectBringsTheGameToTheMainMenuSignedInAsAGuestAndPlayLoadsTheMatch()
        {
            game.RunUntilMainMenu();
            Assert.False(string.IsNullOrEmpty(game.Lobby.LocalProfile.id));
            Assert.Contains(DevToDev.Analytics.Events, e => e.Name == "StartMainMenuLoading");

            var screen = Object.FindObjectOfType<MainMenu.UI.MatchSearchingScreen>().transform;
            screen.Find("openScreenButton").GetComponent<Button>().onClick.Invoke();
            screen.Find("startSearchingButton").GetComponent<Button>().onClick.Invoke();
            game.RunFramesUntil(() => Main.CurrentState == Main.State.Game);
            var manager = (Game.MultiplayerGameManager)typeof(Main).GetField("gameManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Object.FindObjectOfType<Main>());
            game.RunFramesUntil(() => manager.IsReady);

            Main.LoadMainMenu();
            game.RunUntilMainMenu();
        }
    }
}
