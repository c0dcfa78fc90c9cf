/*
 * Serializable list of passive abilities, each an integer type with absolute and relative float
 * quantities.
 */
namespace Client.Network.Lobby
{
    [System.Serializable]
    public struct CharacterTypeInfo
    {
        public PassiveAbilityInfo[] passiveAbilities;

        [System.Serializable]
        public struct PassiveAbilityInfo
        {
            public int type;
            public float quantityAbsolute;
            public float quantityRelative;
        }
    }
}
