/*
 * Lists item rarities from Common at zero through Usual at six.
 */
namespace Client.Game.Items
{
	public enum Rarity
	{
		Common,
		Uncommon,
		Rare,
		Epic,
		Legendary,
		Player,
		Usual
	}
}
