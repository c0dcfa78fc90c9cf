/*
 * Defines the base item asset that the armor, consumable, modifier, passive skill and weapon
 * assets extend: attribute values and two modifier lists, rarity and slot, an optional buff with
 * its amount, maximum, period and tick count, a pickup sound, an icon and a damage factor for
 * stunned targets. RarityColor turns a rarity into the colour the UI shows for it.
 */
using Client.Game.Attributes;
using Client.Game.Buffs;
using UnityEngine;

namespace Client.Game.Items
{
    public static class RarityColor
    {
        /// <summary>
        /// Common and any rarity not listed give opaque white; each of the other four rarities gets
        /// its own opaque colour.
        /// </summary>
        public static Color32 Get(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common:
                    return new Color32(255, 255, 255, 255);
                case Rarity.Uncommon:
                    return new Color32(8, 210, 0, 255);
                case Rarity.Rare:
                    return new Color32(103, 167, 255, 255);
                case Rarity.Epic:
                    return new Color32(195, 114, 255, 255);
                case Rarity.Legendary:
                    return new Color32(135, 0, 255, 255);
            }
            return new Color32(255, 255, 255, 255);
        }

        /// <summary>
        /// Returns the same colour as Get for each rarity, but the two tables are separate, so
        /// editing one does not change the other.
        /// </summary>
        public static Color32 GetForWeaponImage(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common:
                    return new Color32(255, 255, 255, 255);
                case Rarity.Uncommon:
                    return new Color32(8, 210, 0, 255);
                case Rarity.Rare:
                    return new Color32(103, 167, 255, 255);
                case Rarity.Epic:
                    return new Color32(195, 114, 255, 255);
                case Rarity.Legendary:
                    return new Color32(135, 0, 255, 255);
            }
            return new Color32(255, 255, 255, 255);
        }
    }

    [CreateAssetMenu(fileName = "Item", menuName = "Item", order = 3)]
    public class ItemData : ScriptableObject
    {
        public AttributeValue[] baseAttributeValues;
        public AttributeValue[] relativeModifiers;
        public AttributeValue[] absoluteModifiers;
        public Rarity rarity;
        public SlotType slot;
        public BuffType buff;
        /// <summary>
        /// Buff amount and maximum are held to 0–300 in the Inspector, the period to 0–5 and the
        /// tick count to 0–200.
        /// </summary>
        [Range(0, 300)]
        public float buffAmount;
        [Range(0, 300)]
        public float buffMaxAmount;
        [Range(0, 5)]
        public float buffPeriod;
        [Range(0, 200)]
        public int buffTicks;
        public AudioClip pickupAudioClip;
        public Sprite iconSprite;
        public float damageModifierForStunnedTarget = 1;
    }
}
