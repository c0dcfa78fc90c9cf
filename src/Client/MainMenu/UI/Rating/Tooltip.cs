/*
 * Wraps a tooltip's RectTransform, Image, CanvasGroup and child text so it can be sized to its
 * text and kept on screen. SetText resizes the tooltip and then places it again. SetMousePosition
 * turns the cursor into a world point and passes it to SetPosition, which moves the tooltip back
 * when its lower or left edge would pass the screen edge.
 */
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.Rating
{
	internal class Tooltip
	{
		ITextMeshProUGUIAdapter label;
		RectTransform imageTransform;
		Image image;
		CanvasGroup canvasGroup;

		public Vector2 Pivot
		{
			get
			{
				return imageTransform.pivot;
			}
			set
			{
				imageTransform.pivot = value;
			}
		}

		public float Alpha
		{
			get
			{
				return canvasGroup.alpha;
			}
			set
			{
				canvasGroup.alpha = value;
			}
		}

		public Vector2 Offset
		{
			get;
			set;
		} = new Vector2(20f, 30f);

		/// <summary>
		/// The transform must be a RectTransform that carries an Image and a CanvasGroup and has a
		/// child named Text.
		/// </summary>
		public Tooltip(Transform transform)
		{
			label = UiExtensions.FindChildComponent<ITextMeshProUGUIAdapter>(transform, "Text");
			imageTransform = (RectTransform)transform;
			image = transform.GetComponent<Image>();
			canvasGroup = transform.GetComponent<CanvasGroup>();
		}

		public void SetText(string text)
		{
			label.Text = text;
			Vector2 size = label.GetSize();
			// Offset pads the background around the text, by default 20 wide and 30 tall.
			imageTransform.sizeDelta = size + Offset;
			// Placing it again after the resize keeps the larger rect inside the bottom and left
			// screen edges.
			SetPosition(imageTransform.position);
		}

		public void SetPosition(Vector2 position)
		{
			Camera worldCamera = image.canvas.worldCamera;
			if ((bool)worldCamera)
			{
				Vector3 vector = worldCamera.WorldToScreenPoint(position) / image.canvas.scaleFactor;
				// rect.yMin depends on the pivot. A negative sum means the lower edge lies below
				// the screen, so the position moves up by the overshoot.
				if (vector.y + imageTransform.rect.yMin < 0f)
				{
					position.y = position.y - imageTransform.rect.yMin - vector.y;
				}
				if (vector.x + imageTransform.rect.xMin < 0f)
				{
					position.x = position.x - imageTransform.rect.xMin - vector.x;
				}
			}
			image.transform.position = position;
		}

		public void SetMousePosition()
		{
			Vector3 mousePosition = Input.mousePosition;
			mousePosition.z = 0f;
			Camera worldCamera = image.canvas.worldCamera;
			// Without a camera, the raw screen position is used as is.
			if ((bool)worldCamera)
			{
				mousePosition = worldCamera.ScreenToWorldPoint(mousePosition);
			}
			SetPosition(mousePosition);
		}
	}
}
