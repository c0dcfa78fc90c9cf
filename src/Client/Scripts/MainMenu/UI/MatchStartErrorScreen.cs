/*
 * Creates the error screen under the canvas once. Clicking the screen itself or its child Button
 * hides it. Show and Hide only play clips by name, so the object stays in the scene.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
	public class MatchStartErrorScreen
	{
		Animation animation;

		public MatchStartErrorScreen(Transform canvasTransform)
		{
			var prefabErrorScreen = Resources.Load<Transform>("Prefabs/UI/MainMenu/ErrorScreen");
			prefabErrorScreen = Object.Instantiate(prefabErrorScreen, canvasTransform, false);

			var panel = prefabErrorScreen.GetComponent<Button>();
			panel.onClick.AddListener(Hide);

			var closeBtn = Client.UI.UiExtensions.FindChildComponent<Button>(prefabErrorScreen, "Button");
			closeBtn.onClick.AddListener(Hide);

			animation = prefabErrorScreen.GetComponent<Animation>();
		}

		public void Hide()
		{
			animation.Play("HideMenuView");
		}

		public void Show()
		{
			animation.Play("ShowMenuView");
		}
	}
}
