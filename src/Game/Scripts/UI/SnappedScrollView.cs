/*
 * Runs a horizontal carousel of skill images that the user drags, that coasts with inertia and
 * then snaps to the nearest element, enlarging elements near the focus point and reporting the
 * focused one to a listener. Pointer handlers record drag state and release velocity, while Update
 * moves the content, picks a snap target and sets scales. Presses on a SkillImage are forwarded to
 * it and turn into scrolling only when the image is dragged outside its own drag mode. An element
 * is focused when the content sits at the negative of its x.
 */
using System.Collections.Generic;
using Client.Network.Lobby.Skills;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.UI
{
	public class SnappedScrollView : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
	{
		public float MaxSpeed { get; set; } = 700.0f;
		public float SnapDeceleration { get; set; } = 5.0f;
		public float Spacing { get; set; } = 100.0f;
		
		public IScrollElementStateListenter listener;
		
		private List<RectTransform> elements = new List<RectTransform>(32);

		private UnityEngine.UI.CanvasScaler scaler;
		private RectTransform content;

		private bool isPressed;
		private bool isDrag;
		private bool isSnapping;

		private float velocity;
		private float elementSize;
		private float startContentPosition;
		private Vector2 startPointerPosition;

		private Vector2 lastPointerPosition;
		private Vector2 targetContentPosition;
		/// <summary>
		/// Next free x for AddElement; its negative is the left drag limit.
		/// </summary>
		private float lastX;

		private float holdTimer;
		private SkillImage curImage;
		private SkillImage activeImage;
		
		private void Awake()
		{
			content = transform.FindChildComponent<RectTransform>("Viewport/Content");
			scaler = transform.GetComponentInParent<UnityEngine.UI.CanvasScaler>();
		}

		public void AddElement(GameObject elem)
		{
			RectTransform rectTransform = elem.GetComponent<RectTransform>();
			// Each element sits at lastX, which then advances by its width plus Spacing;
			// elementSize keeps the latest width for the drag clamp. The first element added
			// becomes active at once.
			rectTransform.anchoredPosition = new Vector2(lastX, 0);
			elementSize = rectTransform.sizeDelta.x;
			lastX += elementSize + Spacing;
			if (elements.Count == 0)
			{
				activeImage = elem.GetComponent<SkillImage>();
				listener?.OnElementActive(activeImage);
			}

			elements.Add(rectTransform);
		}

		public void ClearContent()
		{
			foreach (var item in elements)
			{
				Destroy(item.gameObject);
			}

			elements.Clear();
			isDrag = false;
			// Resetting the target as well as the position keeps Update from moving the content on
			// its own; the listener receives null.
			targetContentPosition = content.anchoredPosition = new Vector2();
			lastX = 0;
			curImage = null;
			activeImage = null;
			listener?.OnElementActive(activeImage);
		}

		public void FocusElementWithSkill(Skill skill)
		{
			foreach (RectTransform elem in elements)
			{
				var skillImg = elem.GetComponent<SkillImage>();

				if (skillImg != null && skillImg.skill == skill)
				{
					var curX = content.anchoredPosition.x;
					// Seeding velocity with just the direction lets the snapping lerp in Update
					// build speed toward the target.
					targetContentPosition.x = -elem.anchoredPosition.x;
					velocity = Mathf.Sign(targetContentPosition.x - curX);
					isSnapping = true;
					activeImage = skillImg;
					listener?.OnElementActive(activeImage);
				}
			}
		}

		private void Update()
		{
			if (isPressed)
				holdTimer += Time.deltaTime;
			else
				holdTimer = 0;

			foreach (var elem in elements)
			{
				// Scale grows linearly within 200 units of the focus point: at distance 100 the
				// ratio is 0.5 and scale 1.3, at 0 it is 1.6. A ratio above 0.6, a distance under
				// 80, makes the element active.
				var dist = Mathf.Abs(content.anchoredPosition.x + elem.anchoredPosition.x);
				dist = Mathf.Min(dist, 200.0f);
				var ratio = 1.0f - dist / 200.0f;

				elem.localScale = Vector3.one * (1.0f + 0.6f * ratio);

				if (ratio > 0.6f)
				{
					var img = elem.GetComponent<SkillImage>();
					if (img != activeImage)
					{
						activeImage = img;
						listener?.OnElementActive(activeImage);
					}
				}
			}

			if (elements.Count == 0)
			{
				return;
			}

			// Without a drag, velocity either decays freely or, while snapping, eases toward five
			// times the remaining distance, and is capped at MaxSpeed either way.
			if (!isDrag && targetContentPosition.x != content.anchoredPosition.x)
			{
				if (!isSnapping)
				{
					velocity = Mathf.Lerp(velocity, 0, SnapDeceleration * Time.deltaTime);
				}
				else
				{
					velocity = Mathf.Lerp(velocity, (targetContentPosition.x - content.anchoredPosition.x) * 5f,
						SnapDeceleration * Time.deltaTime);
				}

				velocity = Mathf.Clamp(velocity, -MaxSpeed, MaxSpeed);

				// Once free coasting drops below 80 units per second, targets the element whose x
				// is nearest the current view.
				if (Mathf.Abs(velocity) < 80.0f && !isSnapping)
				{
					var curX = -content.anchoredPosition.x;
					var targetX = 0.0f;
					var minDist = float.MaxValue;
					foreach (var elem in elements)
					{
						var elemX = elem.anchoredPosition.x;
						var dist = elemX - curX;
						dist = Mathf.Abs(dist);
						if (dist < minDist)
						{
							minDist = dist;
							targetX = -elemX;
						}
					}

					targetContentPosition = content.anchoredPosition;
					targetContentPosition.x = targetX;

					isSnapping = true;
				}

				var delta = velocity * Time.deltaTime;

				var targetDist = targetContentPosition.x - content.anchoredPosition.x;
				// Ends the snap by jumping to the target when this frame's step would exceed twice
				// the remaining distance, instead of overshooting.
				if (isSnapping && Mathf.Abs(delta) > Mathf.Abs(targetDist) * 2f)
				{
					content.anchoredPosition = targetContentPosition;
					return;
				}

				var pos = content.anchoredPosition;
				pos.x += delta;
				content.anchoredPosition = pos;
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			// Only mouse pointers (negative ids) and the first touch (id 0) are handled.
			if (eventData.pointerId > 0)
				return;
			
			if (elements.Count == 0)
			{
				return;
			}

			isSnapping = false;

			if (curImage != null)
			{
				curImage.OnPointerUp(eventData);
				curImage = null;
			}

			var obj = eventData.pointerCurrentRaycast.gameObject;
			if (obj != null)
				curImage = obj.GetComponentInParent<SkillImage>();

			if (curImage != null)
			{
				curImage.OnPointerDown(eventData);
				isPressed = true;
			}
			else
			{
				// A press that misses every SkillImage starts scrolling at once.
				isDrag = true;
			}

			startPointerPosition = eventData.position;
			startContentPosition = content.anchoredPosition.x;
			lastPointerPosition = eventData.position;
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (eventData.pointerId > 0)
				return;
			
			if (curImage != null)
			{
				curImage.OnDrag(eventData);
				if (curImage.IsDragMode)
					return;
			}

			if (isPressed)
			{
				isDrag = true;
			}

			isSnapping = false;

			var delta = eventData.position.x - lastPointerPosition.x;
			// Converts screen pixels to a 1920-wide reference, so a 10-pixel move on a 960-pixel
			// screen scrolls 20 units. The position stays between -lastX and one element step past
			// the start.
			delta *= 1920.0f / Screen.width;
			lastPointerPosition = eventData.position;

			var pos = content.anchoredPosition;
			pos.x += delta;
			pos.x = Mathf.Clamp(pos.x, -lastX, elementSize + Spacing);
			content.anchoredPosition = pos;
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.pointerId > 0)
				return;
			
			if (curImage != null)
				curImage.OnPointerUp(eventData);

			if (!isDrag)
			{
				return;
			}

			isDrag = false;
			isSnapping = false;

			var delta = eventData.position.x - lastPointerPosition.x;
			delta *= 1920.0f / Screen.width;
			// Release velocity is the pointer movement since the last drag event over this frame's
			// duration, clamped to MaxSpeed; Update uses it for the coasting.
			velocity = delta / Time.deltaTime;
			velocity = Mathf.Clamp(velocity, -MaxSpeed, MaxSpeed);

			if (velocity == 0.0f)
				velocity = 1.0f;

			curImage = null;
		}
	}
}
