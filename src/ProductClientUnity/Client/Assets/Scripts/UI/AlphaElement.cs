/*
 * Fades a CanvasGroup in and out by changing its alpha each frame, and keeps the component enabled
 * only while a fade runs. Show activates the object and raises alpha to 1; Hide lowers alpha to 0
 * and then deactivates the object.
 */
using System;
using UnityEngine;

namespace Client.UI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class AlphaElement : MonoBehaviour
    {
        public float showSpeed = 1f;
        public float hideSpeed = 1f;

        private CanvasGroup canvasGroup;

        private bool show;

        internal bool IsHidden { get { return canvasGroup.alpha.Equals(0f); } }

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            // The component is enabled by default and show starts false, so the first Update
            // finishes a hide and deactivates the object unless Show was called first.
            canvasGroup.alpha = 0f;
        }

        void Update()
        {
            if(show)
            {
                float a = canvasGroup.alpha;
                // With showSpeed 1 a fade-in takes one second; a speed of 2 halves that.
                a += Time.deltaTime * showSpeed;
                if(a >= 1f)
                {
                    canvasGroup.alpha = 1f;
                    enabled = false;
                    return;
                }

                canvasGroup.alpha = a;
            }else
            {
                var a = canvasGroup.alpha;
                a -= Time.deltaTime * hideSpeed;
                if(a <= 0f)
                {
                    canvasGroup.alpha = 0f;
                    enabled = false;
                    gameObject.SetActive(false);
                    return;
                }

                canvasGroup.alpha = a;
            }
        }

        public void Show()
        {
            show = true;
            // Already fully visible, so there is nothing to animate and Update stays off.
            if(canvasGroup.alpha == 1f)
                return;

            enabled = true;
            gameObject.SetActive(true);
        }
        public void Hide()
        {
            show = false;
            // Already transparent; the object is not deactivated on this path.
            if(canvasGroup.alpha == 0f)
                return;
            enabled = true;
        }
    }
}
