/*
 * Holds the player profile kept on the client. Most data sits in public fields that can be
 * overwritten wholesale. Four get-only objects are created with the profile and can't be replaced,
 * so any code holding one keeps the same instance.
 */
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.Lobby.CharLevel;
using Client.Network.Lobby.Skills;
using Client.Network.Profile;

namespace Client.Network.Lobby
{
    public class Profile
    {
        public string id;
        public string displayName;
        /// <summary>
        /// Unsigned here, while ProfileData carries gold and silver as int, so values copied across
        /// need a conversion.
        /// </summary>
        public uint gold;
        public uint silver;
        public CharacterType curCharacterType;
        /// <summary>
        /// Starts empty rather than null, so code can iterate it before any server data has been
        /// stored.
        /// </summary>
        public LinkedAccount[] linkedAccounts = new LinkedAccount[0];
        public ProfileLevelInfo levelInfo;
        public RatingSystemInfo ratingSystemInfo;
        /// <summary>
        /// Defaults to a wrapper around an empty array, so character lookups have something to read
        /// before data arrives.
        /// </summary>
        public CharactersInfo charactersInfo = new CharactersInfo(new _CharactersInfo { data = new CharacterInfo[0] });
        public WeeklyEventInfo curWeeklyEventInfo;
        public WeeklyEventInfo lastWeeklyEventInfo;

        public ChestSlotsInfo ChestSlotsInfo { get; } = new ChestSlotsInfo();
        public CharactersCustomizationInfo customizationInfo { get; } = new CharactersCustomizationInfo();
        public SkillSet activeSkillSet { get; } = new SkillSet();
        public SkillSet passiveSkillSet { get; } = new SkillSet();
    }
}
