// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): AudioSource, AudioClip, AudioMixer and AudioMixerGroup; they hold their state and play no sound.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startTime;
        private int startFrame;

        public AudioClip clip { get; set; }
        /// <summary>
        /// Volume is kept as given here; Unity clamps it to the range 0 to 1.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True from Play (through the frame it was called in) until Stop, or until the clip's length has passed unless it loops.</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing)
                    return false;
                if (loop || Time.frameCount == startFrame)
                    return true;
                var length = clip != null ? clip.length : 0f;
                var speed = Mathf.Abs(pitch);
                if (speed > 0f && Time.time - startTime >= length / speed)
                    playing = false;
                return playing;
            }
        }

        public void Play()
        {
            playing = true;
            startTime = Time.time;
            startFrame = Time.frameCount;
        }

        public void Stop()
        {
            playing = false;
        }

        /// <summary>Plays nothing and leaves the source's own clip and state as they are.</summary>
        public void PlayOneShot(AudioClip oneShotClip)
        {
        }

        private void OnDisable()
        {
            playing = false;
        }
    }

    public class AudioClip : Object
    {
        private AudioClip()
        {
        }

        /// <summary>The length in seconds; a blank placeholder clip lasts no time.</summary>
        public float length { get; internal set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        private AudioMixer()
        {
        }

        /// <summary>Sets an exposed parameter; true, as every name is taken (the mixer asset is not here).</summary>
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        private AudioMixerGroup()
        {
        }
    }
}
