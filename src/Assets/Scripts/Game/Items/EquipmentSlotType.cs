/*
 * Lists equipment slots; None is last at four, so default is PrimaryWeapon.
 */
namespace Client.Game.Items
{
	public enum EquipmentSlotType
	{
		PrimaryWeapon,
		MeleeWeapon,
		Drone,
		SecondaryWeapon,
		None
	}
}
