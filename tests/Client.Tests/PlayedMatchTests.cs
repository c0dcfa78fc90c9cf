/*
 * Plays networked matches against a RemotePlayer, each reached through Play and left with
 * LeaveMatch in a finally, and checks the HUD's consumable and skill slots, mines and the turret,
 * map chests, grenades and the Stomp and Shield skills. Items reach the local player by the remote
 * player dropping them beside him; the HUD slot that shows an item is found by its icon's sprite
 * name and pressed through its Handler. Effects are read from packets the game sends, caught by
 * handlers set on the remote player's network, and from the avatars' state. Skill tests equip the
 * skill on the lobby server's profile before the match and take it off in a finally, since that
 * profile belongs to the shared fixture.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.Network;
using Client.Network.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>Jobs of a match reached by Play, with a second player: the HUD's consumables and active skills, mines and the turret, map chests, the grenade.</summary>
    [Collection("Game")]
    public sealed class PlayedMatchTests
    {
        private readonly GameFixture game;

        public PlayedMatchTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>
        /// An item whose data is another type fails the cast.
        /// </summary>
        private static ConsumableItemData Data(int itemId) => (ConsumableItemData)Settings.Instance.itemSettings.Items[itemId].data;

        // The other player drops the item 2 m beside the local player, who stands still until he has picked it up (its HUD slot shows).
        private void PickUp(RemotePlayer remote, MultiplayerGameManager match, int itemId)
        {
            remote.Drop(itemId, match.AvatarManager.LocalAvatar.character.transform.position + new Vector3(2f, 0f, 0f));
            // The slot showing is the sign the pick-up is done.
            game.RunFramesUntil(() => Slot(match, itemId) != null);
        }

        // The HUD's slot that shows the item's icon (consumables bar or skills bar).
        private static Transform Slot(MultiplayerGameManager match, int itemId)
        {
            var bar = match.HUD.canvas.transform.Find("Consumables(Clone)");
            // Searches the children of both bars; SingleOrDefault gives null while no active slot
            // shows the icon and throws if two do.
            return bar.Find("Consumables").Cast<Transform>().Concat(bar.Find("Skills").Cast<Transform>())
                .SingleOrDefault(s => s.gameObject.activeSelf && s.Find("Icon").GetComponent<Image>().sprite.name == Settings.Instance.itemSettings.Items[itemId].data.name);
        }

        // The local player's hits on the other player with the weapon, as the other player's game receives them: their damage.
        private static List<int> Hits(RemotePlayer remote, MultiplayerGameManager match, int weaponId)
        {
            var hits = new List<int>();
            remote.Network.SetHandler(PacketKind.AvatarHit, p =>
            {
                // The first int holds the damage in 15 bits above bit 0: shifted right by one and
                // masked with 0x7FFF, so 61 gives 30.
                var damage = p.ReadInt() >> 1 & 0x7FFF;
                // Weapon, attacker and target follow; only hits with the weapon by the local
                // avatar on the remote player are kept. The list fills as packets arrive, after it
                // is returned.
                if (p.ReadInt() == weaponId && p.ReadInt() == match.AvatarManager.LocalAvatarId && p.ReadInt() == remote.PeerId)
                    hits.Add(damage);
            });
            return hits;
        }

        // The guest owns the active skill (code) and has it in his first skill slot on the server, or takes it out again; the menu gets his profile.
        // Play then puts the skill on the HUD's skill bar.
        private int EquipSkill(string code, bool equip = true)
        {
            // Profiles are changed from the main menu, so the game goes there first.
            game.RunUntilMainMenu();
            var profile = game.LobbyServer.FindProfile(game.Lobby.LocalProfile.id);
            // A count of 1 makes the guest own the skill; slot 0 equips it and -1 takes it out.
            profile.Skills[code].count = 1;
            profile.SetSkillSlot(code, equip ? 0 : -1);
            game.Lobby.UpdateProfile();
            // With slot 0 empty, ?. gives null, so taking the skill out waits for null.
            game.RunFramesUntil(() => game.Lobby.LocalProfile.activeSkillSet.GetSkill(0)?.Code == (equip ? code : null));
            return profile.Skills[code].itemId;
        }

        private static void Tap(MultiplayerGameManager match, int itemId)
        {
            var handler = Slot(match, itemId).GetComponent<Handler>();
            // A press and release with no drag between counts as a tap.
            handler.OnPointerDown(new PointerEventData(EventSystem.current));
            handler.OnPointerUp(new PointerEventData(EventSystem.current));
        }

        [Fact]
        public void TheHudsMedkitHealsByItsEffectAfterItsTimeAndMovingInterruptsIt()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var local = match.AvatarManager.LocalAvatar;
                    var medkit = match.ItemManager.MedkitItemId;
                    var data = Data(medkit);
                    var heals = new List<int>();
                    // The Medkit packet's first int is skipped; the second is the heal.
                    remote.Network.SetHandler(PacketKind.Medkit, p => { p.ReadInt(); heals.Add(p.ReadInt()); });
                    PickUp(remote, match, medkit);
                    var medkits = local.Inventory[medkit];
                    // 90 off with the knife leaves room for the heal.
                    remote.Hit(local.id, match.ItemManager.knifeItemId, 90);
                    game.RunFramesUntil(() => local.Health < local.MaxHealth);
                    var health = local.Health;

                    // Moving (the HUD's move joystick) during the use interrupts it: no heal, the medkit kept.
                    Tap(match, medkit);
                    game.RunFramesUntil(() => local.CurrentState == AvatarController.State.UsingConsumable);
                    var joystick = match.HUD.moveJoystick;
                    joystick.OnPointerDown(new PointerEventData(EventSystem.current) { position = new Vector2(100f, 100f) });
                    game.RunFramesUntil(() => local.CurrentState == AvatarController.State.Foot);
                    joystick.OnPointerUp(new PointerEventData(EventSystem.current));
                    var stop = match.GameTime;
                    // Waits longer than the use time after stopping, to show no late heal comes.
                    game.RunFramesUntil(() => match.GameTime > stop + data.Time);
                    Assert.Empty(heals);
                    Assert.Equal(medkits, local.Inventory[medkit]);
                    Assert.Equal(health, local.Health);

                    Tap(match, medkit);
                    game.RunFramesUntil(() => local.CurrentState == AvatarController.State.UsingConsumable);
                    var start = match.GameTime;
                    game.RunFramesUntil(() => local.CurrentState != AvatarController.State.UsingConsumable);
                    // The use lasts the medkit's Time, give or take 0.1 s.
                    Assert.InRange(match.GameTime - start, data.Time, data.Time + 0.1f);
                    game.RunFramesUntil(() => local.Health == health + (int)data.EffectHealth);
                    // Distinct().Single() fails on no packet or on packets with different heals.
                    Assert.Equal((int)data.EffectHealth, heals.Distinct().Single());
                    Assert.Equal(medkits - 1, local.Inventory[medkit]);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void AMineAndATurretSetFromTheHudGoOnTheMapAndGoOffAtTheOtherPlayer()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var local = match.AvatarManager.LocalAvatar;
                    var other = match.AvatarManager.GetAvatar(remote.PeerId);
                    var set = new List<int>();
                    var hits = new List<(int weapon, int damage)>();
                    // The Mine packet's first int is the id of the mine set.
                    remote.Network.SetHandler(PacketKind.Mine, p => set.Add(p.ReadInt()));
                    remote.Network.SetHandler(PacketKind.AvatarHit, p =>
                    {
                        // Same layout as in Hits, but the weapon is kept and the attacker dropped.
                        var damage = p.ReadInt() >> 1 & 0x7FFF;
                        var weapon = p.ReadInt();
                        p.ReadInt();
                        if (p.ReadInt() == remote.PeerId)
                            hits.Add((weapon, damage));
                    });
                    var health = other.Health;
                    // The mine first, then the turret; the other player's health carries from one
                    // to the next.
                    foreach (var item in new[] { match.ItemManager.MineItemId, match.ItemManager.TurretItemId })
                    {
                        set.Clear();
                        hits.Clear();
                        PickUp(remote, match, item);
                        Tap(match, item);
                        game.RunFramesUntil(() => set.Count > 0);
                        // The mine on the map, found by the id the game sent.
                        var mine = match.mineManager.mines.Single(m => m.id == set[0]);
                        Assert.Equal(local.id, mine.peer);
                        Assert.Equal(item, mine.item);
                        Assert.InRange((mine.transform.position - local.character.transform.position).magnitude, 0.5f, 1.5f);
                        // Armed after its time (a turret outlives the server's ClientStates); then the other player comes 1 m beside it.
                        var armed = match.GameTime + Data(item).Time + 0.1f;
                        game.RunFramesUntil(() => match.GameTime > armed);
                        Assert.Contains(mine, match.mineManager.mines);
                        // 1 m along x from it, at a height of 1 m.
                        remote.StandAt(new Vector3(mine.transform.position.x + 1f, 1f, mine.transform.position.z), match);
                        game.RunFramesUntil(() => hits.Count > 0);
                        // Sent away to z 50 so no more hits land before the next item.
                        remote.StandAt(new Vector3(0f, 1f, 50f), match);
                        Assert.All(hits, h => Assert.Equal(item, h.weapon));
                        // For the turret only the weapon of each hit is checked.
                        if (item == match.ItemManager.MineItemId)
                            Assert.Equal((int)Data(item).EffectHealth, hits.Single().damage);
                        // The server applies the hits; the game shows the health from its ClientState.
                        game.RunFramesUntil(() => other.Health == health - hits.Sum(h => h.damage));
                        health = other.Health;
                    }
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        // Walks (the keyboard's axes) until the local player is within the distance of the point, then stands still.
        private void WalkTo(MultiplayerGameManager match, Vector3 point, float distance)
        {
            var body = match.AvatarManager.LocalAvatar.character.transform;
            try
            {
                game.RunFramesUntil(() =>
                {
                    var way = point - body.position;
                    // Only the horizontal way counts.
                    way.y = 0f;
                    Input.SetAxis("Horizontal", way.normalized.x);
                    // The axes are set anew each frame from the way left, so the walk bends toward
                    // the point as the body moves.
                    Input.SetAxis("Vertical", way.normalized.z);
                    return way.magnitude < distance;
                });
            }
            finally
            {
                // Reset in finally, so the player stops even when the wait fails.
                Input.ResetInputAxes();
            }
        }

        [Fact]
        public void AMapChestOpensBesideTheStillPlayerAfterItsOpenTimeAndWalkingAwayResetsIt()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var settings = Settings.Instance.chestLootSettings;
                    var opened = new List<int>();
                    remote.Network.SetHandler(PacketKind.ChestOpen, p => opened.Add(p.ReadInt()));
                    var body = match.AvatarManager.LocalAvatar.character.transform;
                    // The nearest chest; squared distances order the same as distances.
                    var chest = match.ChestManager.chests.Values.OrderBy(c => (c.chestBox.transform.position - body.position).sqrMagnitude).First();
                    var at = chest.chestBox.transform.position;

                    WalkTo(match, at, 1.5f);
                    var still = Time.time;
                    // Half of openTime standing still; the progress must be between 0.2 and 0.8.
                    game.RunFramesUntil(() => Time.time > still + settings.openTime / 2f);
                    Assert.InRange(chest.OpenProgress, 0.2f, 0.8f);
                    // Walks to a point 10 m from the chest on the side the player stands, to
                    // within 1 m.
                    WalkTo(match, at + (body.position - at).normalized * 10f, 1f);
                    // Leaving drops the progress back to 0.
                    Assert.Equal(0f, chest.OpenProgress);

                    WalkTo(match, at, 1.5f);
                    // The loot count before opening, so the new loot can be counted.
                    var loot = match.LootManager.items.Count;
                    game.RunFramesUntil(() => opened.Count > 0);
                    Assert.Equal(chest.id, opened[0]);
                    Assert.DoesNotContain(chest, match.ChestManager.chests.Values);
                    var amount = settings.chestSettings.First(c => c.rarity == chest.rarity);
                    // The chest adds between its rarity's minAmount and maxAmount items.
                    Assert.InRange(match.LootManager.items.Count - loot, amount.minAmount, amount.maxAmount);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void AGrenadesBlastLeavesAnAvatarAtTheEdgeOfItsRadiusAliveWithItsHealthLoweredByItsDamage()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var grenade = match.ItemManager.GrenadeItemId;
                    var data = Data(grenade);
                    var other = match.AvatarManager.GetAvatar(remote.PeerId);
                    var hits = Hits(remote, match, grenade);
                    PickUp(remote, match, grenade);
                    // The other player stands 3.5 m beside where a throw at full reach ahead lands (the blast's radius is 4 m).
                    var body = match.AvatarManager.LocalAvatar.character.transform.position;
                    // Where a throw at full reach along the camera's horizontal direction lands.
                    var blast = body + match.CameraController.DirectionHorizontal * data.ReachDistance;
                    remote.StandAt(new Vector3(blast.x + 3.5f, 1f, blast.z), match);

                    // A press on the HUD's grenade slot, a drag upwards to full reach, the release.
                    var handler = Slot(match, grenade).GetComponent<Handler>();
                    handler.OnPointerDown(new PointerEventData(EventSystem.current));
                    var frames = 0;
                    game.RunFramesUntil(() =>
                    {
                        handler.OnDrag(new PointerEventData(EventSystem.current) { position = new Vector2(500f, 500f), delta = new Vector2(0f, 1000f) });
                        // The condition drags on each call and is true on the fourth, so OnDrag
                        // runs four times, 1000 pixels up each.
                        return ++frames > 3;
                    });
                    handler.OnPointerUp(new PointerEventData(EventSystem.current));
                    game.RunFramesUntil(() => hits.Count > 0);
                    // 3.5 m is inside the radius but off the centre, so the damage is at least
                    // MinEffectHealth and below EffectHealth.
                    Assert.InRange(hits.Single(), (int)data.MinEffectHealth, (int)data.EffectHealth - 1);
                    // The server applies the hit; the game shows the health from its ClientState.
                    game.RunFramesUntil(() => other.Health == other.MaxHealth - hits[0]);
                    Assert.NotEqual(AvatarController.State.Dead, other.CurrentState);
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void AGrenadeTappedWithoutAimFliesToTheOtherPlayerInFrontOffTheStraightLine()
        {
            using (var remote = new RemotePlayer(game))
            {
                var match = remote.PlayWithTheGame();
                try
                {
                    var grenade = match.ItemManager.GrenadeItemId;
                    var other = match.AvatarManager.GetAvatar(remote.PeerId);
                    var hits = Hits(remote, match, grenade);
                    PickUp(remote, match, grenade);
                    // The other player 9.5 m away, 18 degrees right of the view; a grenade thrown straight ahead lands 6.6 m from him.
                    var at = match.AvatarManager.LocalAvatar.character.transform.position
                        + Quaternion.Euler(0f, 18f, 0f) * match.CameraController.DirectionHorizontal * 9.5f;
                    remote.StandAt(new Vector3(at.x, 1f, at.z), match);
                    // Waits until the other avatar stands there, within 0.1 m horizontally.
                    game.RunFramesUntil(() => Vector3.Distance(other.character.transform.position, new Vector3(at.x, other.character.transform.position.y, at.z)) < 0.1f);

                    Tap(match, grenade);
                    game.RunFramesUntil(() => hits.Count > 0);
                    // The tap throws at the other player, so the hit is the grenade's full
                    // EffectHealth.
                    Assert.Equal((int)Data(grenade).EffectHealth, hits.Single());
                }
                finally
                {
                    game.LeaveMatch();
                }
            }
        }

        [Fact]
        public void StompFromTheSkillBarHitsTheOtherPlayerInItsRadiusOnceAndThePlayerShootsAgain()
        {
            // Equipped before the match starts; Play puts it on the skill bar.
            var stomp = EquipSkill("skill_Stomp");
            try
            {
                using (var remote = new RemotePlayer(game))
                {
                    var match = remote.PlayWithTheGame();
                    try
                    {
                        var local = match.AvatarManager.LocalAvatar;
                        var other = match.AvatarManager.GetAvatar(remote.PeerId);
                        var hits = Hits(remote, match, stomp);
                        // The other player stands 3 m along x from the local one.
                        var at = local.character.transform.position + new Vector3(3f, 0f, 0f);
                        remote.StandAt(new Vector3(at.x, 1f, at.z), match);
                        game.RunFramesUntil(() => Mathf.Abs(other.character.transform.position.x - at.x) < 0.1f);

                        Tap(match, stomp);
                        game.RunFramesUntil(() => hits.Count > 0);
                        // Half a second more, so a second hit would show in the list.
                        var later = match.GameTime + 0.5f;
                        game.RunFramesUntil(() => match.GameTime > later);
                        Assert.Equal((int)Data(stomp).EffectHealth, hits.Single());
                        // After the stomp the player is back on the Shoot weapon.
                        Assert.Equal(AvatarController.WeaponType.Shoot, local.CurWeaponType);
                    }
                    finally
                    {
                        game.LeaveMatch();
                    }
                }
            }
            finally
            {
                EquipSkill("skill_Stomp", false);
            }
        }

        [Fact]
        public void ShieldFromTheSkillBarTakesTheOtherPlayersNextHitBeforeTheHealth()
        {
            var shield = EquipSkill("skill_Shield");
            try
            {
                using (var remote = new RemotePlayer(game))
                {
                    var match = remote.PlayWithTheGame();
                    try
                    {
                        var local = match.AvatarManager.LocalAvatar;
                        var buff = Data(shield).buff;
                        // The hit below is sent only after easy mode has ended.
                        game.RunUntilEasyModeEnds(match);
                        Tap(match, shield);
                        // The buff comes from the server's ClientState.
                        game.RunFramesUntil(() => local.buffs[(int)buff].isActive);
                        var health = local.Health;
                        remote.Hit(local.id, match.ItemManager.knifeItemId, 50);
                        // The shield's amount falls by the 50 of the hit.
                        game.RunFramesUntil(() => local.buffs[(int)buff].amount == Data(shield).buffAmount - 50);
                        // The health stays as it was, and the shield stays up.
                        Assert.Equal(health, local.Health);
                        Assert.True(local.buffs[(int)buff].isActive);
                    }
                    finally
                    {
                        game.LeaveMatch();
                    }
                }
            }
            finally
            {
                // Takes the skill out again so later tests play without it.
                EquipSkill("skill_Shield", false);
            }
        }
    }
}
