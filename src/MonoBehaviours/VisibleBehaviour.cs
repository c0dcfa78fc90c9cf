/*
 * Relays Unity's renderer visibility callbacks. It stores the state in IsVisible and passes it to
 * setVisible when one is assigned.
 */
namespace Client.MonoBehaviours
{
	using UnityEngine;
	using System;

	public sealed class VisibleBehaviour : MonoBehaviour
	{
		internal Action<bool> setVisible;

		internal bool IsVisible { get; private set; }

		private void OnBecameInvisible()
		{
			IsVisible = false;

			if(setVisible != null)
			{
				setVisible(false);
			}
		}

		private void OnBecameVisible()
		{
			IsVisible = true;

			if(setVisible != null)
			{
				setVisible(true);
			}
		}
	}
}
