/*
 * Holds serializable per-player item records giving player and item ids, slot, item name and an
 * int isEquipped value.
 */
namespace Client.JSONParserHelpers
{
    [System.Serializable]
    public struct PlayersEquipmentDataInfo
    {
        public PlayersEquipmentInfo[] itemsData;

        [System.Serializable]
        public struct PlayersEquipmentInfo
        {
            public int playerId;
            public int itemId;
            public int slot;
            public string itemName;
            public int isEquipped;
        }
    }
}
