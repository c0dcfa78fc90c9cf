/*
 * Holds two consumable effect conditions, End as zero and Hit as one.
 */
namespace Client.Game.Items
{
	public enum ConsumableEffectCondition
	{
		End,
		Hit
	}
}
