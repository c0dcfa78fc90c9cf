/*
 * Tracks which item id sits in each equipment slot and keeps a packed integer copy of that layout
 * in itemHash, so the whole set can be passed around as one int and restored with EquipFromHash.
 * In the packed form each slot value owns one byte holding item id plus one, and zero means empty,
 * so the encoding holds ids 0–254 and EquipFromHash reads back slot values 0–3. The equip and
 * unequip methods rebuild or reset the hash after changing the dictionary. AddModifiers reads the
 * same dictionary to push item modifiers into an AttributesContainer, skipping drones, secondary
 * weapons and the weapon that does not suit a melee or ranged avatar.
 */
using System.Collections.Generic;
using Client.Game.Attributes;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Items
{
    public class Equipment
    {
        /// <summary>
        /// Compares and hashes slots by their underlying integer value.
        /// </summary>
        private struct SlotTypeComparer : IEqualityComparer<EquipmentSlotType>
        {
            public bool Equals(EquipmentSlotType x, EquipmentSlotType y)
            {
                return x == y;
            }

            public int GetHashCode(EquipmentSlotType obj)
            {
                return (int)obj;
            }
        }

        /// <summary>
        /// Maps a slot to an item id; a missing key means the slot is empty, which PeekItem reports
        /// as -1.
        /// </summary>
        public Dictionary<EquipmentSlotType, int> collection = new Dictionary<EquipmentSlotType, int>(new SlotTypeComparer());
        /// <summary>
        /// Byte n holds item id + 1 for slot value n. Example: item 4 in slot value 1 gives (4 + 1)
        /// &lt;&lt; 8 = 1280.
        /// </summary>
        public int itemHash = 0;

        public int PeekItem(EquipmentSlotType slot)
        {
            return collection.TryGetValue(slot, out var item) ? item : -1;
        }

        public void EquipItem(int itemId, EquipmentSlotType equipmentSlotType = EquipmentSlotType.None)
        {
            // With no slot given, the slot comes from the item's configured SlotType; a type
            // GetEquipmentSlotType does not map is stored under the None key, which CalculateHash
            // leaves out of the hash.
            if (equipmentSlotType != EquipmentSlotType.None)
            {
                collection[equipmentSlotType] = itemId;
            }
            else
            {
                var itemData = Settings.Instance.itemSettings.Items[itemId].data;
                collection[GetEquipmentSlotType(itemData.slot)] = itemId;
            }
            CalculateHash();
        }

        public void EquipSecondaryWeapon(int itemId)
        {
            var itemData = Settings.Instance.itemSettings.Items[itemId].data;
            // Only items whose slot is PrimaryWeapon are accepted; anything else is logged and the
            // equipment is left unchanged.
            if (itemData.slot != SlotType.PrimaryWeapon)
            {
                Debug.LogError("Trying to equip not a weapon in secondary weapon slot: " + itemData.name);
                return;
            }
            collection[EquipmentSlotType.SecondaryWeapon] = itemId;
            CalculateHash();
        }

        /// <summary>
        /// Maps the three weapon and drone slot types to equipment slots; every other SlotType
        /// becomes None.
        /// </summary>
        public static EquipmentSlotType GetEquipmentSlotType(SlotType type)
        {
            switch (type)
            {
                case SlotType.PrimaryWeapon:
                    return EquipmentSlotType.PrimaryWeapon;
                case SlotType.MeleeWeapon:
                    return EquipmentSlotType.MeleeWeapon;
                case SlotType.Drone:
                    return EquipmentSlotType.Drone;
                default:
                    return EquipmentSlotType.None;
            }
        }

        public void UnequipItem(EquipmentSlotType slot)
        {
            collection.Remove(slot);
            CalculateHash();
        }

        public void UnequipAll()
        {
            collection.Clear();
            // With no entries left the hash is simply 0, so it is set directly instead of
            // recomputed.
            itemHash = 0;
        }

        public void EquipFromHash(int hash)
        {
            collection.Clear();
            itemHash = hash;
            // Uses the given hash as is and decodes its four low bytes; a zero byte leaves that
            // slot empty, otherwise one is subtracted to recover the id. Example: 0x0305 gives
            // slot 0 item 4 and slot 1 item 2.
            for (var i = 0; i < 4; ++i)
            {
                var itemId = (itemHash >> (i * 8)) & 255;
                if (itemId > 0)
                {
                    --itemId;
                    collection[(EquipmentSlotType)i] = itemId;
                }
            }
        }

        internal void AddModifiers(AttributesContainer attributes, bool isMelee = false)
        {
            foreach (var item in collection)
            {
                // Drone and secondary weapon slots never add modifiers, nor do negative item ids.
                if (item.Key != EquipmentSlotType.Drone && item.Key != EquipmentSlotType.SecondaryWeapon && item.Value >= 0)
                {
                    //If avatar is melee than it must get only modifiers from melee weapons
                    if (isMelee)
                    {
                        if (item.Key == EquipmentSlotType.PrimaryWeapon)
                        {
                            continue;
                        }
                    }
                    else if (item.Key == EquipmentSlotType.MeleeWeapon && PeekItem(EquipmentSlotType.PrimaryWeapon) >= 0)
                    {
                        // A ranged avatar uses its melee weapon's modifiers only while no primary
                        // weapon is equipped.
                        continue;
                    }

                    var data = Settings.Instance.itemSettings.Items[item.Value].data;
                    attributes.AddModifiers(data);
                }
            }
        }

        private void CalculateHash()
        {
            // Rebuilt from scratch so removed slots drop out; slots are combined with OR, so each
            // one must stay within its own byte.
            itemHash = 0;
            foreach (var item in collection)
            {
                if (item.Key != EquipmentSlotType.None)
                {
                    itemHash |= (item.Value + 1) << ((int)item.Key * 8);
                }
            }
        }
    }
}
