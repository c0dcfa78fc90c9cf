/*
 * Plays one-shot main menu UI sounds from audio prefabs loaded through Resources. The named sounds
 * go through PlayAndDestroy, which spawns the prefab, routes its AudioSource to the shared
 * Main.SoundEffectAudioMixerGroup and schedules the object's removal. PlayMatchFound only spawns
 * its prefab and leaves routing and cleanup to that prefab.
 */
using UnityEngine;

namespace Client.MainMenu
{
    internal class MainMenuAudioManager
    {
        private static string prefabsPath = "Prefabs/Audio/MainMenu/UI/";
        internal void PlayMatchFound()
        {
            Object.Instantiate(Resources.Load<GameObject>("Prefabs/Audio/MainMenu/UI/MatchFound"));
        }
        
        internal void PlayCharacterUnlocked()
        {
            PlayAndDestroy("CharacterUnlocked");
        }

        internal static void PlayRatingChange()
        {
            PlayAndDestroy("RatingChange");
        }

        internal static void PlayNewLeague()
        {
            PlayAndDestroy("NewRank");
        }

        private static void PlayAndDestroy(string name)
        {
            var obj = Object.Instantiate(Resources.Load<GameObject>(prefabsPath + name));
            var audioSource = obj.GetComponent<AudioSource>();
            
            if (!(bool) audioSource)
            {
                Debug.LogWarning(name + " object does not contains an AudioSource component!");
                Object.Destroy(obj);
                return;
            }

            audioSource.outputAudioMixerGroup = Main.SoundEffectAudioMixerGroup;

            var clip = audioSource.clip;
            if (!(bool) clip)
            {
                Debug.LogWarning(name + " object AudioSource component clip == null");
                Object.Destroy(obj);
                return;
            }

            // Delaying destruction by clip.length lets the clip finish first. A prefab without an
            // AudioSource or a clip is destroyed at once after a warning, so nothing lingers.
            Object.Destroy(obj, clip.length);
        }
    }
}
