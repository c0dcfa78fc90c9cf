/*
 * Byte-backed foot state: Normal is zero and default, Crouch is one.
 */
namespace Client.Game.AvatarStates
{
	internal enum FootState: byte
	{
		Normal = 0,
		Crouch
	}
}
