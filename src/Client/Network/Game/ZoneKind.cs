/*
 * Zone kinds, Blue valued zero and Red one.
 */
namespace Client.Network.Game
{
	public enum ZoneKind
	{
		Blue,
		Red
	}
}
