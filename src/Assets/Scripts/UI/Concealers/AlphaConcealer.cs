/*
 * Fades a UI object in and out by driving its CanvasGroup alpha toward a target each update. The
 * constructor makes sure a CanvasGroup exists and sets the starting alpha and raycast blocking
 * from isVisible. A Prepare method sets the target alpha and raycast state, and the shared update
 * then steps alpha toward that target by Lerp. Once alpha is close enough, the next update snaps
 * it to the exact target and reports completion.
 */
using UnityEngine;

namespace Client.UI.Concealers
{
    class AlphaConcealer : UpdateAnimationObjectConcealer
    {
        CanvasGroup canvasGroup;
        protected RectTransform rectTransform;

        protected bool animationCompleted;
        bool finalBlocksRaycasts;
        float finalAlpha;

        float defaultAlpha;
        float minAlpha;

        float alphaFault;

        /// <summary>
        /// The base constructor runs first, so gameObject is already set when BindGameObjects reads
        /// it.
        /// </summary>
        public AlphaConcealer(GameObject gameObject, bool isVisible) : base(gameObject, isVisible)
        {
            BindGameObjects(isVisible);
        }

        void BindGameObjects(bool isVisible)
        {
            rectTransform = gameObject.GetComponent<RectTransform>();
            canvasGroup = gameObject.GetComponent<CanvasGroup>(); 
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.blocksRaycasts = isVisible;
            canvasGroup.alpha = isVisible ? 1.0f : 0.0f;
            // The object stays active; visibility comes only from alpha and blocksRaycasts.
            gameObject.SetActive(true);

            SetDefaultParams();
            // Must follow SetDefaultParams, because the tolerance is derived from defaultAlpha and
            // minAlpha.
            SetFault();
        }

        void SetDefaultParams()
        {
            Speed = 5.0f;
            defaultAlpha = 1.0f;
            minAlpha = 0.0f;
        }

        /// <summary>
        /// Raycasts are switched off at the start of hiding, so a fading popup no longer takes
        /// clicks.
        /// </summary>
        protected override void PrepareForHideAnimation()
        {
            canvasGroup.blocksRaycasts = false;
            animationCompleted = false;
            finalBlocksRaycasts = false;    
            finalAlpha = 0.0f;
            canvasGroup.alpha = GetStartHideAlpha();
        }

        /// <summary>
        /// Raycasts are switched on at once, so the popup takes input while it is still fading in.
        /// </summary>
        protected override void PrepareForShowAnimation()
        {
            canvasGroup.blocksRaycasts = true;
            animationCompleted = false;
            finalBlocksRaycasts = true;
            canvasGroup.alpha = GetStartShowAlpha();
            finalAlpha = 1.0f;
        }

        /// <summary>
        /// Both directions share one update, since each Prepare method has already set finalAlpha
        /// and finalBlocksRaycasts.
        /// </summary>
        protected override bool UpdateHideAnimation()
        {
            return
                UpdateShowAnimation();
        }

        protected override bool UpdateShowAnimation()
        {
            if (canvasGroup == null)
            {
                Debug.LogWarning("Object was destroyed, so set updater = null");
                SetUpdater(null);
                return false;
            }

            // Completion is noticed one update after alpha comes within tolerance, and only then
            // are the exact final values written and true returned.
            if (animationCompleted)
            {
                canvasGroup.blocksRaycasts = finalBlocksRaycasts;
                canvasGroup.alpha = finalAlpha;
                return true;
            }
            else
            {
                canvasGroup.alpha = GetNextAlpha();
                animationCompleted = Mathf.Abs(canvasGroup.alpha - finalAlpha) < alphaFault;
            }

            return false;
        }

        protected virtual float GetNextAlpha()
        {
            // The step is a fraction of the remaining gap: with Speed 5 and deltaTime 0.02, t is
            // 0.1, so alpha 0 becomes 0.1 and then 0.19. The value approaches the target but never
            // lands on it exactly, which is why a tolerance is needed.
            return Mathf.Lerp(canvasGroup.alpha, finalAlpha, Speed * Time.deltaTime);
        }


        /// <summary>
        /// Starting fully visible restarts the fade from 0; any other alpha continues from where it
        /// is, so a reversed animation does not jump.
        /// </summary>
        float GetStartShowAlpha()
        {
            if (canvasGroup.alpha == defaultAlpha)
                return minAlpha;
            return canvasGroup.alpha;
        }

        float GetStartHideAlpha()
        {
            if (canvasGroup.alpha == minAlpha)
                return defaultAlpha;
            return canvasGroup.alpha;
        }


        /// <summary>
        /// With the defaults 1 and 0, this gives 0.0025.
        /// </summary>
        void SetFault()
        {
            alphaFault = Mathf.Abs(defaultAlpha - minAlpha) * 0.0025f;
        }
    }
}
