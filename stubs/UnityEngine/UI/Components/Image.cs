// Stand-in for the Unity engine (UnityEngine.UI): Image, holding its sprite, type and fill.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        private Sprite spriteValue;
        private bool spriteSet;
        private float fill = 1f;

        /// <summary>The sprite set; an image of a blank placeholder answers with a blank sprite until one is set.</summary>
        public Sprite sprite
        {
            get
            {
                if (spriteValue == null && !spriteSet && IsBlank)
                    spriteValue = Sprite.CreateBlank(name);
                return spriteValue;
            }
            set
            {
                spriteValue = value;
                spriteSet = true;
            }
        }

        public Type type { get; set; }
        public float fillAmount { get { return fill; } set { fill = Mathf.Clamp01(value); } }
        public bool preserveAspect { get; set; }

        public override void SetNativeSize()
        {
            if (sprite != null && rectTransform != null)
                rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
        }
    }
}
