/*
 * Holds sprite, color, type and raycast settings for an Image and applies all of them when an
 * Image is bound. Each setter stores its value and also applies it at once if an Image is already
 * bound. Because binding overwrites the Image with stored values, defaults take effect too: white
 * color, the Simple type unless set, and raycasts off unless enabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI.Popups.Configurators
{
    class ImageConfigurator
    {
        Sprite sprite;
        Image image;
        Color color = Color.white;

        Image.Type type;

        bool raycastTarget;

        public void SetImage(Image target)
        {
            if (target == null)
                return;
            image = target;

            // If no sprite was chosen yet, the Image keeps its own sprite instead of having it
            // cleared by ApplySprite.
            if (sprite == null)
                sprite = image.sprite;

            ApplySprite();
            ApplyColor();
            ApplyType();
            ApplyRaycastTarget();
        }

        public void SetRaycastTarget(bool val)
        {
            raycastTarget = val;
            if (image != null)
            {
                ApplyRaycastTarget();
            }
        }

        public void SetSprite(Sprite sprite)
        {
            this.sprite = sprite;
            if (image != null)
            {
                ApplySprite();
            }
        }

        public void SetColor(Color color)
        {
            this.color = color;
            if (image != null)
            {
                ApplyColor();
            }
        }

        public void SetType(Image.Type type)
        {
            this.type = type;
            if (image != null)
            {
                ApplyType();
            }
        }

        public void SetNativeSize()
        {
            // Unlike the setters, this calls the Image directly and needs one to be bound first.
            image.SetNativeSize();
        }


        void ApplySprite()
        {
            image.sprite = sprite;
        }

        void ApplyColor()
        {
            image.color = color;
        }

        void ApplyType()
        {
            image.type = type;
        }

        void ApplyRaycastTarget()
        {
            image.raycastTarget = raycastTarget;
        }
    }
}
