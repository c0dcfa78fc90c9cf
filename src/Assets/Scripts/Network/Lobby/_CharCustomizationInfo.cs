/*
 * Serializable holder of an array of _CharCustomizationElements named characters.
 */
namespace Client.Network.Lobby
{
    [System.Serializable]
    public struct _CharCustomizationInfo
    {
        public _CharCustomizationElements[] characters;
    }
}
