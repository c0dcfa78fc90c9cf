/*
 * Stores horizontal and vertical fit modes and applies them to a ContentSizeFitter once one is
 * bound. Modes set before binding are applied at bind time, and modes set after binding are
 * applied immediately.
 */
using UnityEngine.UI;

namespace Client.UI.Popups.Configurators
{
    class ContentSizeFitterConfigurator
    {
        UnityEngine.UI.ContentSizeFitter contentSizeFitter;

        UnityEngine.UI.ContentSizeFitter.FitMode horizontalFitMode;
        /// <summary>
        /// Both modes default to FitMode.Unconstrained, and binding without SetSizeFitter applies
        /// that.
        /// </summary>
        UnityEngine.UI.ContentSizeFitter.FitMode verticalFitMode;

        public void SetFitter(ContentSizeFitter fitter)
        {
            // A null fitter is ignored, and any previously bound fitter stays in use.
            if (fitter == null)
                return;
            contentSizeFitter = fitter;
            ApplyFitModeSettings();
        }

        public void SetSizeFitter(ContentSizeFitter.FitMode horizontal, ContentSizeFitter.FitMode vertical)
        {
            horizontalFitMode = horizontal;
            verticalFitMode = vertical;

            if (contentSizeFitter != null)
            {
                ApplyFitModeSettings();
            }
        }

        void ApplyFitModeSettings()
        {
            contentSizeFitter.horizontalFit = horizontalFitMode;
            contentSizeFitter.verticalFit = verticalFitMode;
        }
    }
}
