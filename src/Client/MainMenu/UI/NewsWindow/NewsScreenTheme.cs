/*
 * Themes for news screens, numbered zero to five in declaration order.
 */
namespace Client.MainMenu.UI.NewsWindow
{
	public enum NewsScreenTheme
	{
		RatingSystem,
		News,
		NewCharacters,
		NewSession,
		FastLoading,
		WeeklyEvent
	}
}
