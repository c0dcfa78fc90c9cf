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
		Grenade,
		Invisible,
		Invisible2,
		LightObfuscator,
		StealthExplosion
	}
}
