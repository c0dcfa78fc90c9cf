// Stand-in for the Unity engine (UnityEngine): the legacy Animation with its AnimationStates and AnimationClips. It holds what plays and
// animates nothing; a state plays for its clip's length in game time (a blank placeholder clip lasts no time, so it ends the frame after Play).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Animation : Behaviour
    {
        private List<AnimationState> states = new List<AnimationState>();
        private AnimationClip clipValue;

        /// <summary>The default clip; on a blank placeholder object, a blank clip named after the object, made on the first look-up.</summary>
        public AnimationClip clip
        {
            get
            {
                if (clipValue == null && gameObject != null && gameObject.blank)
                    clipValue = AnimationClip.Blank(gameObject.name);
                return clipValue;
            }
            set { clipValue = value; }
        }

        public bool isPlaying { get { return states.Any(s => s.IsPlaying); } }

        /// <summary>The state of a clip by name; the clips are not here, so a name not yet known gets a state with a blank clip.</summary>
        public AnimationState this[string name] { get { return State(name); } }

        public bool Play()
        {
            var defaultClip = clip;
            return defaultClip != null && Play(defaultClip.name);
        }

        public bool Play(string animation)
        {
            var state = State(animation);
            foreach (var other in states)
                if (other != state)
                    other.Stop();
            if (!state.IsPlaying)
                state.Start();
            return true;
        }

        public bool IsPlaying(string name)
        {
            return states.Any(s => s.name == name && s.IsPlaying);
        }

        public void Stop()
        {
            foreach (var state in states)
                state.Stop();
        }

        public void Rewind()
        {
            foreach (var state in states)
                state.time = 0f;
        }

        private AnimationState State(string name)
        {
            var state = states.FirstOrDefault(s => s.name == name);
            if (state == null)
            {
                var stateClip = clipValue != null && clipValue.name == name ? clipValue : AnimationClip.Blank(name);
                state = new AnimationState(stateClip);
                states.Add(state);
            }
            return state;
        }

        private void OnDisable()
        {
            Stop();
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            states = states.Select(s => new AnimationState(s.clip) { speed = s.speed }).ToList();
        }
    }

    public class AnimationState
    {
        private bool playing;
        private float timeAtMark;
        private float markTime;
        private int startFrame = -1;
        private float speedValue = 1f;

        internal AnimationState(AnimationClip clip)
        {
            this.clip = clip;
        }

        public static implicit operator bool(AnimationState state)
        {
            return state != null;
        }

        internal AnimationClip clip { get; private set; }
        internal string name { get { return clip.name; } }
        private float length { get { return clip.length; } }

        public float speed
        {
            get { return speedValue; }
            set
            {
                timeAtMark = time;
                markTime = Time.time;
                speedValue = value;
            }
        }

        /// <summary>Seconds into the clip: it runs on with game time while the state plays.</summary>
        internal float time
        {
            get { return playing ? timeAtMark + (Time.time - markTime) * speedValue : timeAtMark; }
            set
            {
                timeAtMark = value;
                markTime = Time.time;
            }
        }

        public float normalizedTime
        {
            get { return length > 0f ? time / length : (playing ? 0f : 1f); }
            set { time = value * length; }
        }

        /// <summary>Playing from Start (through the frame it was started in) until Stop or the end of the clip.</summary>
        internal bool IsPlaying
        {
            get
            {
                if (!playing || Time.frameCount == startFrame)
                    return playing;
                var t = time;
                if ((speedValue >= 0f && t >= length) || (speedValue < 0f && t <= 0f))
                    Stop();
                return playing;
            }
        }

        internal void Start()
        {
            time = normalizedTime >= 1f && speedValue >= 0f ? 0f : time;
            playing = true;
            startFrame = Time.frameCount;
        }

        internal void Stop()
        {
            playing = false;
            time = 0f;
        }
    }

    public class AnimationClip : Object
    {
        private AnimationClip()
        {
        }

        internal static AnimationClip Blank(string name)
        {
            return new AnimationClip { name = name };
        }

        /// <summary>The length in seconds; a blank placeholder clip lasts no time.</summary>
        internal float length { get; set; }
    }
}
