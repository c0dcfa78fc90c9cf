/*
 * Keeps the main fill at startVal and grows the difference image from startVal toward endVal. With
 * start 0.2, end 0.6 and progress 0.5, the fill stays 0.2 and the difference is 0.2 wide, growing
 * right from 0.2 to 0.4; a decrease uses pivot 1, so it grows left.
 */
using UnityEngine;

#region

using Debug = UnityEngine.Debug;

#endregion

namespace Client.UI.AnimatedProgressbar
{
    internal class ProgressbarFillIncreaseAndStay : ProgressbarFill
    {
        public ProgressbarFillIncreaseAndStay(
            RectTransform fillZone, 
            RectTransform fillImg, 
            RectTransform fillDiffImg): 
                base(fillZone, fillImg, fillDiffImg) {}


        protected override float GetFillVal(float progress)
        {
            return startVal;
        }

        protected override float GetDiffVal(float progress)
        {
            return Mathf.Abs(startEndDiff * progress);
        }

        protected override float GetDiffImgPivot(float startVal, float endVal)
        {
            return startVal > endVal ? 1 : 0;
        }

        protected override float GetDiffImgPos(float startVal, float endVal)
        {
            return startVal;
        }
    }
}
