/*
 * Byte-backed local buffs; aliases share values, MedKit and Adrelin both Evolve.
 */
namespace Client.Game.Buffs
{
	public enum LocalBuffType: byte
	{
		None = 0,
		Withdraw,
		Coward,
		Ambush,
		Evolve,
		Count,
		VelocityAdd = Withdraw,
		Rush = Coward,
		Adrelin = Evolve,
		MedKit = Evolve
	}
}
