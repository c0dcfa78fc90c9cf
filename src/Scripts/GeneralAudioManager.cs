/*
 * Loads a click sound prefab once and instantiates it. Its AudioSource is exposed through
 * ClickAudioSource, kept alive across scene loads and hidden from the hierarchy.
 */
using UnityEngine;

namespace Client
{
    internal static class GeneralAudioManager
    {
        private static bool initialzied;

        internal static AudioSource ClickAudioSource { get; private set; }


        internal static void Init()
        {
            // A second call throws, so Init must run exactly once; until then ClickAudioSource is
            // null.
            if (initialzied)
                throw new System.Exception("GeneralAudioManager already initialized!");
            initialzied = true;

            var prefab = Resources.Load<GameObject>("Prefabs/Audio/General/Click");
            var clickGameObject = Object.Instantiate(prefab);
            ClickAudioSource = clickGameObject.GetComponent<AudioSource>();
            Object.DontDestroyOnLoad(ClickAudioSource.gameObject);
            ClickAudioSource.gameObject.hideFlags = HideFlags.HideInHierarchy;
        }
    }
}
