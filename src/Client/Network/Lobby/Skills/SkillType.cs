/*
 * Skill kinds: Active is zero, Passive one.
 */
namespace Client.Network.Lobby.Skills
{
	public enum SkillType
	{
		Active,
		Passive
	}
}
