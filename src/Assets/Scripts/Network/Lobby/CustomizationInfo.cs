/*
 * Serializable wrapper around one _CharCustomizationInfo value in its data field.
 */
namespace Client.Network.Lobby
{
    [System.Serializable]
    public struct CustomizationInfo
    {
        public _CharCustomizationInfo data;
    }
}
