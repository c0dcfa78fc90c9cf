using System.Linq;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.UI;
using GameServer;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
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

        [Fact]
        public void HitsPutAPlayerOnHisKneesAndTheOthersKnifeFinishesHimWithTheLoseScreenForHim()
        {
            using (var remote = new RemotePlayer(game))
            {
                try
                {
                    var match = remote.PlayWithTheGame();
                    var local = match.AvatarManager.LocalAvatar;
                    var knee = Settings.Instance.kneeStateSettings;
                    game.RunUntilEasyModeEnds(match);
                    remote.StandAt(local.character.transform.position + Vector3.right, match);
                    remote.Hit(local.id, match.ItemManager.knifeItemId, local.MaxHealth - 10);
                    game.RunFramesUntil(() => local.Health == 10);
                    Assert.Equal(AvatarController.State.Foot, local.CurrentState);
                    remote.Hit(local.id, match.ItemManager.knifeItemId, 30);
                    game.RunFramesUntil(() => local.CurrentState == AvatarController.State.Knee);
                    Assert.True(local.HasKneeStateBuff);
                    Assert.InRange(local.Health, Mathf.Abs(knee.deathHealth), Mathf.Abs(knee.deathHealth) + knee.kneeStateMaxHealth - 1);

                    // The other's finishing with his knife plays in the game; at its end his finishing hit kills.
                    var killer = match.AvatarManager.GetAvatar(remote.PeerId);
                    remote.Finish(local.id, match);
                    game.RunFramesUntil(() => killer.CurrentState == AvatarController.State.Finishing);
                    game.RunFramesUntil(() => killer.CurrentState != AvatarController.State.Finishing);
                    remote.FinishingHit(local.id);
                    game.RunFramesUntil(() => match.HUD.matchFinishedScreen.IsVisible && remote.Network.MatchResultInfo != null);
                    Assert.Equal(AvatarController.State.Dead, local.CurrentState);
                    var screen = GameObject.Find("MatchFinishedScreenCanvas").transform;
                    Assert.Equal("2", screen.FindChildComponent<ITextMeshProUGUIAdapter>("Place").Text);
                    var killerName = match.Clients.First(p => p.peerId == remote.PeerId).name;
                    Assert.Equal(LocalizationManager.GetFormat("deathTypePlayer", killerName), screen.FindChildComponent<ITextMeshProUGUIAdapter>("Label1").Text);
                    Assert.Equal(1, remote.Network.MatchResultInfo.place);
                    Assert.Equal(1, remote.Network.MatchResultInfo.killsCount);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void TheFinishingButtonFinishesAKneelingEnemyWithTheKnifeAndTheFinisherWins()
        {
            using (var remote = new RemotePlayer(game))
            {
                try
                {
                    var match = remote.PlayWithTheGame();
                    var local = match.AvatarManager.LocalAvatar;
                    var enemy = match.AvatarManager.GetAvatar(remote.PeerId);
                    var at = local.character.transform.position + new Vector3(0f, 0f, 1.5f);
                    remote.StandAt(at, match);
                    // A hit of his (as his landed shot requests it) empties the enemy's health: the server's client state has him on his
                    // knees, as the enemy's game then shows him.
                    match.RequestHitPlayer(local.id, remote.PeerId, match.ItemManager.knifeItemId, enemy.MaxHealth, false);
                    game.RunFramesUntil(() => enemy.HasKneeStateBuff);
                    remote.StandAt(at, match, AvatarController.State.Knee);

                    // The HUD's finishing button over him: he finishes him with his knife.
                    Button finishing = null;
                    game.RunFramesUntil(() => (finishing = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name.Contains("FinishingButton") && b.gameObject.activeInHierarchy && b.interactable)) != null);
                    finishing.onClick.Invoke();
                    game.RunFramesUntil(() => local.CurrentState == AvatarController.State.Finishing);
                    game.RunFramesUntil(() => match.HUD.matchFinishedScreen.IsVisible && remote.Network.MatchResultInfo != null);
                    Assert.Equal(AvatarController.State.Dead, enemy.CurrentState);
                    var screen = GameObject.Find("MatchFinishedScreenCanvas").transform;
                    Assert.Equal("1", screen.FindChildComponent<ITextMeshProUGUIAdapter>("Place").Text);
                    Assert.Equal(LocalizationManager.GetLocalizedValue("victoryMessage1"), screen.FindChildComponent<ITextMeshProUGUIAdapter>("Label1").Text);
                    Assert.Equal(2, remote.Network.MatchResultInfo.place);
                    Assert.Equal(1, match.LocalClient.kills);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void ArmourPickedUpTakesTheNextHitAndTheMatchReportsOnlyTheHealthLostAsTakenDamage()
        {
            using (var remote = new RemotePlayer(game))
            {
                try
                {
                    var match = remote.PlayWithTheGame();
                    var local = match.AvatarManager.LocalAvatar;
                    game.RunUntilEasyModeEnds(match);
                    remote.Hit(local.id, match.ItemManager.knifeItemId, 20);
                    game.RunFramesUntil(() => local.Health == local.MaxHealth - 20);

                    // MediumArmor on the ground beside him: he picks it up, the server keeps its armour and the HUD's armour bar shows it.
                    var armor = (ArmorItemData)Settings.Instance.itemSettings.Items[match.ItemManager.MediumArmorItemId].data;
                    match.LootManager.SetItem(9000, match.ItemManager.MediumArmorItemId, Flat(local.character.transform.position) + Vector3.right * 1.5f);
                    game.RunFramesUntil(() => local.Armor == armor.armorAmount);
                    var bar = Object.FindObjectsOfType<Scrollbar>().Single(b => b.name == "ArmorProgressbar");
                    game.RunFramesUntil(() => bar.gameObject.activeSelf);
                    Assert.Equal(armor.armorAmount / (float)local.MaxArmor, bar.size);

                    // The next hit takes the armour (a shot without armour piercing), not the health.
                    remote.Hit(local.id, match.ItemManager.knifeItemId, 20);
                    game.RunFramesUntil(() => local.Armor == armor.armorAmount - 20);
                    Assert.Equal(local.MaxHealth - 20, local.Health);

                    // He leaves by the HUD's menu: the match's analytics count the health he lost.
                    System.Func<LobbyServer.AnalyticsRecord[]> reports = () => game.LobbyServer.AnalyticsEvents
                        .Where(e => e.name == "MatchFinished2" && e.profileId == game.Lobby.LocalProfile.id).ToArray();
                    var earlier = reports().Length;
                    Object.FindObjectsOfType<Button>().Single(b => b.name == "SettingsButton(Clone)").onClick.Invoke();
                    Object.FindObjectsOfType<Button>().Single(b => b.name == "MainMenuButton").onClick.Invoke();
                    game.RunFramesUntil(() => reports().Length > earlier);
                    Assert.Equal(20.0, System.Convert.ToDouble(reports().Last().parameters["takenDamage"]));
                    game.RunUntilMainMenu();
                }
                finally
                {
                    if (Main.CurrentState == Main.State.Game)
                        game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void ACrashAtSpeedLowersTheVehiclesHealthOnTheHud()
        {
            game.RealtimeOptions.MatchSize = Settings.Instance.totalPlayerCount;
            try
            {
                game.RunUntilMainMenu();
                MapButton.ZoneId = 1; // the player picks the map's first zone, beside the vehicle
                var match = game.PlayMatch();
                var local = match.AvatarManager.LocalAvatar;
                var vehicle = match.VehicleManager.vehicles.Values.Single();
                var settings = Settings.Instance.vehicleSettings;
                // He walks up to the vehicle (his input is the test's) and gets in by the HUD's vehicle button.
                match.disableInputManager = true;
                game.RunFramesUntil(() =>
                {
                    var toVehicle = Flat(vehicle.gameObject.transform.position - local.character.transform.position);
                    local.CalculateVelocityByInput(toVehicle.magnitude > 2.5f ? toVehicle.normalized : Vector3.zero, false);
                    return toVehicle.magnitude <= 2.5f;
                });
                match.HUD.canvas.transform.Find("VehicleButton").GetComponent<Button>().onClick.Invoke();
                Assert.Equal(local.id, vehicle.DriverId);

                // A crash at 10 m/s: the driver's game reports it, the server lowers the vehicle's health by the settings' collision damage.
                Match.Collide(vehicle.gameObject, new Vector3(0f, 0f, 10f));
                var health = settings.maxHealth - (int)(10f * settings.recievedCollisionDamage);
                game.RunFramesUntil(() => vehicle.health == health);
                var bar = (RectTransform)Object.FindObjectsOfType<Client.MonoBehaviours.ProgressBar.ProgressBarBehaviour>().Single(b => b.name == "CarHPProgressbar").transform.Find("Filler");
                game.RunFramesUntil(() => Mathf.Abs(bar.anchorMax.x - health / (float)settings.maxHealth) < 1e-4f);

                // Driven at 4 m/s onto a bot, it crushes the bot once a crush interval, by its speed squared.
                game.RunFramesUntil(() => match.BotManager.bots.Count == 1);
                match.BotManager.bots[0].aloneTimer = 0f; // (a bot alone for 10 s leaves the match; the vehicle reaches this one now)
                var bot = match.BotManager.bots[0].avatarController;
                var botHealth = bot.Health;
                vehicle.rigidBody.velocity = new Vector3(0f, 0f, 4f);
                game.RunFramesUntil(() =>
                {
                    vehicle.gameObject.transform.position = bot.character.transform.position;
                    return bot.Health != botHealth;
                });
                Assert.Equal(botHealth - (int)(16f * settings.crushDamageFactor), bot.Health);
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
