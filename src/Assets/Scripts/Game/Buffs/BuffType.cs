namespace Client.Game.Buffs
{
	public enum BuffType: byte
	{
		None = 0,
		Bleed,
		Injury,
		Stun,
		Shield,
		Invisibility,
		Berserk,
		Slow,
		Speed,
		Bloodthirst,
		DefenceMode,
		Burn,
		Drone,
		KneeStateRegen,
		FinishingAdrenaline,
		DamageReduction,
		Count
	}
}
