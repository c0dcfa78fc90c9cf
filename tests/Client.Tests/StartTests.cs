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
            // A guest sign-in still gives a non-empty profile id.
            Assert.False(string.IsNullOrEmpty(game.Lobby.LocalProfile.id));
            Assert.Contains(DevToDev.Analytics.Events, e => e.Name == "StartMainMenuLoading");
            game.PlayMatch();
            game.LeaveMatch();
        }
    }
}
