/*
 * Names consumable item effects; the last three reuse earlier members' values.
 */
namespace Client.Game.Items
{
	public enum ConsumableEffect
	{
		Damage,
		Healing,
		Scanning,
		Mine,
		Turret,
		Gush,
		Puddle,
		Drone,
		Activate,
		Invisible2,
		StealthExplosion,
		Invisible = Mine,
		LightObfuscator = Turret,
		Grenade = Damage
	}
}
