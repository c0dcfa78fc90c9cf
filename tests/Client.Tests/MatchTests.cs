using System.Linq;
using Client.Game;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    /// <summary>The match's managers, its zone, and what the local player sees and hears.</summary>
    public sealed class MatchTests
    {
        [Fact]
        public void LoadingABalanceTestCreatesTheManagersAndItsAvatars()
        {
            using (var match = new Match(GameManager.GameMode.BalanceTest))
            {
                var game = match.Game;
                Assert.NotNull(game.World);
                Assert.All(new object[] { game.AvatarManager, game.BotManager, game.AudibilityManager, game.HUD, game.VehicleManager, game.NotificationManager,
                    game.FogOfWarManager, game.LootManager, game.inputManager, game.CameraController, game.EffectManager, game.TransparentBuildingManager,
                    game.AirdropManager, game.ChestManager, game.consumablesManger, game.grenadeManager, game.mineManager, game.reflectionManager,
                    game.ZoneInfoProcessor, game.BalanceTestManager }, Assert.NotNull);
                Assert.Equal(new[] { 0, 1, 2, 3 }, game.AvatarManager.avatars.Select(a => a.peerId).OrderBy(p => p));
                Assert.True(match.Local.isLocalAvatar);

                match.Run(2f);
                Assert.Equal(AvatarController.State.Foot, match.Local.CurrentState);
                match.AssertNoException();
            }
        }
    }
}
