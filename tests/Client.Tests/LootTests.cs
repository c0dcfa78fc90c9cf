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
        public void LootNextToTheLocalPlayerIsPickedUpIntoHisInventory()
        {
            using (var match = new Match(GameManager.GameMode.BalanceTest, () =>
            {
                Match.Place("ShotBot1", new Vector3(40f, 0f, 0f));
                Match.Place("ShotBot2", new Vector3(-40f, 0f, 0f));
                Match.Place("InactiveBot", new Vector3(0f, 0f, -40f));
                // The HUD's consumables bar has slots (its prefab's children; a blank one has none, so no consumable could be taken).
                Resources.Load<Transform>("Prefabs/UI/HUD/Consumables").Find("Consumables").GetChild(2);
            }))
            {
                var game = match.Game;
                var medkit = game.ItemManager.MedkitItemId;
                var rifle = game.ItemManager.assaultRifleItemId;
                game.LootManager.SetItem(1, medkit, new Vector3(1f, 0f, 1f));
                game.LootManager.SetItem(2, rifle, new Vector3(-1f, 0f, 1f));
                Assert.False(match.Local.Inventory.ContainsKey(medkit));

                match.RunUntil(() => game.LootManager.items.Count == 0, Settings.Instance.playerSettings.timeForItemPickUp + 2f);
                Assert.Equal(1, match.Local.Inventory[medkit]);
                Assert.Equal(rifle, match.Local.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon));
                Assert.True(match.Local.Inventory[rifle] > 0);
                match.AssertNoException();
            }
        }
    }
}
