/*
 * Base for a progress bar that animates between two fill levels using two images inside a fill
 * zone. fillImg grows from the zone's left edge, and fillDiffImg sits at a fractional anchor
 * position and shows the part that changes. Subclasses decide both widths, and where and in which
 * direction the difference image grows. SetStartValues must be called first to set startVal,
 * endVal and the anchors, then SetProgress with progress from 0 to 1.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

#region

using Debug = UnityEngine.Debug;
using UnityEngine;

#endregion

namespace Client.UI.AnimatedProgressbar
{
    internal abstract class ProgressbarFill
    {
        private RectTransform fillZone;
        private RectTransform fillImg;
        private RectTransform fillDiffImg;

        protected float startVal;
        protected float endVal;
        protected float startEndDiff;

        public ProgressbarFill(RectTransform fillZone, RectTransform fillImg, RectTransform fillDiffImg)
        {
            this.fillZone = fillZone;
            this.fillImg = fillImg;
            this.fillDiffImg = fillDiffImg;
        }

        protected abstract float GetFillVal(float progress);
        protected abstract float GetDiffVal(float progress);
        protected abstract float GetDiffImgPivot(float startVal, float endVal);
        protected abstract float GetDiffImgPos(float startVal, float endVal);

        public void SetStartValues(float startVal, float endVal)
        {
            this.startVal = startVal;
            this.endVal = endVal;
            startEndDiff = endVal - startVal;

            var diffImgPos = GetDiffImgPos(startVal, endVal);
            var diffImgPivot = GetDiffImgPivot(startVal, endVal);

            // Equal min and max anchors on x pin the image at a fraction of the zone width; pivot
            // x 0 makes it grow right from there and 1 makes it grow left.
            fillDiffImg.anchorMin = new Vector2(diffImgPos, 0);
            fillDiffImg.anchorMax = new Vector2(diffImgPos, 1);
            fillDiffImg.anchoredPosition = Vector3.zero;
            fillDiffImg.pivot = new Vector2(diffImgPivot, 0.5f);

            fillImg.anchorMin = Vector2.zero;
            fillImg.anchorMax = new Vector2(0, 1);
            fillImg.pivot = new Vector2(0, 0.5f);
        }

        public void SetProgress(float progress)
        {
            // Out-of-range progress is clamped, so 1.3 is treated as 1.
            progress = Mathf.Clamp01(progress);
            SetFillValue(GetFillVal(progress), fillImg);
            SetFillValue(GetDiffVal(progress), fillDiffImg);
        }

        private void SetFillValue(float value, RectTransform fillTransform)
        {
            var width = fillZone.rect.width;
            // Values are fractions of the zone width: with a 200-pixel zone, 0.3 gives 60 pixels.
            // A y size of 0 with vertical anchors 0 to 1 keeps the image at full zone height.
            fillTransform.sizeDelta = new Vector2(width*value, 0);
        }
    }
}
