using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    /// <summary>
    /// Icon of a reward, a league or a shop good. Its sprite is loaded by name from Resources:
    /// nothing is downloaded from outside in this build
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class DownloadableIcon : MonoBehaviour
    {
        private Image image;

        public bool Enabled
        {
            get { return Image.enabled; }
            set { Image.enabled = value; }
        }

        private Image Image
        {
            get
            {
                if (image == null)
                {
                    image = GetComponent<Image>();
                }
                return image;
            }
        }

        public void DownloadIcon(string name)
        {
            Image.sprite = Resources.Load<Sprite>(name);
        }
    }
}
