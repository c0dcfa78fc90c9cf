/*
 * Stores each character's chosen customization items: an outer class indexes characters by their
 * enum value, and each character lazily gets its own dictionary keyed by item type. Reads fall
 * back to a default item when nothing was chosen. Writes and Clear bump Version, so anyone holding
 * an older Version number can tell the data changed.
 */
using Client.Game;
using System.Collections.Generic;

namespace Client.Lobby.CharCustomization
{
    public class CharacterCustomizationInfo
    {
        public CharacterType CharacterType { get; set; }
        private Dictionary<ItemType, VirtualGoodInfo> items = new Dictionary<ItemType, VirtualGoodInfo>();

        public VirtualGoodInfo GetItem(ItemType type)
        {
            VirtualGoodInfo item;
            if (items.TryGetValue(type, out item) == false)
            {
                // Nothing chosen: a fresh default is built on every call and is not stored. Skins
                // get the same name format that GetBaseSkinItem in CustomizationItemsInfo looks
                // up, e.g. a character type X gives "BaseXSkin". Other types get "Default"
                // followed by the item type's name.
                return new VirtualGoodInfo()
                {
                    name = type == ItemType.Skin ? string.Format("Base{0}Skin", CharacterType.ToString()) : "Default" + type,
                    initialized = true
                };
            }

            return item;
        }

        public void SetItem(ItemType type, VirtualGoodInfo item)
        {
            // Overwrites any earlier choice for that type.
            items[type] = item;
        }
    }

    public class CharactersCustomizationInfo
    {
        public int Version { get; private set; }

        private CharacterCustomizationInfo[] charactersCustomizationInfo;

        public CharactersCustomizationInfo()
        {
            // One slot per CharacterType value. Indexing by (int)character in GetCharacterInfo
            // assumes the values run from 0 to the count minus one.
            int charactersCount = System.Enum.GetValues(typeof(CharacterType)).Length;
            charactersCustomizationInfo = new CharacterCustomizationInfo[charactersCount];
        }

        public VirtualGoodInfo GetItem(CharacterType character, ItemType item)
        {
            return GetCharacterInfo(character).GetItem(item);
        }

        public void SetItem(CharacterType character, ItemType type, VirtualGoodInfo item)
        {
            GetCharacterInfo(character).SetItem(type, item);
            Version++;
        }

        private CharacterCustomizationInfo GetCharacterInfo(CharacterType character)
        {
            int index = (int)character;

            // Created on first use, including from GetItem, which does not change Version.
            if (charactersCustomizationInfo[index] == null)
            {
                charactersCustomizationInfo[index] = new CharacterCustomizationInfo()
                {
                    CharacterType = character
                };
            }

            return charactersCustomizationInfo[index];
        }

        public void Clear()
        {
            for (int i = 0; i < charactersCustomizationInfo.Length; i++)
            {
                charactersCustomizationInfo[i] = null;
            }

            Version++;
        }
    }
}
