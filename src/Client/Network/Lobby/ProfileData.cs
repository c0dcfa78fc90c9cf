/*
 * Mirrors the lobby server's profile message as one serializable class of public fields. Unlike
 * Profile, no field here has a default value. Some data that Profile holds as objects arrives here
 * in raw form: arrays, wrapper types and counters.
 */
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharLevel;
using Client.Network.Lobby.Skills;
using Client.Network.Profile;

namespace Client.Network.Lobby
{
    /// <summary>
    /// The profile as the lobby server sends it; LobbyNetwork puts it into the local Profile
    /// </summary>
    [System.Serializable]
    public class ProfileData
    {
        public string id;
        public string displayName;
        /// <summary>
        /// Signed here, while Profile stores these as uint.
        /// </summary>
        public int gold;
        public int silver;
        public CharacterType curCharacterType;
        public LinkedAccount[] linkedAccounts;
        public ProfileLevelInfo levelInfo;
        public LevelInfo[] levels;
        public RatingSystemInfo ratingSystemInfo;
        public ChestSlotInfo[] chestSlots;
        /// <summary>
        /// Raw wrapper type; Profile instead holds a CharactersInfo built from one of these, as its
        /// default value shows.
        /// </summary>
        public _CharactersInfo charactersInfo;
        public CustomizationInfo customizationInfo;
        public VirtualGoodInfo[] virtualGoods;
        /// <summary>
        /// Skill data arrives split over several separate arrays rather than one array of records.
        /// Profile keeps two SkillSet objects instead.
        /// </summary>
        public string[] skillCodes;
        public int[] skillCounts;
        public int[] skillCosts;
        public string[] activeSkills;
        public string[] passiveSkills;
        public SkillSystem.SkillUpgradeInfo[] skillUpgradeInfo;
        public WeeklyEventInfo curWeeklyEventInfo;
        public WeeklyEventInfo lastWeeklyEventInfo;
        public int playedMatchCount;
        public int sessionNum;
        public string[] newsfeed;
    }
}
