/*
 * Base for menu screens that load a prefab from Resources, instantiate it under a parent and start
 * it fully transparent when it has a CanvasGroup. Show and Hide play named animations and flip the
 * shared enabled flag, ignoring calls that would not change it.
 */
using Client.UI;
using UnityEngine;

namespace Client.MainMenu.UI
{
	internal abstract class MenuView : IMenuView
	{
		protected string ShowAnimName { get; set; } = "ShowMenuView";
		protected string HideAnimName { get; set; } = "HideMenuView";

		protected bool enabled = false;

		protected Animation anim;

		protected Transform Transform { get; private set; }

		internal bool IsVisible { get => enabled; }

		public MenuView(Transform parent, string prefabResourcePath)
		{
			Transform = Resources.Load<Transform>(prefabResourcePath);
			var originName = Transform.name;
			Transform = Object.Instantiate(Transform, parent, false);
			// Unity appends a clone suffix to instantiated objects; restoring the prefab's name
			// keeps lookups by name working.
			Transform.name = originName;
			anim = Transform.GetComponent<Animation>();
			var canvasGroup = Transform.GetComponent<CanvasGroup>();
			if((bool)canvasGroup)
			{
				canvasGroup.alpha = 0;
			}
		}

		public virtual void Hide()
		{
			if (!enabled)
			{
				return;
			}

			anim.Play(HideAnimName);
			enabled = false;
		}

		public virtual void Show()
		{
			if (enabled)
			{
				return;
			}

			anim.Play(ShowAnimName);
			enabled = true;
		}
	}
}
