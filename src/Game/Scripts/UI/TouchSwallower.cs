/*
 * Passes pointer clicks on this object to the onClick callback.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.UI
{
	public class TouchSwallower : MonoBehaviour, IPointerClickHandler
	{
		public Action onClick;
		public void OnPointerClick(PointerEventData eventData)
		{
			onClick?.Invoke();
		}
	}
}
