/*
 * Names passive ability types: MaxHP, MaxAP and StartArmor, from zero.
 */
namespace Client.Network.Lobby
{
	public enum PassiveAbilityType
	{
		MaxHP,
		MaxAP,
		StartArmor
	}
}
