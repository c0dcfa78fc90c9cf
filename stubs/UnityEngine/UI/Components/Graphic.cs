// Stand-in for the Unity engine (UnityEngine.UI): Graphic and MaskableGraphic, the drawn UI elements, holding colour and material; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private Material materialValue;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        /// <summary>As in Unity, a graphic without a material of its own answers with a default one.</summary>
        public virtual Material material
        {
            get
            {
                if (materialValue == null)
                    materialValue = (Material)Activator.CreateInstance(typeof(Material), true);
                return materialValue;
            }
            set { materialValue = value; }
        }

        public virtual void SetNativeSize()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
