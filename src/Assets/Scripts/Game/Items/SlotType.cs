/*
 * Lists item slot kinds; None is last at six, so default is Armor.
 */
namespace Client.Game.Items
{
	public enum SlotType
	{
		Armor,
		PrimaryWeapon,

		Consumables,
		MeleeWeapon,

		PassiveConsumables,
		Drone,
		None
	}
}
