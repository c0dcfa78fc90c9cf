/*
 * Lists menu button themes, with Messages first at zero.
 */
namespace Client.MainMenu.UI
{
	public enum ButtonTheme
	{
		Messages,
		Shop,
		Characters,
		Friends,
		Inventory,
		Tasks,
		Back
	}
}
