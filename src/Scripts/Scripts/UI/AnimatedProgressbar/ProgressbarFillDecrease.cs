/*
 * Moves the main fill from startVal to endVal while the difference image, anchored at endVal,
 * shrinks to nothing. With start 0.8, end 0.5 and progress 0.5, the fill is 0.65 and the
 * difference is 0.15 wide, growing right from 0.5 and so covering 0.5 to 0.65.
 */
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.AnimatedProgressbar
{
    internal class ProgressbarFillDecrease : ProgressbarFill
    {
        public ProgressbarFillDecrease(RectTransform fillZone, RectTransform fillImg, RectTransform fillDiffImg) : 
            base(fillZone, fillImg, fillDiffImg) {}

        protected override float GetFillVal(float progress)
        {
            return startVal + startEndDiff*progress;
        }

        protected override float GetDiffVal(float progress)
        {
            return Mathf.Abs(startEndDiff - startEndDiff*progress);
        }

        protected override float GetDiffImgPivot(float startVal, float endVal)
        {
            return startVal > endVal ? 0 : 1;
        }

        protected override float GetDiffImgPos(float startVal, float endVal)
        {
            return endVal;
        }
    }
}
