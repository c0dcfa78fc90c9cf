/*
 * Plays balance-test matches through the Match helper and checks how hits land: a grenade's
 * falloff and radius, a mine's delay and radius, damage from a vehicle's collisions, a bot that
 * picks and shoots the local player, and the Foot, Knee and Dead states a shot avatar goes
 * through. BalanceTest and the bot test set where the scene's shot bots and inactive bot start, so
 * each test's distances decide who is hit. Tests run frames with Run or RunUntil, then read the
 * managers' pending damage or the avatars' health and state. Each ends with AssertNoException
 * inside a using block that disposes the match.
 */
using System.Linq;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Client.Tests
{
    /// <summary>Hits in a balance test: shots, grenades, mines, a vehicle's crash, and a bot's attack.</summary>
    public sealed class CombatTests
    {
        // The balance test's scene: its two shot bots and the inactive bot, where the test puts them.
        private static Match BalanceTest(Vector3 shotBot1, Vector3 shotBot2, Vector3 inactiveBot)
        {
            // Match is given the balance-test mode and this action, which moves the named scene
            // objects; the two shot bots also get 180 as Place's third argument.
            return new Match(GameManager.GameMode.BalanceTest, () =>
            {
                Match.Place("ShotBot1", shotBot1, 180f);
                Match.Place("ShotBot2", shotBot2, 180f);
                Match.Place("InactiveBot", inactiveBot);
            });
        }

        // The balance test's own menu: give the chosen avatar (0 the local player, 1 and 2 the shot bots) a weapon.
        private static void GiveWeapon(int avatar, string weapon)
        {
            // The canvas is found by its clone name, so this works only once the balance test's
            // canvas has been made.
            var canvas = GameObject.Find("BalanceTestCanvas(Clone)").transform;
            canvas.Find("AvatarDropdown").GetComponent<Dropdown>().value = avatar;
            var weapons = canvas.Find("WeaponDropdown").GetComponent<Dropdown>();
            // A weapon name not in the list makes FindIndex give -1.
            weapons.value = weapons.options.FindIndex(o => o.text == weapon);
            canvas.Find("GiveWeaponButton").GetComponent<Button>().onClick.Invoke();
        }

        [Fact]
        public void AGrenadeHurtsLessFartherFromWhereItExplodesAndNobodyOutsideItsRadius()
        {
            using (var match = BalanceTest(new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, 8f), new Vector3(0f, 0f, 11f)))
            {
                var game = match.Game;
                var grenade = game.ItemManager.GrenadeItemId;
                var data = (ConsumableItemData)Settings.Instance.itemSettings.Items[grenade].data;
                game.grenadeManager.Launch(BotManager.CalculatePorabolicTrajectory(match.Local.character.transform.position, Vector3.forward, 6f), grenade, match.Local.id);

                match.RunUntil(() => game.grenadeManager.projectiles.Count == 0, 5f);
                // ToDictionary throws on a repeated victim, so each avatar must appear once in the
                // pending damage.
                var damage = game.grenadeManager.pendingDamage.ToDictionary(d => d.victimAvatar, d => d.damage);
                // Only the bots placed at 6 and 8 on z are hit; the inactive bot at 11 is outside
                // the radius.
                Assert.Equal(new[] { 1, 2 }, damage.Keys.OrderBy(k => k));
                // The nearer avatar 1 takes strictly more than avatar 2, and both stay between the
                // item's MinEffectHealth and EffectHealth.
                Assert.InRange(damage[2], (int)data.MinEffectHealth, damage[1] - 1);
                Assert.InRange(damage[1], damage[2] + 1, (int)data.EffectHealth);
                Assert.All(game.grenadeManager.pendingDamage, d => Assert.Equal(match.Local.id, d.culprit));
                match.AssertNoException();
            }
        }

        [Fact]
        public void AMineSetOffByAnAvatarHurtsTheAvatarsWithinItsRadius()
        {
            using (var match = BalanceTest(new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, 6.5f), new Vector3(0f, 0f, 8f)))
            {
                var game = match.Game;
                var mine = game.ItemManager.MineItemId;
                var data = (ConsumableItemData)Settings.Instance.itemSettings.Items[mine].data;
                game.mineManager.SetMine(new Vector3(0f, 0f, 4f), mine, match.Local.id);

                // Halfway through the item's Time, no one has been hit yet.
                match.Run(data.Time * 0.5f);
                Assert.Empty(game.mineManager.pendingDamage);
                match.RunUntil(() => game.mineManager.mines.Count == 0, data.Time + 1f);
                var damage = game.mineManager.pendingDamage.ToDictionary(d => d.victimPeer, d => d.damage);
                Assert.Equal(new[] { 1, 2 }, damage.Keys.OrderBy(k => k));
                // Unlike the grenade, every avatar within the radius takes the full EffectHealth;
                // the inactive bot, 4 from the mine, takes none.
                Assert.All(damage.Values, d => Assert.Equal((int)data.EffectHealth, d));
                match.AssertNoException();
            }
        }

        [Fact]
        public void AVehicleCrashDamagesItByItsSpeed()
        {
            using (var match = BalanceTest(new Vector3(0f, 0f, 8f), new Vector3(40f, 0f, 0f), new Vector3(-40f, 0f, 0f)))
            {
                var settings = Settings.Instance.vehicleSettings;
                var vehicle = match.Game.VehicleManager.CreateVehicle(1, new Vector3(20f, 0f, 20f), Quaternion.identity, settings.maxHealth);
                match.Run(0.5f);

                // A 1.5 impact does no damage.
                Match.Collide(vehicle.gameObject, new Vector3(1.5f, 0f, 0f));
                Assert.Equal(settings.maxHealth, vehicle.health);
                Match.Collide(vehicle.gameObject, new Vector3(0f, 0f, 10f));
                // The loss is the impact's size times recievedCollisionDamage, cast to int: 10
                // here.
                Assert.Equal(settings.maxHealth - (int)(10f * settings.recievedCollisionDamage), vehicle.health);
                // A -25 impact counts by its size, 25, so the expected loss is that of 10 + 25 =
                // 35.
                Match.Collide(vehicle.gameObject, new Vector3(0f, 0f, -25f));
                Assert.Equal(settings.maxHealth - (int)(35f * settings.recievedCollisionDamage), vehicle.health);
                match.Run(0.5f);
                match.AssertNoException();
            }
        }

        [Fact]
        public void ABotTargetsTheLocalPlayerAndShootsAtHim()
        {
            using (var match = new Match(GameManager.GameMode.BalanceTest, () =>
            {
                Match.Place("ShotBot1", new Vector3(40f, 0f, 0f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, 0f));
                Match.Place("InactiveBot", new Vector3(0f, 0f, -40f));
                // The bot is given a BotWayPoints object holding one way point, at 15 on x.
                var wayPoints = new GameObject("BotWayPoints").transform;
                Match.Place("WayPoint", new Vector3(15f, 0f, 0f)).transform.SetParent(wayPoints);
            }))
            {
                var game = match.Game;
                game.BotManager.BotCount = 1;
                match.RunUntil(() => game.BotManager.bots.Count == 1, 60f);
                var bot = game.BotManager.bots[0];
                Assert.True(bot.avatarController.IsBot);
                // Armed as the bots spawned later in a match are (the bot's knife hits on an animation event, which the stand-in does not raise).
                var rifle = game.ItemManager.assaultRifleItemId;
                // Five of the rifle go into the inventory; then it is equipped, the attributes are
                // recalculated and the weapon is reset, in that order.
                bot.avatarController.Inventory[rifle] = 5;
                bot.avatarController.Equipment.EquipItem(rifle);
                bot.avatarController.CalculateAttributes();
                bot.avatarController.ResetWeapon();

                // The local player being hurt marks the bot's shot. By then the bot must be
                // targeting him with Fire held.
                match.RunUntil(() => match.Local.Health < match.Local.MaxHealth, 30f);
                Assert.Equal(match.Local.id, bot.targetId);
                Assert.True((bot.avatarController.Buttons & Buttons.Fire) != 0);
                match.AssertNoException();
            }
        }

        [Fact]
        public void ShotsLowerAnAvatarsHealthThenPutItOnItsKneesThenKillIt()
        {
            using (var match = BalanceTest(new Vector3(0f, 0f, 8f), new Vector3(40f, 0f, 0f), new Vector3(-40f, 0f, 0f)))
            {
                // Avatar 1 is the shot bot placed 8 ahead on z, the direction the local avatar
                // fires.
                var victim = match.Game.AvatarManager.GetAvatar(1);
                GiveWeapon(0, "AssaultRifle");
                // With the input manager off, the directions and Fire set here drive the local
                // avatar.
                match.Game.disableInputManager = true;
                match.Local.WishDirection = match.Local.ShotDirection = Vector3.forward;
                match.Local.Buttons = Buttons.Fire;

                match.RunUntil(() => victim.Health < victim.MaxHealth, 3f);
                // The first hits lower health without changing the victim's Foot state.
                Assert.Equal(AvatarController.State.Foot, victim.CurrentState);

                var knee = Settings.Instance.kneeStateSettings;
                match.RunUntil(() => victim.CurrentState == AvatarController.State.Knee, 10f);
                // On its knees the victim's health lies between 1 and the absolute value of
                // deathHealth, and the knee regen buff is on.
                Assert.InRange(victim.Health, 1, Mathf.Abs(knee.deathHealth));
                Assert.True(victim.GetBuffInfo(Client.Game.Buffs.BuffType.KneeStateRegen).isActive);

                match.RunUntil(() => victim.CurrentState == AvatarController.State.Dead, 10f);
                // Once dead, the victim's health is exactly 0.
                Assert.Equal(0, victim.Health);
                match.AssertNoException();
            }
        }
    }
}
