/*
 * Lays out a RectTransform's children in one left-to-right row from its top-left corner and
 * resizes the parent to fit them.
 */
using UnityEngine;

namespace Client.UI
{
	public class HorizontalLayout : MonoBehaviour
	{
		[SerializeField] private float paddingLeft;
		[SerializeField] private float paddingRight;
		[SerializeField] private float spacing;

		public void Rebuild()
		{
			RectTransform rectTransform = (RectTransform) transform;
			var posX = paddingLeft - spacing;
			var maxY = 0.0f;
			for (int i = 0; i < rectTransform.childCount; ++i)
			{
				RectTransform child = (RectTransform) rectTransform.GetChild(i);
				child.anchorMin = child.anchorMax = new Vector2(0.0f, 1.0f);
				// Each child's left edge lands at the previous right edge plus spacing, shifted by
				// its pivot: with paddingLeft 10, spacing 5 and a 100-wide child pivoted at 0.5,
				// anchored x is 60 and posX becomes 110.
				float w = child.sizeDelta.x * child.pivot.x;
				float anchored = posX + spacing + w;
				child.anchoredPosition = new Vector2(anchored, -(1.0f - child.pivot.y) * child.rect.height);
				posX = anchored + child.sizeDelta.x - w;

				if (child.rect.height > maxY)
				{
					maxY = child.rect.height;
				}
			}

			// Width is the last right edge plus paddingRight; height is the tallest child.
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Abs(posX) + paddingRight);
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, maxY);
		}
	}
}
