/*
 * Delivery modes for outgoing packets: reliable, unreliable, or unreliable but sequenced.
 */
namespace Client.Network.Game
{
	public enum PacketDeliveryIntent
	{
		Reliable,
		Unreliable,
		UnreliableSequenced
	}
}
