/*
 * Checks how AttributesContainer sums an attribute from items' base values, percent relative
 * bonuses, absolute bonuses and live smart modifiers, and how Equipment fills slots, round-trips
 * through its item hash and adds the weapon an avatar fights with. Item builds a fresh ItemData
 * whose lists each hold one WeaponBulletDamage value made by Values. Every test starts from a new
 * container or equipment. The equipment tests use item ids 0, 1 and 2 and the BigGuy character
 * from Settings.Instance, so their expected numbers come from the game's data rather than from
 * this file.
 */
using System;
using Client.Game;
using Client.Game.Attributes;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    public class AttributesTests
    {
        const AttributeType Damage = AttributeType.WeaponBulletDamage;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setting is made before every one.
        /// </summary>
        public AttributesTests()
        {
            Application.printLog = false;
        }

        static AttributeValue[] Values(float value) => new[] { new AttributeValue { attributeType = Damage, value = value } };

        /// <summary>
        /// relative and absolute may stay null, and the base list may be null too, which the error
        /// test relies on.
        /// </summary>
        static ItemData Item(AttributeValue[] baseValues, AttributeValue[] relative = null, AttributeValue[] absolute = null)
        {
            var item = ScriptableObject.CreateInstance<ItemData>();
            item.baseAttributeValues = baseValues;
            item.relativeModifiers = relative;
            item.absoluteModifiers = absolute;
            return item;
        }

        [Fact]
        public void ItemAddsBaseRelativePercentAndAbsoluteScaledByMultiplier()
        {
            var attributes = new AttributesContainer();
            // The multiplier 0.5 scales all three parts: base 20 gives 10, the 50% bonus becomes
            // 25% of the base, which is 2.5, and the absolute 3 gives 1.5, for 14.
            attributes.AddModifiers(Item(Values(20), Values(50), Values(3)), 0.5f);
            Assert.Equal(10 + 10 * 0.25f + 1.5f, attributes.GetCalculatedValue(Damage), 3);

            // the relative bonus also applies to base added later by another item
            attributes.AddModifiers(Item(Values(10)));
            // The base is now 20, so the 25% bonus gives 5 and the total is 26.5; the absolute
            // part stays 1.5.
            Assert.Equal(20 + 20 * 0.25f + 1.5f, attributes.GetCalculatedValue(Damage), 3);
        }

        [Fact]
        public void RemoveModifiersTakesAnItemBackOut()
        {
            var attributes = new AttributesContainer();
            attributes.AddModifiers(Item(Values(40)));
            var booster = Item(Values(10), Values(50), Values(5));
            attributes.AddModifiers(booster);
            // Removing the booster undoes its base, bonus and absolute parts alike, leaving the
            // first item's 40.
            attributes.RemoveModifiers(booster);
            Assert.Equal(40f, attributes.GetCalculatedValue(Damage), 3);
        }

        [Fact]
        public void ModifierOnAttributeWithoutBaseAndUnknownAttributeAreErrors()
        {
            var attributes = new AttributesContainer();
            // A relative bonus needs a base already on the attribute. After Clear even the base is
            // gone, so a lookup throws too.
            Assert.Throws<Exception>(() => attributes.AddModifiers(Item(null, Values(10))));
            attributes.AddModifiers(Item(Values(1)));
            attributes.Clear();
            Assert.Throws<Exception>(() => attributes.GetCalculatedValue(Damage));
        }

        [Fact]
        public void SmartModifiersAddTheirLiveValueOnTop()
        {
            var attributes = new AttributesContainer();
            attributes.AddModifiers(Item(Values(5)));
            var modifier = new SmartModifier { value = 1 };
            attributes.AddSmartModifier(Damage, modifier);
            // The container keeps the modifier itself, not its value: the change made after adding
            // shows as 5 + 2 = 7.
            modifier.value = 2;
            Assert.Equal(7f, attributes.GetCalculatedValue(Damage));
            Assert.Equal(5f, attributes.GetCalculatedValueWithoutSmartModifier(Damage));
            // The same modifier may not be added twice, nor removed when it is not held.
            Assert.Throws<InvalidOperationException>(() => attributes.AddSmartModifier(Damage, modifier));

            attributes.RemoveSmartModifier(Damage, modifier);
            Assert.Equal(5f, attributes.GetCalculatedValue(Damage));
            Assert.Throws<InvalidOperationException>(() => attributes.RemoveSmartModifier(Damage, modifier));
        }

        [Fact]
        public void EquipItemTakesTheSlotFromItemSettings()
        {
            var equipment = new Equipment();
            equipment.EquipItem(0); // Knife
            equipment.EquipItem(1); // Pistol
            Assert.Equal(0, equipment.PeekItem(EquipmentSlotType.MeleeWeapon));
            Assert.Equal(1, equipment.PeekItem(EquipmentSlotType.PrimaryWeapon));
            // An empty slot reads as -1.
            Assert.Equal(-1, equipment.PeekItem(EquipmentSlotType.Drone));
        }

        [Theory]
        [InlineData(2, 2)]  // Pistol_Uncommon is a primary weapon
        [InlineData(0, -1)] // Knife is refused
        public void SecondarySlotTakesOnlyPrimaryWeapons(int itemId, int expected)
        {
            var equipment = new Equipment();
            equipment.EquipSecondaryWeapon(itemId);
            Assert.Equal(expected, equipment.PeekItem(EquipmentSlotType.SecondaryWeapon));
        }

        [Fact]
        public void ItemHashCarriesTheEquipmentAcross()
        {
            var equipment = new Equipment();
            equipment.EquipItem(0);
            equipment.EquipItem(1);
            equipment.EquipSecondaryWeapon(2);
            var copy = new Equipment();
            // The hash alone rebuilds all three slots on a fresh Equipment.
            copy.EquipFromHash(equipment.itemHash);
            Assert.Equal(0, copy.PeekItem(EquipmentSlotType.MeleeWeapon));
            Assert.Equal(1, copy.PeekItem(EquipmentSlotType.PrimaryWeapon));
            Assert.Equal(2, copy.PeekItem(EquipmentSlotType.SecondaryWeapon));

            equipment.UnequipItem(EquipmentSlotType.PrimaryWeapon);
            // Loading a hash into equipment that is already filled also empties the slots the hash
            // leaves out.
            copy.EquipFromHash(equipment.itemHash);
            Assert.Equal(-1, copy.PeekItem(EquipmentSlotType.PrimaryWeapon));
            Assert.Equal(0, copy.PeekItem(EquipmentSlotType.MeleeWeapon));
        }

        [Theory]
        [InlineData(false, true, 14f)] // gun in hand: Pistol counts, Knife and the secondary do not
        [InlineData(true, true, 35f)]  // melee avatar: only the Knife
        [InlineData(false, false, 35f)] // no gun: the Knife counts
        public void EquipmentAddsTheWeaponTheAvatarFightsWith(bool isMelee, bool withGun, float damage)
        {
            var equipment = new Equipment();
            equipment.EquipItem(0);
            if (withGun)
            {
                equipment.EquipItem(1);
                equipment.EquipSecondaryWeapon(2);
            }
            var attributes = new AttributesContainer();
            // BigGuy's passive abilities at multiplier 1 give the base values, MaxHealth among
            // them. The equipment then adds the weapon chosen by isMelee and by what is equipped.
            attributes.AddModifiers(Settings.Instance.GetCharacterSettings(CharacterType.BigGuy).passiveAbilities, 1);
            equipment.AddModifiers(attributes, isMelee);
            Assert.Equal(damage, attributes.GetCalculatedValue(Damage));
            // MaxHealth is 130 in all three cases, so the weapon counted never changes it here.
            Assert.Equal(130f, attributes.GetCalculatedValue(AttributeType.MaxHealth));
        }
    }
}
