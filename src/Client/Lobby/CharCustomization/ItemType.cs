/*
 * Enumerates item kinds; values run from zero in declaration order.
 */
namespace Client.Lobby.CharCustomization
{
	public enum ItemType
	{
		Knife,
		CorseStroke,
		Parachute,
		Skin
	}
}
