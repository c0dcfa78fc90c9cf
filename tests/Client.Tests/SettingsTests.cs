/*
 * Checks that the shared Settings instance serves the game's configuration. It covers items by id,
 * item ids found by name, a character's passive abilities applied through an attributes container,
 * and finishing-animation parameters that place the killer beside the victim.
 */
using Client.Game;
using Client.Game.Attributes;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so log printing is switched off and EngineLoop
        /// is reset before every test.
        /// </summary>
        public SettingsTests()
        {
            Application.printLog = false;
            EngineLoop.Reset();
        }

        [Fact]
        public void ItemSettingsLookUpItemsById()
        {
            var items = Settings.Instance.itemSettings;
            Assert.Equal("Pistol", items.GetItem(1).name);
            Assert.Equal(SlotType.PrimaryWeapon, items.GetItem(1).slot);
            Assert.Null(items.GetItem(-1));
            // Ids outside the table on either side, -1 or one past the last index, give null
            // rather than throwing.
            Assert.Null(items.GetItem(items.Items.Length));
        }

        [Fact]
        public void ItemManagerFindsItemIdsByName()
        {
            var manager = new ItemManager();
            var items = Settings.Instance.itemSettings;
            Assert.Equal("Medkit", items.GetItem(manager.MedkitItemId).name);
            Assert.Equal("Mine", items.GetItem(manager.MineItemId).name);
            Assert.Equal("ChestMine", items.GetItem(manager.ChestMineItemId).name);
            Assert.Equal("Knife", items.GetItem(manager.knifeItemId).name);
            Assert.Equal("Pistol", items.GetItem(manager.pistolItemId).name);
            Assert.Equal("Sniper_Epic", items.GetItem(manager.sniperEpicItemId).name);
        }

        [Fact]
        public void CharacterSettingsGiveEachCharacterItsAbilities()
        {
            var attributes = new AttributesContainer();
            attributes.AddModifiers(Settings.Instance.GetCharacterSettings(CharacterType.Scout).passiveAbilities, 1);
            Assert.Equal(5.5f, attributes.GetCalculatedValue(AttributeType.PlayerVelocity));
            Assert.Equal(90f, attributes.GetCalculatedValue(AttributeType.MaxHealth));
            // A character type with no settings entry, here the cast value 99, gives null.
            Assert.Null(Settings.Instance.GetCharacterSettings((CharacterType)99));
        }

        [Fact]
        public void FinisherStandsAtTheWeaponsDistanceFromTheKnockedVictimFacingIt()
        {
            var animParams = Settings.Instance.finishingAnimParams;
            var knife = animParams.GetParams(CharacterType.Scout, FinishingAnimWeapon.Knife, 0);
            Assert.Equal(0.9f, knife.distance);
            // Scout's knife has no variant at index 1 in the settings, so that look-up gives null.
            Assert.Null(animParams.GetParams(CharacterType.Scout, FinishingAnimWeapon.Knife, 1));

            var killer = new GameObject("killer").transform;
            var victim = new GameObject("victim").transform;
            killer.position = new Vector3(5, 2, 0);
            victim.position = new Vector3(1, 0, 0);
            knife.GetStartPosition(killer, victim, out var position, out var rotation);

            // The killer at (5, 2, 0) is 4 units along x from the victim at (1, 0, 0) and 2 above
            // it. The expected spot ignores the height: it is the victim's position plus the knife
            // distance 0.9 along x, (1.9, 0, 0). The facing points back along -x toward the
            // victim.
            Assert.True(Vector3.Distance(new Vector3(1.9f, 0, 0), position) < 1e-4f);
            Assert.True(Vector3.Distance(new Vector3(-1, 0, 0), rotation * Vector3.forward) < 1e-4f);
        }
    }
}
