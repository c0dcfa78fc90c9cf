/*
 * Holds serializable loot records: each gives position and rotation as float arrays plus owner id,
 * instance id, name and slot.
 */
namespace Client.JSONParserHelpers
{
    [System.Serializable]
    public struct LootDataInfo
    {
        public LootInfo[] lootData;

        [System.Serializable]
        public struct LootInfo
        {
            public float[] position;
            public float[] rotation;

            public int ownerId;
            public int instanceId;

            public string name;
            public int slot;
        }
    }
}
