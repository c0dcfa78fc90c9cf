/*
 * Plays a networked match from the local player's side: each test starts it with a RemotePlayer
 * through PlayWithTheGame and calls LeaveMatch in a finally, so the shared GameFixture is back out
 * of the match for the next test. A test sets handlers on the remote player's network to catch the
 * packets the game sends, feeds the game input (the cross-platform axis, the HUD joystick's
 * pointer calls) or packets built with PacketTemplates, and runs frames until a condition holds.
 * Small helpers read HUD labels by their object names and reach GameAudioManager's private sound
 * pools by reflection. Being in the "Game" collection, its tests run one at a time with the others
 * that share the fixture.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.MonoBehaviours.UI;
using Client.Network.Game;
using Client.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;
using Xunit;

namespace Client.Tests
{
    /// <summary>The networked match as its player sees it: moving, the HUD, the kill feed and the death camera, an explosion.</summary>
    [Collection("Game")]
    public sealed class MatchHudTests
    {
        /// <summary>
        /// Holds the one running game and its servers for all tests of the collection, so every
        /// test must leave the match it started.
        /// </summary>
        private readonly GameFixture game;

        /// <summary>
        /// xUnit passes in the collection's fixture through the constructor.
        /// </summary>
        public MatchHudTests(GameFixture game)
        {
            this.game = game;
        }

        // The position and velocity of an avatar on foot in an AvatarState packet, as MultiplayerGameManager writes it.
        private static (Vector3 position, Vector3 velocity) ReadFootState(IIncomingPacket packet, MultiplayerGameManager match)
        {
            // A packet is read in order, so the float and three ints written before the position
            // are read and dropped; skipping more or fewer would read other bytes as the position.
            packet.ReadFloat();
            packet.ReadInt();
            packet.ReadInt();
            packet.ReadInt();
            // The position goes through ReadWorldPosition with the match's MapOffset, so it can be
            // compared with the avatar's transform; the velocity follows as a plain vector.
            return (PacketTemplates.ReadWorldPosition(packet, match.MapOffset), packet.ReadVector3());
        }

        /// <summary>
        /// Transform.Find returns null for a name it doesn't find, so a label renamed in the HUD
        /// prefab fails here with a null reference.
        /// </summary>
        private static ITextMeshProUGUIAdapter Label(MultiplayerGameManager match, string name)
        {
            return match.HUD.canvas.transform.Find(name).GetComponent<ITextMeshProUGUIAdapter>();
        }

        // GameAudioManager's pool of the sounds of one kind.
        private static T Sound<T>(MultiplayerGameManager match, string pool)
        {
            // GetField gives null for a wrong field name, which then fails with a null reference;
            // a wrong T fails the cast.
            return (T)typeof(GameAudioManager).GetField(pool, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(match.GameAudioManager);
        }

        [Fact]
        public void TheMoveJoystickWalksTheAvatarTheWayTheCameraLooksTheCameraFollowsAndTheStateIsSent()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var local = match.AvatarManager.LocalAvatar;
                    var camera = match.CameraController;
                    (Vector3 position, Vector3 velocity)? sent = null;
                    // Each AvatarState overwrites the last, so the checks below see the latest
                    // state sent before the wait ended.
                    remote.Network.SetHandler(PacketKind.AvatarState, packet => sent = ReadFootState(packet, match));

                    // The look axis turns the camera (until it comes to rest); the joystick pushed up walks the avatar the way the camera looks.
                    var rotation = camera.CameraRotationDeg;
                    CrossPlatformInputManager.SetAxis("Horizontal", 1f);
                    // DeltaAngle keeps the difference within -180..180, so a turn across 0/360
                    // degrees is measured as the small turn it is.
                    game.RunFramesUntil(() => Mathf.Abs(Mathf.DeltaAngle(rotation, camera.CameraRotationDeg)) > 30f);
                    CrossPlatformInputManager.SetAxis("Horizontal", 0f);
                    // Starts as NaN so the first check, NaN minus a number compared with 1e-3, is
                    // false and can't end the wait at once.
                    var turning = float.NaN;
                    // The rotation is read, subtracted and then stored for the next frame, so the
                    // wait ends when two frames differ by less than 0.001 degree; for example 40.5
                    // then 40.5003 gives 0.0003 and stops.
                    game.RunFramesUntil(() => Mathf.Abs(turning - (turning = camera.CameraRotationDeg)) < 1e-3f);
                    var joystick = match.HUD.moveJoystick;
                    var start = local.character.transform.position;
                    // Press at (100, 100) and drag to (100, 200): straight up on the screen, 100
                    // pixels.
                    joystick.OnPointerDown(new PointerEventData(EventSystem.current) { position = new Vector2(100f, 100f) });
                    joystick.OnDrag(new PointerEventData(EventSystem.current) { position = new Vector2(100f, 200f), dragging = true });
                    // Needs both 2 m of walking and a sent state that is moving, so the velocity
                    // checked below comes from the walk.
                    game.RunFramesUntil(() => (local.character.transform.position - start).magnitude > 2f && sent.Value.velocity != Vector3.zero);
                    var walked = local.character.transform.position - start;
                    // Only the horizontal part of the walk is compared, within 0.1 degree of the
                    // camera's horizontal direction.
                    Assert.InRange(Vector3.Angle(camera.DirectionHorizontal, new Vector3(walked.x, 0f, walked.z)), 0f, 0.1f);
                    // Equal compares the vectors exactly: the rig stands on the avatar with no lag
                    // behind it.
                    Assert.Equal(local.character.transform.position, camera.transform.position);
                    Assert.InRange(Vector3.Angle(camera.DirectionHorizontal, sent.Value.velocity), 0f, 0.1f);

                    // Let go: the avatar stops, and the state sent then puts it where it stands.
                    joystick.OnPointerUp(new PointerEventData(EventSystem.current));
                    // Waits for the first state with zero velocity, the one sent once the avatar
                    // has stopped.
                    game.RunFramesUntil(() => sent.Value.velocity == Vector3.zero);
                    // That state's position must be within 1 mm of where the avatar stands.
                    Assert.InRange((sent.Value.position - local.character.transform.position).magnitude, 0f, 1e-3f);
                    Assert.Equal(local.character.transform.position, camera.transform.position);
                }
                finally
                {
                    // The axis is global input; setting it back in finally keeps a failed run from
                    // turning the camera in later tests.
                    CrossPlatformInputManager.SetAxis("Horizontal", 0f);
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void TheHudShowsThePlayersLeftTheHealthAfterAHitAndTheDisconnectWindowWhenTheConnectionDrops()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var local = match.AvatarManager.LocalAvatar;
                    // Two players are left: the local one and the remote one.
                    game.RunFramesUntil(() => Label(match, "PlayersLeftLabel(Clone)").Text == "2");

                    // Sends, as the remote player's game would, a hit of 30 with the pistol on the
                    // local player.
                    PacketTemplates.SendHitPacket(remote.Network, remote.PeerId, local.peerId, match.ItemManager.pistolItemId, 30, false);
                    game.RunFramesUntil(() => match.HUD.playerHPProgressBar.size < 1f);
                    // The bar shows health as a fraction of the maximum: with MaxHealth 100, 30
                    // off leaves 0.7; compared to three decimal places.
                    Assert.Equal((local.MaxHealth - 30f) / local.MaxHealth, match.HUD.playerHPProgressBar.size, 3);

                    // The realtime connection drops: the window waits for it, then (after 15 s, run in frames of half a second)
                    // offers the way back to the menu.
                    // (The client analytics keep no more than 128 events a 30 s, so the count is the lobby's.)
                    var window = match.HUD.canvas.transform.Find("ConnectionWindow");
                    // The count before the drop, so the wait below looks for exactly one more.
                    var shown = game.LobbyServer.AnalyticsEvents.Count(e => e.name == "DisconnectWindowShow");
                    // The realtime server cuts the local profile's connection.
                    game.RealtimeServer.Drop(game.Lobby.LocalProfile.id);
                    game.RunFramesUntil(() => window.GetComponent<CanvasGroup>().alpha == 1f);
                    Assert.Equal("Waiting for connection...", window.Find("ConnectionText").GetComponent<ITextMeshProUGUIAdapter>().Text);
                    // While it waits for the connection, the window offers no button.
                    Assert.False(window.Find("Button").gameObject.activeSelf);
                    game.RunFramesUntil(() => game.LobbyServer.AnalyticsEvents.Count(e => e.name == "DisconnectWindowShow") == shown + 1);
                    // The button shows only after the wait has run out, and then the text changes.
                    game.RunFramesUntil(() => window.Find("Button").gameObject.activeSelf, 0.5f);
                    Assert.Equal("You are disconnected", window.Find("ConnectionText").GetComponent<ITextMeshProUGUIAdapter>().Text);
                    // Invoking onClick runs the button's listeners without a pointer event.
                    window.Find("Button").GetComponent<Button>().onClick.Invoke();
                    game.RunUntilMainMenu();
                }
                finally
                {
                    // The button may already have left the match, so LeaveMatch runs only while
                    // Main is still in the Game state.
                    if (Main.CurrentState == Main.State.Game)
                        game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void KillingAPlayerShowsTheKillMessageAndDyingTurnsOnTheDeathCamera()
        {
            using (var victim = new RemotePlayer(game))
            using (var killer = new RemotePlayer(game))
            {
                // Passing the killer brings the second remote player into the same match.
                var match = victim.PlayWithTheGame(killer);
                try
                {
                    var local = match.AvatarManager.LocalAvatar;
                    var enemy = match.AvatarManager.GetAvatar(victim.PeerId);
                    // The kill message uses the name from the match's player list, looked up by
                    // the victim's peer id.
                    var name = match.gameNetwork.MatchPlayers.First(p => p.peerId == victim.PeerId).name;

                    // The enemy's death sound where it falls, then the kill message naming it, and the kills counter (a hit that empties
                    // his health puts him on his knees, the next one kills him).
                    match.RequestHitPlayer(local.id, victim.PeerId, match.ItemManager.knifeItemId, 1000, false);
                    // The same hit twice: the first leaves the enemy on his knees, the second
                    // kills him.
                    match.RequestHitPlayer(local.id, victim.PeerId, match.ItemManager.knifeItemId, 1000, false);
                    // Enemy death sounds are pooled per character type, several sources each; the
                    // enemy's type picks its pool.
                    var enemyDeath = Sound<Dictionary<CharacterType, AudioSource[]>>(match, "enemyDeathAudioSources")[enemy.CharacterType];
                    game.RunFramesUntil(() => enemyDeath.Any(s => s.isPlaying));
                    // Single also proves exactly one source of the pool plays, and it must sit
                    // where the enemy fell.
                    Assert.Equal(enemy.character.transform.position, enemyDeath.Single(s => s.isPlaying).transform.position);
                    Canvas message = null;
                    // The kill message is a canvas of its own, found among all canvases by its
                    // prefab's clone name.
                    game.RunFramesUntil(() => (message = Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.name == "KillCanvas(Clone)")) != null);
                    Assert.Equal("You killed " + name, message.transform.Find("Message").GetComponent<ITextMeshProUGUIAdapter>().Text);
                    Assert.Equal(AvatarController.State.Dead, enemy.CurrentState);
                    // The counter is padded: one kill reads "  1", with two leading spaces.
                    game.RunFramesUntil(() => Label(match, "KillsCounterLabel(Clone)").Text == "  1");

                    // Killed: the player's own death sound, then the death camera closes in on where he fell, the HUD fading out.
                    Assert.Equal(CameraController.Mode.Default, match.CameraController.CameraMode);
                    // The local player is now the target, so the two hits come as packets from the
                    // killer's network.
                    PacketTemplates.SendHitPacket(killer.Network, killer.PeerId, local.peerId, match.ItemManager.assaultRifleItemId, 1000, false);
                    PacketTemplates.SendHitPacket(killer.Network, killer.PeerId, local.peerId, match.ItemManager.assaultRifleItemId, 1000, false);
                    // The local player's death has one source per character type, not an array.
                    var localDeath = Sound<Dictionary<CharacterType, AudioSource>>(match, "localPlayerDeathAudioSources")[local.CharacterType];
                    game.RunFramesUntil(() => localDeath.isPlaying);
                    game.RunFramesUntil(() => match.CameraController.CameraMode == CameraController.Mode.DeathCamera && match.HUD.canvasGroup.alpha == 0f);
                    Assert.Equal(AvatarController.State.Dead, local.CurrentState);
                    var offset = Settings.Instance.cameraSettings.mainCamOffset;
                    // Waits until the death camera has moved the camera's local z past its normal
                    // offset.
                    game.RunFramesUntil(() => match.CameraController.camera.transform.localPosition.z > offset.z);
                    // The range runs from the normal offset to that offset times
                    // deathCamHeightMultiplier.
                    Assert.InRange(match.CameraController.camera.transform.localPosition.z, offset.z, offset.z * Settings.Instance.cameraSettings.deathCamHeightMultiplier);
                    // The rig stays on the dead player's body.
                    Assert.Equal(local.character.transform.position, match.CameraController.transform.position);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void AGrenadeExplodingOutOfSightShowsItsExplosionShakesTheCameraAndIsHeard()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var local = match.AvatarManager.LocalAvatar.character.transform.position;
                    // The thrower stands 6 m along x from the local player.
                    var thrower = local + new Vector3(6f, 0f, 0f);
                    remote.StandAt(thrower, match);
                    var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                    // The wall is 10 m wide along x, 4 m high and 0.5 m thick, centred 4 m along
                    // -z at 1 m up, between the player and the target 8 m along -z.
                    wall.transform.position = local + new Vector3(0f, 1f, -4f);
                    wall.size = new Vector3(10f, 4f, 0.5f);

                    // The grenade as a remote player's game sends it: thrown from where it stands to behind the wall, toward the camera.
                    var grenade = match.ItemManager.GrenadeItemId;
                    var target = local + new Vector3(0f, 0f, -8f);
                    // Direction and distance come from target minus thrower: the offset (-6, 0,
                    // -8) gives distance 10 and direction (-0.6, 0, -0.8).
                    var trajectory = BotManager.CalculatePorabolicTrajectory(thrower, (target - thrower).normalized, (target - thrower).magnitude);
                    var packet = remote.Network.CreatePacket(PacketKind.Grenade, PacketDeliveryIntent.Reliable);
                    // Packs three values into one int: 1 in the low byte, the peer id shifted 8
                    // bits, the grenade item id shifted 16; with peer 2 and item 5 that is 1 + 512
                    // + 327680 = 328193.
                    packet.WriteInt(1 | remote.PeerId << 8 | grenade << 16);
                    // When it explodes: the game time now plus the grenade item's Time.
                    packet.WriteFloat(match.GameTime + ((ConsumableItemData)Settings.Instance.itemSettings.Items[grenade].data).Time);
                    // The first vector carries the start position and the distance.
                    packet.WriteVector4(new Vector4(trajectory.startPosition.x, trajectory.startPosition.y, trajectory.startPosition.z, trajectory.distance));
                    // The second carries the direction's x and z and the parabola's a and b; the
                    // direction's y is not sent.
                    packet.WriteVector4(new Vector4(trajectory.direction.x, trajectory.direction.z, trajectory.a, trajectory.b));
                    packet.Send();

                    // It explodes where it lands, heard from its direction; the camera shakes by its distance from the explosion.
                    game.RunFramesUntil(() => Object.FindObjectsOfType<ExplosionSettings>().Length > 0);
                    // Single also proves exactly one explosion was made.
                    var explosion = Object.FindObjectsOfType<ExplosionSettings>().Single().transform.position;
                    Assert.Equal(target.x, explosion.x, 2);
                    Assert.Equal(target.z, explosion.z, 2);
                    // Its height is checked against a fixed 1.55, to two decimals.
                    Assert.Equal(1.55f, explosion.y, 2);
                    var noise = Assert.Single(match.AudibilityManager.noises);
                    Assert.Equal(AudibilityManager.NoiseType.Explosion, noise.type);
                    // The target lies straight along -z from the player, and the noise's angle
                    // must be 180 degrees within one decimal.
                    Assert.Equal(0f, Mathf.DeltaAngle(noise.angle, 180f), 1);
                    var eye = match.CameraController.camera.transform.position;
                    var shake = Settings.Instance.cameraSettings;
                    // The power falls linearly with the horizontal distance from the camera to the
                    // target: at half of explosionMaxShakeDst it is half of explosionMaxShakePow;
                    // Mathf.Lerp clamps, so beyond the distance it is 0.
                    var power = Mathf.Lerp(shake.explosionMaxShakePow, 0f, Vector2.Distance(new Vector2(eye.x, eye.z), new Vector2(target.x, target.z)) / shake.explosionMaxShakeDst);
                    game.RunFramesUntil(() => CameraShake.positionOffset != Vector3.zero);
                    // The offset is only bounded from above by that power.
                    Assert.InRange(CameraShake.positionOffset.magnitude, 0f, power);
                    // CameraShake's offset is static, so waiting for it to settle keeps the shake
                    // out of the next test.
                    game.RunFramesUntil(() => CameraShake.positionOffset == Vector3.zero);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }
    }
}
