/*
 * Wraps the child Image named "Illumination" in a concealer made by the given builder, so the
 * highlight can be shown, hidden and its visibility read back.
 */
using Client.UI.Concealers;
using Client.UI.Concealers.Builders;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    internal class IlluminatedObject
    {
        private Image img;
        private IObjectConcealer concealer;

        public bool IsIlluminated {get { return concealer.IsVisible; }}

        internal IlluminatedObject(Transform root, ConcealerBuilder concealerBuilder)
        {
            img = root.FindChildComponent<Image>("Illumination");

            // The caller's builder is changed in place: its target and start visibility are
            // overwritten, and the highlight starts hidden.
            concealerBuilder.TargetObject = img.gameObject;
            concealerBuilder.IsVisibleAtStart = false;
            concealer = concealerBuilder.BuildConcealer();
        }

        public void ShowIllumination()
        {
            concealer.Show();
        }
        public void HideIllumination()
        {
            concealer.Hide();
        }
    }
}
