/*
 * Plays single-player matches through Match, with no network: a test builds a Match in a game
 * mode, sometimes adding named scene objects the mode looks up, steps frames with Run or RunUntil,
 * and checks the managers, the zone, fog of war or audibility. Each test ends with
 * AssertNoException, so an exception logged during any frame fails it even when the game kept
 * running. The using block disposes the Match, which unhooks its log handler and resets the engine
 * loop before the next test.
 */
using System.Linq;
using Client.Game;
using Client.Game.Zone;
using Client.MonoBehaviours;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;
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
                // Assert.All checks every manager and reports each one that is null.
                Assert.All(new object[] { game.AvatarManager, game.BotManager, game.AudibilityManager, game.HUD, game.VehicleManager, game.NotificationManager,
                    game.FogOfWarManager, game.LootManager, game.inputManager, game.CameraController, game.EffectManager, game.TransparentBuildingManager,
                    game.AirdropManager, game.ChestManager, game.consumablesManger, game.grenadeManager, game.mineManager, game.reflectionManager,
                    game.ZoneInfoProcessor, game.BalanceTestManager }, Assert.NotNull);
                // Four avatars with peer ids 0 to 3; sorting makes the check independent of the
                // list's order.
                Assert.Equal(new[] { 0, 1, 2, 3 }, game.AvatarManager.avatars.Select(a => a.peerId).OrderBy(p => p));
                Assert.True(match.Local.isLocalAvatar);

                // Two seconds in the default frames of 1/30 s, about 60 frames.
                match.Run(2f);
                Assert.Equal(AvatarController.State.Foot, match.Local.CurrentState);
                match.AssertNoException();
            }
        }

        [Fact]
        public void TheZoneShrinksByItsStepsAndHurtsABotOutsideIt()
        {
            // The sound test keeps the zone on; its centre is the map's centre (the origin), its first circle the map's half diagonal.
            using (var match = new Match(GameManager.GameMode.SoundTest, () =>
            {
                Match.Place("ShotBot1", new Vector3(-40f, 0f, 40f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, -40f));
                Match.Place("Spawn", new Vector3(60f, 0f, 0f)).transform.SetParent(new GameObject("PlayerSpawnPoints").transform);
                Match.Place("WayPoint", new Vector3(70f, 0f, 10f)).transform.SetParent(new GameObject("BotWayPoints").transform);
            }))
            {
                var game = match.Game;
                var zone = Settings.Instance.zoneSettings;
                // Match's World spans 200 m by 200 m, so half its diagonal is sqrt(80000) / 2,
                // about 141.42 m.
                var startRadius = Mathf.Sqrt(200f * 200f + 200f * 200f) * 0.5f;
                ZoneInfo Zone() => game.ZoneInfoProcessor.GetZoneInfo();

                // Stops one second before the freeze ends, in half-second frames, so the zone is
                // still in its first state.
                match.Run(zone.zoneFreezeTime - 1f, 0.5f);
                Assert.Equal(ZoneState.Blue, Zone().state);
                Assert.Equal(startRadius, Zone().curZone.radius, 3);
                game.BotManager.BotCount = 1;
                // The bot appears on a later frame; the wait also needs the freeze time to have
                // passed, within 30 s.
                match.RunUntil(() => game.BotManager.bots.Count == 1 && Time.timeSinceLevelLoad > zone.zoneFreezeTime, 30f, 0.5f);
                var bot = game.BotManager.bots[0].avatarController;
                Assert.Equal(ZoneState.BlueRedStatic, Zone().state);
                Assert.Equal(startRadius, Zone().curZone.radius, 3);
                Assert.Equal(zone.zoneSteps[1].radius, Zone().nextZone.radius);
                // A bot out of the circle loses the step's damage each second.
                bot.character.transform.position = new Vector3(startRadius + 30f, 0f, 0f);
                var health = bot.Health;
                // 1.1 s in 0.1 s frames takes in at least one damage tick.
                match.Run(1.1f, 0.1f);
                var damage = Mathf.CeilToInt(zone.zoneSteps[0].damage);
                // The loss must be a whole number of ticks of the step's damage rounded up: with
                // damage 2.5 a tick is 3, so 3 or 6 passes and 4 fails.
                Assert.True(health - bot.Health >= damage && (health - bot.Health) % damage == 0, "zone damage " + (health - bot.Health));

                // The circle starts shrinking once the freeze and the first step's static time are
                // over.
                var dynamicStart = zone.zoneFreezeTime + zone.zoneSteps[0].staticTime;
                match.RunUntil(() => Time.timeSinceLevelLoad >= dynamicStart + zone.zoneSteps[0].dynamicTime / 2f, 80f, 0.5f);
                // The share of the dynamic time gone; with a dynamicTime of 60 s and 30.25 s gone
                // it is about 0.504.
                var progress = (Time.timeSinceLevelLoad - dynamicStart) / zone.zoneSteps[0].dynamicTime;
                Assert.Equal(ZoneState.BlueRedDynamic, Zone().state);
                // The radius moves linearly from the start radius to step 1's radius by that
                // share, checked to two decimals.
                Assert.Equal(Mathf.Lerp(startRadius, zone.zoneSteps[1].radius, progress), Zone().curZone.radius, 2);
                // One second after the shrinking ends the zone is static again at step 1's radius,
                // with step 2's next.
                match.RunUntil(() => Time.timeSinceLevelLoad >= dynamicStart + zone.zoneSteps[0].dynamicTime + 1f, 20f, 0.5f);
                Assert.Equal(ZoneState.BlueRedStatic, Zone().state);
                Assert.Equal(zone.zoneSteps[1].radius, Zone().curZone.radius);
                Assert.Equal(zone.zoneSteps[2].radius, Zone().nextZone.radius);
                match.AssertNoException();
            }
        }
    

        private static BoxCollider Wall(Vector3 position)
        {
            // A collider alone, with no renderer: 10 m wide, 4 m high, 0.5 m thick.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = position;
            wall.size = new Vector3(10f, 4f, 0.5f);
            return wall;
        }

        [Fact]
        public void FogOfWarHidesAnAvatarBehindAWallAfterItsDelayAndShowsItInSight()
        {
            using (var match = new Match(GameManager.GameMode.BalanceTest, () =>
            {
                // Faces back toward the origin; the point checked below is where it stands.
                Match.Place("ShotBot1", new Vector3(0f, 0f, 10f), 180f);
                Match.Place("ShotBot2", new Vector3(40f, 0f, 0f));
                Match.Place("InactiveBot", new Vector3(-40f, 0f, 0f));
            }))
            {
                var fog = match.Game.FogOfWarManager;
                var avatar = match.Game.AvatarManager.GetAvatar(1);
                var behind = new Vector3(0f, 1f, 10f);
                match.Run(0.5f);
                Assert.True(fog.PointIsVisible(behind));
                Assert.True(avatar.Visible);

                var wall = Wall(new Vector3(0f, 1f, 5f));
                // A point's visibility changes at once, without a frame run; the avatar's Visible
                // waits out its delay.
                Assert.False(fog.PointIsVisible(behind));
                // A point on the player's side of the wall stays visible.
                Assert.True(fog.PointIsVisible(new Vector3(0f, 1f, 4f)));
                var settings = Settings.Instance.fagOfWarSettings;
                // Each avatar's delay lies within the fog settings' range.
                Assert.InRange(avatar.calculatedInvisibleDelayTime, settings.minInvisibleDelayTime, settings.maxInvisibleDelayTime);
                var hiddenFrom = Time.time;
                match.RunUntil(() => !avatar.Visible, 2f);
                // Hidden no sooner than the delay and within 2.5 frames of 1/30 s after it,
                // allowing for how frames fall.
                Assert.InRange(Time.time - hiddenFrom, avatar.calculatedInvisibleDelayTime, avatar.calculatedInvisibleDelayTime + 2.5f / 30f);

                // Object.Destroy takes effect at the end of a frame, so two frames run before the
                // checks.
                Object.Destroy(wall.gameObject);
                match.Run(2f / 30f);
                Assert.True(fog.PointIsVisible(behind));
                Assert.True(avatar.Visible);
                match.AssertNoException();
            }
        }

        [Fact]
        public void AHiddenAvatarsShotIsHeardWithinTheAudibilityDistance()
        {
            // The sound test: its first shot bot fires (away from the local player) while its Hit button is held.
            using (var match = new Match(GameManager.GameMode.SoundTest, () =>
            {
                Match.Place("ShotBot1", new Vector3(0f, 0f, 20f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, -40f));
                Wall(new Vector3(0f, 1f, 5f));
            }))
            {
                var canvas = GameObject.Find("SoundTestCanvas(Clone)").transform;
                var weapons = canvas.Find("WeaponDropdown").GetComponent<Dropdown>();
                // Picks the dropdown option named AssaultRifle; the Give button then hands that
                // weapon to the shooter.
                weapons.value = weapons.options.FindIndex(o => o.text == "AssaultRifle");
                canvas.Find("GiveWeaponButton").GetComponent<Button>().onClick.Invoke();
                var shooter = match.Game.AvatarManager.GetAvatar(1);
                var noises = match.Game.AudibilityManager.noises;
                var distance = Settings.Instance.audibilitySettings.shotNoiseDistance;
                // Waits until the wall hides the shooter, so its shot is only heard.
                match.RunUntil(() => !shooter.Visible, 2f);
                try
                {
                    CrossPlatformInputManager.SetButtonDown("Hit");
                    match.RunUntil(() => noises.Count > 0, 1f);
                    Assert.Equal(AudibilityManager.NoiseType.Shot, noises[0].type);
                    // The shooter lies along +z from the player, so the noise's angle is near 0.
                    Assert.InRange(Mathf.DeltaAngle(noises[0].angle, 0f), -1f, 1f);

                    // Moved 10 m beyond shotNoiseDistance along z, while it keeps firing.
                    shooter.character.transform.position = new Vector3(0f, 0f, distance + 10f);
                    // The noise must go within 3 s and stay gone for another second.
                    match.RunUntil(() => noises.Count == 0, 3f);
                    match.Run(1f);
                    Assert.Empty(noises);
                }
                finally
                {
                    // Released in finally, so a held Hit doesn't carry into later tests.
                    CrossPlatformInputManager.SetButtonUp("Hit");
                }
                match.AssertNoException();
            }
        }
    }
}
