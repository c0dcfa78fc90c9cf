/*
 * Byte-backed buff kinds from None at zero to DamageReduction at fifteen, with Count at sixteen.
 */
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
		Count,
		/// <summary>
		/// Aliases below reuse values above, so switch cases cannot list both names.
		/// </summary>
		BuffNone = None,
		SlowDown = Slow,
		SpeedUp = Speed,
		Stealth = Invisibility,
		Protect = Shield,
		Weakening = Shield,
		Trauma = Injury,
		Damaging = Berserk,
		Inspiration = Bloodthirst,
		Rolling = DefenceMode,
		Web = Stun,
		Adrenaline = FinishingAdrenaline,
		PlayerDamageReduce = DamageReduction,
		Last = Count
	}
}
