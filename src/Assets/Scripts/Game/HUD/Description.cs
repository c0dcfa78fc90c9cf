/*
 * Fades a description panel, with a header and body text, in and out through its CanvasGroup
 * alpha. Show fills the texts and starts the fade-in, Hide starts the fade-out, and Update moves
 * alpha toward the target each frame. It deactivates the object once it is fully transparent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD
{
    class Description : MonoBehaviour
    {
        public float alphaChangeSpeed = 1.0f;

        bool show;
        CanvasGroup canvasGroup;
        Text header, text;
        
        void Start()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            text = transform.Find("Text").GetComponent<Text>();
            header = transform.Find("Header/Text").GetComponent<Text>();

            // Starts invisible and inactive, so nothing shows until Show is called.
            canvasGroup.alpha = 0.0f;
            gameObject.SetActive(false);
        }

        void Update()
        {
            // Alpha changes by alphaChangeSpeed per second; at 1.0 a full fade takes one second.
            var tickAlpha = (show ? alphaChangeSpeed : -alphaChangeSpeed) * Time.deltaTime;
            var alpha = canvasGroup.alpha;

            alpha = Mathf.Clamp01(alpha + tickAlpha);

            canvasGroup.alpha = alpha;

            // Deactivating stops Update, so Show must reactivate the object before any fade-in can
            // run.
            if (alpha == 0.0f)
                gameObject.SetActive(false);
        }

        public void Show(string header, string text)
        {
            gameObject.SetActive(true);
            
            this.header.text = header;
            this.text.text = text;
            this.show = true;
        }

        public void Hide()
        {
            show = false;
        }
    }
}
