/*
 * A Button that measures how long it is held while the pointer stays over it, and records the
 * latest drag delta. Pointer handlers set the press state and the last pointer position. Update
 * accumulates hold time and detects when the pointer leaves the rectangle.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI
{
	public class PressableButton : Button, IDragHandler
	{
		public bool IsPressed { get; private set; }
		public float HardPressTime { get; private set; }
		public bool HardPressDropped { get; private set; }
		public Vector2 DirectionDelta { get; private set; }

		private RectTransform rectTransform;

		private Vector2 lastPos;

		protected override void Awake()
		{
			base.Awake();
			rectTransform = GetComponent<RectTransform>();
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			IsPressed = true;
			lastPos = eventData.position;
			HardPressDropped = false;
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
			IsPressed = false;
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.dragging)
			{
				DirectionDelta = eventData.delta;
				lastPos = eventData.position;
			}
		}

		/// <summary>
		/// Time is unscaled, so the hold still counts while timeScale is 0. Leaving the rectangle
		/// resets the time and sets HardPressDropped until the next press. DirectionDelta is
		/// cleared each frame, so it reports only the newest drag.
		/// </summary>
		private void Update()
		{
			if (IsPressed)
			{
				if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, lastPos))
				{
					HardPressTime += Time.unscaledDeltaTime;
				}
				else
				{
					HardPressTime = 0.0f;
					HardPressDropped = true;
				}
			}
			else
			{
				HardPressTime = 0.0f;
			}

			DirectionDelta = Vector2.zero;
		}
	}
}
