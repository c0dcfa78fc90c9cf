/*
 * Holds the character customization items, each read through ScriptableObjectConverter; Count and
 * GetItem index the array directly, with no null or range check.
 */
using System;
using Client.Lobby.CharCustomization;
using Newtonsoft.Json;

namespace Client.MonoBehaviours
{
    [Serializable]
    public class CharCustomizationItemSettings
    {
        [JsonProperty(ItemConverterType = typeof(ScriptableObjectConverter))]
        public ItemData[] items;

        public int Count
        {
            get { return items.Length; }
        }

        public ItemData GetItem(int index)
        {
            return items[index];
        }
    }
}
