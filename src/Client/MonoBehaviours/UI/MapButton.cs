/*
 * Lets a tap on a map image pick a zone by reading the red channel of the tapped pixel. Start
 * picks a random zone from 1 to 8 and works out texture pixels per rect unit. OnPointerDown maps
 * the touch into texture coordinates. If the red value holds a zone, it stores it in the static
 * ZoneId and the global shader float.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.MonoBehaviours
{
    public class MapButton : MonoBehaviour, IPointerDownHandler
    {
        public static int ZoneId;
        
        private float rectWidth;
        private float rectHeight;
        private Vector2 scale;

        private Vector2 pivot;

        private Image image;

        private void Start()
        {
            // Uses ZoneId*10/255, the same scale as the red channel, so zone 3 gives 30/255.
            ZoneId = Random.Range(1, 9);
            Shader.SetGlobalFloat("_MapButtonId", ZoneId*10f/255f);

            image = GetComponent<Image>();

            RectTransform rectTransform = (RectTransform) transform;

            pivot = rectTransform.pivot;

            int pixWidth = image.sprite.texture.width;
            int pixHeight = image.sprite.texture.height;

            rectWidth = rectTransform.rect.width;
            rectHeight = rectTransform.rect.height;

            // Texture pixels per rect unit; GetPixel later needs the texture to be readable.
            scale = new Vector2(pixWidth / rectWidth, pixHeight / rectHeight);
        }

        public void OnPointerDown(PointerEventData data)
        {
            Vector2 point;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(this.GetComponent<RectTransform>(), data.position, data.pressEventCamera, out point))
                return;
            
            Sprite sprite = image.sprite;
            // Shifts from pivot-relative to bottom-left coordinates: with pivot 0.5 and width 200,
            // point.x -100 becomes 0.
            int x = (int) ((point.x + pivot.x*rectWidth)*scale.x);
            int y = (int) ((point.y + pivot.y*rectHeight)*scale.y);

            Color col = sprite.texture.GetPixel(x, y);

            // Red 0.12 gives 30.6/10, which truncates to zone 3; red below 10/255 gives 0 and is
            // ignored.
            if ((int) (col.r*255/10) > 0)
            {
                ZoneId = (int) (col.r*255/10);
                Shader.SetGlobalFloat("_MapButtonId", col.r);
            }
        }
    }
}
