/*
 * Shows and hides a UI object by easing its CanvasGroup alpha and the uniform scale of its
 * RectTransform a little each frame, while the object itself stays active. The constructor makes
 * sure a CanvasGroup exists and sets the starting alpha and raycast state. A prepare step sets the
 * start and target values. The shared per-frame update then lerps toward those targets until the
 * scale lands within a small tolerance. On the next update it snaps everything to the exact
 * targets and reports completion. Hiding grows the object from 1 to MaxScale while it fades out,
 * and showing shrinks it from MaxScale back to 1 while it fades in.
 */
using UnityEngine;

namespace Client.UI.Concealers
{
    class AlphaScaleConcealer : UpdateAnimationObjectConcealer
    {
        CanvasGroup canvasGroup;
        protected RectTransform rectTransform;

        /// <summary>
        /// Set by GetNextScale once the scale is close enough; the following update applies the
        /// final values and returns true, so completion is reported one frame later.
        /// </summary>
        protected bool animationCompleted;
        bool finalBlocksRaycasts;
        float finalAlpha;
        protected float finalScale;

        protected float defaultScale;
        float defaultAlpha;
        float minAlpha;

        public float MaxScale { get; set; }

        /// <summary>
        /// Scale tolerance for ending the animation, computed once at construction; changing
        /// MaxScale later does not recompute it.
        /// </summary>
        float positionFault;

        public AlphaScaleConcealer(GameObject gameObject, bool isVisible) : base(gameObject, isVisible)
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
            // The object is always left active; the hidden state is expressed as alpha 0 with
            // raycasts blocked off.
            gameObject.SetActive(true);

            SetDefaultParams();
            SetFault();
        }

        void SetDefaultParams()
        {
            Speed = 5.0f;
            MaxScale = 1.5f;
            defaultScale = 1.0f;
            defaultAlpha = 1.0f;
            minAlpha = 0.0f;
        }

        protected override void PrepareForHideAnimation()
        {
            // Raycasts are turned off at once, so a hiding object stops catching clicks during its
            // fade rather than at the end.
            canvasGroup.blocksRaycasts = false;
            animationCompleted = false;
            finalBlocksRaycasts = false;
            finalAlpha = 0.0f;
            // Hiding grows the object toward MaxScale, for example from 1.0 to 1.5, while alpha
            // goes to 0.
            finalScale = MaxScale;
            canvasGroup.alpha = GetStartHideAlpha();
            float scale = GetStartHideScale();
            rectTransform.localScale = new Vector3(scale, scale, scale);
        }

        protected override void PrepareForShowAnimation()
        {
            // Raycasts are turned on at the start of showing, before the object is fully opaque.
            canvasGroup.blocksRaycasts = true;
            animationCompleted = false;
            finalBlocksRaycasts = true;
            canvasGroup.alpha = GetStartShowAlpha();
            float scale = GetStartShowScale();
            rectTransform.localScale = new Vector3(scale, scale, scale);
            finalAlpha = 1.0f;
            finalScale = 1.0f;
        }

        protected override bool UpdateHideAnimation()
        {
            // Hide and show share one update; only the targets set by the prepare methods differ,
            // and a subclass override of UpdateShowAnimation therefore also runs during hiding.
            return
                UpdateShowAnimation();
        }

        protected override bool UpdateShowAnimation()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // the concealer detaches from its updater instead of touching a dead object.
            if (canvasGroup == null)
            {
                Debug.LogWarning("Object was destroyed, so set updater = null");
                SetUpdater(null);
                return false;
            }

            if (animationCompleted)
            {
                canvasGroup.blocksRaycasts = finalBlocksRaycasts;
                canvasGroup.alpha = finalAlpha;
                rectTransform.localScale = new Vector3(finalScale, finalScale, finalScale);
                return true;
            }
            else
            {
                canvasGroup.alpha = GetNextAlpha();
                float scale = GetNextScale();
                rectTransform.localScale = new Vector3(scale, scale, scale);
            }

            return false;
        }

        protected virtual float GetNextAlpha()
        {
            // Moves a fixed fraction of the remaining distance each frame, for example Speed 5 and
            // deltaTime 0.02 give t = 0.1, which is 10% of the gap; alpha never decides
            // completion, only scale does.
            return Mathf.Lerp(canvasGroup.alpha, finalAlpha, Speed * Time.deltaTime);
        }

        protected virtual float GetNextScale()
        {
            float val = Mathf.Lerp(rectTransform.localScale.x, finalScale, Speed * Time.deltaTime);
            // With MaxScale 1.5 and defaultScale 1.0 the tolerance is 0.5 × 0.0025 = 0.00125.
            if (Mathf.Abs(val - finalScale) < positionFault)
            {
                val = finalScale;
                animationCompleted = true;
            }
            return val;
        }

        float GetStartShowScale()
        {
            return MaxScale;
        }

        float GetStartHideScale()
        {
            return defaultScale;
        }

        float GetStartShowAlpha()
        {
            // A fully shown object starts its show from alpha 0; an interrupted hide, for example
            // at alpha 0.4, resumes from 0.4 instead of jumping.
            if (canvasGroup.alpha == defaultAlpha)
                return minAlpha;
            return canvasGroup.alpha;
        }

        float GetStartHideAlpha()
        {
            // A fully hidden object starts its hide from full alpha; otherwise the fade continues
            // from the current alpha.
            if (canvasGroup.alpha == minAlpha)
                return defaultAlpha;
            return canvasGroup.alpha;
        }


        void SetFault()
        {
            positionFault = Mathf.Abs(MaxScale - defaultScale) * 0.0025f;
        }
    }

}
