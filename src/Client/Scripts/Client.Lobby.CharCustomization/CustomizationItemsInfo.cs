/*
 * Defines the customization item assets and a static registry that groups them by character and
 * item type. Init must run before any lookup. It builds a [character][item type] grid of
 * name-keyed dictionaries plus parallel name lists from Settings.Instance.charCustomizationItems,
 * registering each item once for every character it lists. Lookups then go by position in a list,
 * by asset name, or by the fixed base-skin name.
 */
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using System.Collections.Generic;

namespace Client.Lobby.CharCustomization
{
    [CreateAssetMenu(fileName = "CharCustomizationItem", menuName = "CharCustomizationItem", order = 7)]
    public class ItemData : ScriptableObject
    {
        public ItemType type;
        public CharacterType[] characterTypes;
        public Rarity rarity;
        public Sprite sprite;
        public bool isDefault;
        public int requiredLevel;

        /// <summary>
        /// Linear scan of characterTypes; an unset array means no character can use the item.
        /// </summary>
        public bool GetIsAccessedForCharacter(CharacterType type)
        {
            if (characterTypes == null)
            {
                return false;
            }

            foreach (var t in characterTypes)
            {
                if (t == type)
                {
                    return true;
                }
            }

            return false;
        }
    }

    [CreateAssetMenu(fileName = "SkinCustomizationItem", menuName = "SkinCustomizationItem", order = 8)]
    public class SkinItemData : ItemData
    {
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        public ConsumableItemData[] skills = new ConsumableItemData[0];
    }

    public static class CustomizationItemsInfo
    {
        private static Dictionary<string, ItemData>[][] items;
        /// <summary>
        /// Parallel to items, holding names in insertion order. This lets GetItem by index map a
        /// position to a key, since Dictionary enumeration order is not guaranteed.
        /// </summary>
        private static List<string>[][] dictionaryKeys;

        public static void Init()
        {
            var categories = System.Enum.GetValues(typeof(ItemType));
            var characters = System.Enum.GetValues(typeof(CharacterType));

            // Rebuilt from scratch on every call, so a second Init drops earlier registrations.
            items = new Dictionary<string, ItemData>[characters.Length][];
            dictionaryKeys = new List<string>[characters.Length][];

            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new Dictionary<string, ItemData>[categories.Length];
                dictionaryKeys[i] = new List<string>[categories.Length];

                for (int j = 0; j < items[i].Length; j++)
                {
                    items[i][j] = new Dictionary<string, ItemData>();
                    dictionaryKeys[i][j] = new List<string>();
                }
            }

            CharCustomizationItemSettings itemSettings = Settings.Instance.charCustomizationItems;
            for (int i = 0; i < itemSettings.Count; i++)
            {
                var itemData = itemSettings.GetItem(i);
                int itemIndex = (int)itemData.type;

                foreach (var charc in itemData.characterTypes)
                {
                    int charIndex = (int)charc;
                    // Add throws ArgumentException if two items of the same type share a name for
                    // one character.
                    items[charIndex][itemIndex].Add(itemData.name, itemData);
                    dictionaryKeys[charIndex][itemIndex].Add(itemData.name);
                }
            }
        }

        public static ItemData GetItem(CharacterType charType, ItemType itemType, int index)
        {
            int catId = (int)itemType;
            int charId = (int)charType;

            // The dictionary and the key list always grow together, so the dictionary count also
            // bounds the list index. Out-of-range indexes give null instead of throwing.
            if (index < 0 || index >= items[charId][catId].Count)
            {
                return null;
            }

            string key = dictionaryKeys[charId][catId][index];
            return items[charId][catId][key];
        }

        public static ItemData GetBaseSkinItem(CharacterType charType)
        {
            int charIndex = (int)charType;
            int skinIndex = (int)ItemType.Skin;

            // Same name format that CharacterCustomizationInfo.GetItem uses for its default skin.
            // The indexer throws KeyNotFoundException when no such asset was registered.
            string itemName = string.Format("Base{0}Skin", charType.ToString());

            return items[charIndex][skinIndex][itemName];
        }

        public static ItemData GetItem(CharacterType charType, ItemType itemType, string name)
        {
            int catId = (int)itemType;
            int charId = (int)charType;

            ItemData data;
            // Leaves data null when the name is absent for that character and item type.
            items[charId][catId].TryGetValue(name, out data);
            return data;
        }

        public static int GetCount(CharacterType charType, ItemType itemType)
        {
            return items[(int)charType][(int)itemType].Count;
        }
    }
}
