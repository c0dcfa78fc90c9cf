/*
 * Lists consumable targets; None is an alias sharing Self's value zero.
 */
namespace Client.Game.Items
{
	public enum ConsumableTarget
	{
		Self,
		Point,
		Direction,
		None = Self
	}
}
