/*
 * Plays a chest's show and open animations with their particles, weld effect and sounds, and calls
 * an optional callback once the Animation component stops playing. Show and Open start a clip and
 * reset animTime. Update advances animTime, plays the drop sound 0.13 s into Show and fires the
 * stored callback. Hide has no animation: it deactivates the object and calls its callback at
 * once.
 */
using System;
using UnityEngine;

namespace Client.MainMenu
{
    internal class ChestAnimController : MonoBehaviour
    {
        [SerializeField]
        private Animation animComponent;
        [SerializeField]
        private string showAnimName;
        [SerializeField]
        private string openAnimName;
        [SerializeField]
        private ParticleSystem dropEffects;
        [SerializeField]
        private ParticleSystem openEffects;
        [SerializeField]
        private GameObject weldEffects;
        [SerializeField]
        private AudioSource dropAudioSource;
        [SerializeField]
        private AudioSource openAudioSource;

        /// <summary>
        /// Only one pending callback is kept; a Show or Open started before the previous clip ends
        /// replaces it.
        /// </summary>
        private Action onAnimCompleted;

        private bool animStarted;
        private AnimType animType;
        private float animTime;

        private enum AnimType
        {
            Show,
            Open,
            Hide
        }

        public bool IsVisible { get; private set; }

        public void Show(Action onAnimCompleted = null)
        {
            if (IsVisible)
                return;

            gameObject.SetActive(true);
            weldEffects.SetActive(false);
            this.onAnimCompleted = onAnimCompleted;
            animTime = 0;
            animType = AnimType.Show;
            animStarted = true;
            // Stop(true) followed by Play(true) restarts the particle system and its children from
            // the beginning instead of letting a running one continue.
            dropEffects.Stop(true);
            dropEffects.Play(true);
            animComponent.Play(showAnimName);
            IsVisible = true;
        }

        public void Hide(Action onAnimCompleted = null)
        {
            if (!IsVisible)
                return;

            animStarted = true;
            this.onAnimCompleted = onAnimCompleted;
            animTime = 0;
            animType = AnimType.Hide;
            // Update stops running once the GameObject is inactive, so the callback is invoked
            // directly here.
            gameObject.SetActive(false);
            onAnimCompleted?.Invoke();
            IsVisible = false;
        }

        /// <summary>
        /// Open does not check IsVisible, so each call restarts the effects, clip and sound.
        /// </summary>
        public void Open(Action onAnimCompleted = null)
        {
            this.onAnimCompleted = onAnimCompleted;
            animTime = 0;
            animType = AnimType.Open;
            animStarted = true;
            openEffects.Stop(true);
            openEffects.Play(true);
            weldEffects.SetActive(true);
            animComponent.Play(openAnimName);
            openAudioSource.Play();
        }

        private void Update()
        {
            if (animStarted)
            {
                var prevTime = animTime;
                animTime += Time.deltaTime;

                if (animType == AnimType.Show)
                {
                    // This crossing test fires once: with frames at 0.12 s and 0.14 s, prevTime <
                    // 0.13 <= animTime, so the drop sound plays only on the second frame.
                    if (animTime >= 0.13f && prevTime < 0.13f)
                    {
                        dropAudioSource.Play();
                    }
                }

                if (!animComponent.isPlaying && onAnimCompleted != null)
                {
                    // The callback is cleared before it runs, so a Show or Open called from inside
                    // it can store a new callback and set animStarted without being overwritten.
                    var action = onAnimCompleted;
                    onAnimCompleted = null;
                    animStarted = false;
                    action();
                }
            }
        }
    }
}
