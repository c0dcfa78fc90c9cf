/*
 * Serializable extra data for a virtual good: name, amount held, two costs and an initialized
 * flag.
 */
namespace Client.Lobby
{
    /// <summary>
    /// Additional virtual good info
    /// </summary>
    [System.Serializable]
    public struct VirtualGoodInfo
    {
        public string name;

        public int possessionAmount;

        public int hardCurrencyCost;

        public int softCurrencyCost;
        
        public bool initialized;
    }
}
