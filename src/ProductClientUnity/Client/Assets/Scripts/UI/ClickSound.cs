/*
 * Plays a sound on each pointer click over this element, chosen by soundType; Click, the only
 * value, plays GeneralAudioManager's click source.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Client.UI
{
    public class ClickSound : MonoBehaviour, IPointerClickHandler
    {
        public enum SoundType
        {
            Click
        }
        public SoundType soundType;

        #region IPointerClickHandler implementation
        public void OnPointerClick(PointerEventData eventData)
        {
            switch(soundType)
            {
                case SoundType.Click:
                {
                    GeneralAudioManager.ClickAudioSource.Play();
                } break;
            }
        }
        #endregion
    }
}
