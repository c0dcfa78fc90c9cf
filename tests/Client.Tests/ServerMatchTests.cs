using System.Linq;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using Random = UnityEngine.Random;
using Xunit;

namespace Client.Tests
{
    /// <summary>What the realtime server decides in a match reached by Play: bots, knees and finishing, armour, vehicle damage, the result.</summary>
    [Collection("Game")]
    public sealed class ServerMatchTests
    {
        private readonly GameFixture game;

        public ServerMatchTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void BotsFillTheMatchAttackTheLocalPlayerAndOneShotDeadByHimCountsAKill()
        {
            // A match of the game's size with the local player alone in it: the server gives him the bots of the other places.
            game.RealtimeOptions.MatchSize = Settings.Instance.totalPlayerCount;
            try
            {
                game.RunUntilMainMenu();
                Random.InitState(4); // the bots' choices (spawn point, strategy) repeat
                var match = game.PlayMatch();
                var local = match.AvatarManager.LocalAvatar;
                var bots = match.BotManager.bots;
                game.RunFramesUntil(() => bots.Count == 1);
                Assert.Equal(Settings.Instance.totalPlayerCount - 1, match.BotManager.BotCount);
                var bot = bots[0].avatarController;
                var spawn = bot.character.transform.position;
                // Armed as the bots spawned later in a match are (the bot's knife hits on an animation event, which the stand-in does not
                // raise); the player holds a rifle. His input is the test's: he walks up to the bot with his back to it.
                Arm(bot, match.ItemManager.uziItemId);
                Arm(local, match.ItemManager.assaultRifleItemId);
                match.disableInputManager = true;
                game.RunFramesUntil(() =>
                {
                    var toBot = Flat(bot.character.transform.position - local.character.transform.position);
                    local.WishDirection = -toBot.normalized;
                    local.CalculateVelocityByInput(toBot.magnitude > 8f ? toBot.normalized : Vector3.zero, false);
                    return local.Health < local.MaxHealth;
                });
                Assert.Equal(local.id, bots[0].targetId);
                Assert.NotEqual(spawn, bot.character.transform.position);

                // He turns and shoots it dead: the bot's death goes to the server, whose death log and client state count his kill.
                local.Buttons = Buttons.Fire;
                game.RunFramesUntil(() =>
                {
                    var aim = Flat(bot.character.transform.position - local.character.transform.position);
                    local.WishDirection = local.ShotDirection = aim.normalized;
                    local.CalculateVelocityByInput(aim.magnitude > 12f ? aim.normalized : Vector3.zero, false);
                    return bot.CurrentState == AvatarController.State.Dead;
                });
                game.RunFramesUntil(() => match.LocalClient.kills == 1);
                Assert.False(bot.character.gameObject.activeSelf);
            }
            finally
            {
                game.RealtimeOptions.MatchSize = 0;
                game.LeaveMatch();
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        private static void Arm(AvatarController avatar, int weapon)
        {
            avatar.Inventory[weapon] = 5;
            avatar.Equipment.EquipItem(weapon);
            avatar.CalculateAttributes();
            avatar.ResetWeapon();
        }
    }
}
