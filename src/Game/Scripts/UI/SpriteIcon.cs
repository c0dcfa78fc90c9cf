/*
 * Puts a sprite on the attached Image and sets the AspectRatioFitter to the sprite's width over
 * its height. A 200×100 sprite gives a ratio of 2.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
	[RequireComponent(typeof(Image))]
	[RequireComponent(typeof(AspectRatioFitter))]
	class SpriteIcon: MonoBehaviour
	{
		private Image image;
		private AspectRatioFitter fitter;

		public void SetSprite(Sprite sprite)
		{
			if (sprite == null)
			{
				Debug.LogWarning("Sprite == null!");
				return;
			}

			// SetSprite may run before Awake, so the components are fetched on demand.
			if (image == null)
			{
				Init();
			}

			image.sprite = sprite;
			fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
		}

		private void Awake()
		{
			Init();
		}

		private void Init()
		{
			image = GetComponent<Image>();
			fitter = GetComponent<AspectRatioFitter>();
		}
	}
}
