/*
 * Stacks child RectTransforms top to bottom with padding and spacing, then resizes itself to the
 * widest child and the total height.
 */
using UnityEngine;

namespace Client.UI
{
	public class VerticalLayout : MonoBehaviour
	{
		[SerializeField] private float paddingTop;
		[SerializeField] private float paddingBottom;
		[SerializeField] private float spacingY;

		/// <summary>
		/// With paddingTop 10, spacing 5, and a first child 20 high with pivot 0.5, the child's
		/// centre lands at -20. It spans -10 to -30, and posY becomes -30. The next child's top
		/// goes at -35.
		/// </summary>
		public void Rebuild()
		{
			RectTransform rectTransform = (RectTransform) transform;
			// Adding spacingY here cancels the subtraction for the first child, so spacing falls
			// only between children.
			var posY = -paddingTop + spacingY;
			var maxX = 0.0f;
			for (int i = 0; i < rectTransform.childCount; ++i)
			{
				RectTransform child = (RectTransform) rectTransform.GetChild(i);
				child.anchorMin = child.anchorMax = new Vector2(0.0f, 1.0f);
				float h = child.sizeDelta.y * (1.0f - child.pivot.y);
				float anchored = posY - spacingY - h;
				// Offsetting by pivot.x times the width puts each child's left edge on the
				// container's left edge.
				child.anchoredPosition = new Vector2(child.pivot.x * child.rect.width, anchored);
				posY = anchored - child.sizeDelta.y + h;

				if (child.rect.width > maxX)
				{
					maxX = child.rect.width;
				}
			}

			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxX);
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Abs(posY) + paddingBottom);
		}
	}
}
