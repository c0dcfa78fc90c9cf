/*
 * Plays short local matches to check loot: a chest at a spawn point opens after its open time and
 * drops loot, an airdrop arrives with its first wave, lands and opens, and items placed by the
 * local player get picked up. Each test builds its scene in the Match setup callback, advances
 * game time with Run or RunUntil, and ends with AssertNoException.
 */
using System.Linq;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    /// <summary>Loot: chests and airdrops open after their open time and drop it, and the local player picks it up.</summary>
    public sealed class LootTests
    {
        [Fact]
        public void AChestNextToTheStillPlayerOpensAfterItsOpenTimeAndDropsLoot()
        {
            // Chests open by the local player's side in the sound test (and in the single-player mode), whose drops become loot.
            using (var match = new Match(GameManager.GameMode.SoundTest, () =>
            {
                // The bots are placed 40 units away on either side.
                Match.Place("ShotBot1", new Vector3(40f, 0f, 0f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, 0f));
                var spawnPoints = new GameObject("ChestSpawnPoints").transform;
                Match.Place("Chest", new Vector3(1.5f, 0f, 0f)).transform.SetParent(spawnPoints);
                Match.Place("Chest", new Vector3(0f, 0f, 1.5f)).transform.SetParent(spawnPoints);
            }))
            {
                var game = match.Game;
                var settings = Settings.Instance.chestLootSettings;
                // Two spawn points are placed but exactly one chest is expected to exist.
                var chest = Assert.Single(game.ChestManager.chests.Values);
                // The drop range of the chest's rarity bounds the loot count checked below.
                var amount = settings.chestSettings.First(c => c.rarity == chest.rarity);

                // Stopping 0.2 short of the open time shows the chest cannot open early; RunUntil
                // then allows up to 0.5 more.
                match.Run(settings.openTime - 0.2f);
                Assert.Single(game.ChestManager.chests);
                Assert.Empty(game.LootManager.items);
                match.RunUntil(() => game.ChestManager.chests.Count == 0, 0.5f);
                Assert.InRange(game.LootManager.items.Count, amount.minAmount, amount.maxAmount);
                match.AssertNoException();
            }
        }

        [Fact]
        public void AnAirdropLandsAtItsWaveAndOpensAfterItsOpenTimeNextToTheStillPlayer()
        {
            // Airdrops come in the local multiplayer mode only, to points within the zone's next circle (so the zone is on, as in a match).
            using (var match = new Match(GameManager.GameMode.LocalMultiplayer, () =>
                Match.Place("AirdropPoint", new Vector3(1f, 0f, 1f)).transform.SetParent(new GameObject("AirdropSpawnPoints").transform)))
            {
                // The zones are switched on because airdrops target points within the zone's next
                // circle.
                match.Game.ZoneInfoProcessor.disableZones = false;
                var airdrops = match.Game.AirdropManager;
                var settings = Settings.Instance.airdropSettings;
                var wave = settings.airdropWaves[0];
                // One second before the wave's message delay no airdrop may exist yet; RunUntil
                // then allows 2 s for it to appear.
                match.Run(wave.messageDelay - 1f, 0.1f);
                Assert.Empty(airdrops.Airdrops);

                match.RunUntil(() => airdrops.Airdrops.Count == 1, 2f, 0.1f);
                var airdrop = airdrops.Airdrops.Single();
                // The time budget is the wait from message to drop plus the fall time, height
                // divided by landing speed, plus one second of margin.
                match.RunUntil(() => airdrop.CurrentState == Client.Game.Airdrop.Airdrop.State.Dropped, wave.dropDelay - wave.messageDelay + settings.height / settings.landingSpeed + 1f, 0.1f);
                // The box must land exactly on the only airdrop point placed.
                Assert.Equal(new Vector3(1f, 0f, 1f), airdrop.airdropBox.transform.position);
                Assert.False(airdrop.IsOpened);

                // 0.5 before the open time it is still closed; the following RunUntil allows one
                // more second for it to open.
                match.Run(settings.openTime - 0.5f, 0.1f);
                Assert.False(airdrop.IsOpened);
                match.RunUntil(() => airdrop.IsOpened, 1f, 0.1f);
                match.AssertNoException();
            }
        }

        [Fact]
        public void LootNextToTheLocalPlayerIsPickedUpIntoHisInventory()
        {
            using (var match = new Match(GameManager.GameMode.BalanceTest, () =>
            {
                Match.Place("ShotBot1", new Vector3(40f, 0f, 0f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, 0f));
                // The bots are placed 40 units away, well clear of the items at (±1, 0, 1) near
                // the player.
                Match.Place("InactiveBot", new Vector3(0f, 0f, -40f));
                // The HUD's consumables bar has slots (its prefab's children; a blank one has none, so no consumable could be taken).
                Resources.Load<Transform>("Prefabs/UI/HUD/Consumables").Find("Consumables").GetChild(2);
            }))
            {
                var game = match.Game;
                var medkit = game.ItemManager.MedkitItemId;
                var rifle = game.ItemManager.assaultRifleItemId;
                // The two items are given loot ids 1 and 2 and placed a short distance from the
                // player.
                game.LootManager.SetItem(1, medkit, new Vector3(1f, 0f, 1f));
                game.LootManager.SetItem(2, rifle, new Vector3(-1f, 0f, 1f));
                Assert.False(match.Local.Inventory.ContainsKey(medkit));

                // Waits up to the pick-up time plus two seconds for both items to be taken.
                match.RunUntil(() => game.LootManager.items.Count == 0, Settings.Instance.playerSettings.timeForItemPickUp + 2f);
                Assert.Equal(1, match.Local.Inventory[medkit]);
                // The rifle goes into the primary-weapon slot, as well as being counted in the
                // inventory.
                Assert.Equal(rifle, match.Local.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon));
                Assert.True(match.Local.Inventory[rifle] > 0);
                match.AssertNoException();
            }
        }
    }
}
