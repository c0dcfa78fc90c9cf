/*
 * Rarity tiers named by color, valued zero through three in order.
 */
namespace Client.Lobby.CharCustomization
{
	public enum Rarity
	{
		Gray,
		Green,
		Blue,
		Purple
	}
}
