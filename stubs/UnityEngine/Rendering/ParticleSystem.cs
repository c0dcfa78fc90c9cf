// Stand-in for the Unity engine (UnityEngine): ParticleSystem with its main module, emit parameters and curves, and ParticleSystemRenderer;
// they hold their state and draw nothing.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystem : Component
    {
        private bool playing;
        internal int particleCount;
        internal float duration = 5f;
        internal MinMaxCurve startSpeed = 5f;
        internal MinMaxCurve gravityModifier = 0f;
        internal MinMaxGradient startColor = Color.white;

        public bool isPlaying { get { return playing; } }

        /// <summary>The main module: a view that reads and writes the system's values, as in Unity.</summary>
        public MainModule main { get { return new MainModule(this); } }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (var system in Systems(withChildren))
                system.playing = true;
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Systems(withChildren))
            {
                system.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    system.particleCount = 0;
            }
        }

        public void Emit(int count)
        {
            // Unity caps live particles at main.maxParticles and removes each as its lifetime
            // ends; this stub only adds the count (a negative one as zero) and keeps it until a
            // Stop that clears.
            particleCount += Mathf.Max(0, count);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // The emit parameters are ignored in this stub, unlike Unity, which gives the new
            // particles that position, velocity and lifetime.
            Emit(count);
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration { get { return system.duration; } }
            public MinMaxCurve startSpeed { get { return system.startSpeed; } set { system.startSpeed = value; } }
            public MinMaxCurve gravityModifier { get { return system.gravityModifier; } set { system.gravityModifier = value; } }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            internal Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
