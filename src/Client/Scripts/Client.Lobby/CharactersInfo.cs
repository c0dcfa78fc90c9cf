/*
 * Wraps the network-side _CharactersInfo and finds one character's entry by linear search,
 * comparing each entry's integer type with the enum value. The first match is returned, or null
 * when none matches.
 */
using Client.Game;
using Client.Network.Lobby;
using UnityEngine;

namespace Client.Lobby
{
    public class CharactersInfo
    {
        private _CharactersInfo charactersInfo;
        
        public CharactersInfo(_CharactersInfo info)
        {
            charactersInfo = info;
        }

        public CharacterInfo GetCharacterInfo(CharacterType type)
        {
            foreach (var info in charactersInfo.data)
            {
                if (info.type == (int) type)
                {
                    return info;
                }
            }
            
            return null;
        }
    }
}
