/*
 * Lists weapon types, with Error last at six and Machete the default.
 */
namespace Client.Game.Items
{
	public enum WeaponType
	{
		Machete,
		Pistol,
		Rifle,
		SniperRifle,
		Minigun,
		DoubleGun,
		Error
	}
}
