/*
 * Serializable holder for an array of item strings.
 */
namespace Client.Network.Lobby
{
    [System.Serializable]
    public struct _CharCustomizationElements
    {
        public string[] items;
    }
}
