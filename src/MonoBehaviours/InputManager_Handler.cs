/*
 * Turns pointer events into stick-style input. The press callback's return value decides whether
 * the gesture counts as a drag. Drags update a normalized Direction and a Magnitude from 0 to 1,
 * measured from this object's position, and call the drag callback. Release calls its callback
 * only for drags. Holding still for more than 0.5 s fires the hold callback once. The press
 * callback must be set before the first press.
 */
namespace Client.MonoBehaviours
{
	using System;
	using UnityEngine;
	using UnityEngine.EventSystems;

	public class Handler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		public Vector2 Direction { get; private set; }
		public float Magnitude { get; private set; }

		public Vector2 DirectionDelta { get; private set; }

		public bool Pressed { get; private set; }
	
		public float maxDistance = 100f;

		private bool drag = false;

		private Func<bool> pressCallback;
		private Action<Vector2> dragCallback;
		private Action releaseCallback;
		private Action holdCallback;

		/// <summary>
		/// float.MaxValue means no hold is pending.
		/// </summary>
		private float holdStartTime = float.MaxValue;

		public void SetPressCallback(Func<bool> callback)
		{
			pressCallback = callback;
		}

		public void SetDragCallback(Action<Vector2> callback)
		{
			dragCallback = callback;
		}

		public void SetReleaseCallback(Action callback)
		{
			releaseCallback = callback;
		}

		public void SetHoldCallback(Action callback)
		{
			holdCallback = callback;
		}

	
		public void OnPointerDown(PointerEventData eventData)
		{
			holdStartTime = Time.time;
			Pressed = true;
			drag = pressCallback();
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			holdStartTime = float.MaxValue;
			Pressed = false;

			Magnitude = 0f;

			if (drag)
			{
				releaseCallback();
			}
		}
	
		public void OnDrag(PointerEventData eventData)
		{
			var distance = eventData.position - eventData.pressPosition;
			// Moving more than 5 pixels on either axis cancels the pending hold.
			if(Mathf.Abs(distance.x) > 5f || Mathf.Abs(distance.y) > 5f)
			{
				holdStartTime = float.MaxValue;
			}

			if (drag)
			{
				Direction = eventData.position - (Vector2)transform.position;
				Magnitude = Direction.magnitude;
				Direction /= Magnitude;
				// Example: with maxDistance 100, a pointer 50 px away gives 0.5 and one 150 px
				// away gives 1.
				Magnitude = Mathf.Min(Magnitude / maxDistance, 1f);

				dragCallback(eventData.position);

				DirectionDelta = eventData.delta;
			}
		}
	
		private void Update()
		{
			if(holdCallback != null && holdStartTime + 0.5f < Time.time)
			{
				holdCallback();
				holdStartTime = float.MaxValue;
			}

			// Cleared every frame, so DirectionDelta holds only the delta from the latest drag
			// event.
			DirectionDelta = Vector2.zero;
		}
	}
}
