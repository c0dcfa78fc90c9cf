using UnityEngine;

namespace Client.MonoBehaviours.ProgressBar
{
    /// <summary>
    /// A bar whose child "Filler" is stretched from the left over the given percentage of the bar.
    /// </summary>
    public class ProgressBarBehaviour : MonoBehaviour
    {
        private RectTransform filler;

        private void Awake()
        {
            filler = (RectTransform)transform.Find("Filler");
        }

        public void SetFillerSizeAsPercentage(float percentage)
        {
            filler.anchorMin = new Vector2(0f, filler.anchorMin.y);
            filler.anchorMax = new Vector2(Mathf.Clamp(percentage, 0f, 100f) / 100f, filler.anchorMax.y);
        }
    }
}
