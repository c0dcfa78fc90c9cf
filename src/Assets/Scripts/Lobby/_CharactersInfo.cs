namespace Client.Lobby
{
    /// <summary>
    /// Collection of additional characters data
    /// </summary>
    [System.Serializable]
    public struct _CharactersInfo
    {
        /// <summary>
        /// Characters data (passive skills, etc.)
        /// </summary>
        public CharacterInfo[] data;
    }
}
