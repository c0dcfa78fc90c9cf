/*
 * Per-player record of identity, chosen character, skin and parachute, match counters, and an
 * active and a passive SkillSet, each set to a new instance.
 */
using Client.Game;
using Client.Network.Lobby.Skills;

namespace Client
{
    public class PlayerInfo
    {
        public int peerId;
        public string name;
        public CharacterType characterType;
        public string skin;
        public string parachute;
        public int kills;
        public int deaths;
        public int lives;
        public SkillSet activeSkillSet = new SkillSet();
        public SkillSet passiveSkillSet = new SkillSet();
    }
}
