/*
 * Persists two on/off audio toggles in PlayerPrefs and applies them to the master mixer. Awake
 * restores a SwitchButton's state from its saved key, then saves and applies that state on each
 * click. Init applies both saved values at once.
 */
using Client.UI;
using UnityEngine;

namespace Client.MonoBehaviours
{
    [RequireComponent(typeof(SwitchButton))]
    public sealed class AudioSettings : MonoBehaviour
    {
        public Type type;

        private void Awake()
        {
            SwitchButton switchBtn = GetComponent<SwitchButton>();

            // A missing key defaults to 1, so audio starts enabled.
            switchBtn.IsEnabled = PlayerPrefs.GetInt(GetName(type), 1) != 0;

            switchBtn.OnClick.AddListener(() =>
            {
                PlayerPrefs.SetInt(GetName(type), switchBtn.IsEnabled ? 1 : 0);
                // Maps the saved flag to a mixer value: 1 gives -100 * 0 = 0 and 0 gives -100.
                Main.MasterAudioMixer.SetFloat(GetName(type), -100f * (1 - PlayerPrefs.GetInt(GetName(type), 1)));
            });
        }

        private static string GetName(Type type)
        {
            // Any value other than Music, SoundEffects included, maps to the effects key.
            switch(type)
            {
                case Type.Music:
                    return "MusicVolume";
                default:
                    return "SoundEffectsVolume";
            }
        }

        internal static void Init()
        {
            Main.MasterAudioMixer.SetFloat(GetName(Type.Music), -100f * (1 - PlayerPrefs.GetInt(GetName(Type.Music), 1)));
            Main.MasterAudioMixer.SetFloat(GetName(Type.SoundEffects), -100f * (1 - PlayerPrefs.GetInt(GetName(Type.SoundEffects), 1)));
        }

        public enum Type : byte
        {
            SoundEffects,
            Music
        }
    }
}
