/*
 * Plays a set of particle systems while easing their uniform scale from startScale towards
 * finalScale, then stops them. The progress field doubles as state: -1 means idle, and any other
 * value means playing.
 */
namespace Client.MainMenu.UI {
    using UnityEngine;

    class ParticleController : MonoBehaviour {
        [SerializeField]
        private ParticleSystem[] particleSystems;
        public float speed = 5;
        public float startScale = 1;
        public float finalScale = 1;
        public bool playOnEnable = false;

        /// <summary>
        /// Because progress starts at 0, the component counts as playing even before Play is
        /// called.
        /// </summary>
        private float progress = 0;

        public bool IsPlaying { get { return this.progress != -1; } }

        public void Play() {
            SetActive(true);
            this.progress = 0;
        }

        private void Update() {
            if(!IsPlaying) {
                return;
            }

            // Each frame, progress moves deltaTime × speed of the remaining distance to 1. With
            // speed 5 at 60 fps, that is about 8% per frame, reaching 0.975 after roughly 43
            // frames.
            progress = Mathf.Lerp(progress, 1, Time.deltaTime * speed);
            var scale = Mathf.Lerp(startScale, finalScale, progress);
            SetScale(scale);
            if(progress >= 0.975f) {
                this.progress = -1;
                this.SetActive(false);
            }
        }

        private void SetScale(float scale) {
            foreach(var p in particleSystems) {
                p.transform.localScale = new Vector3(scale, scale, scale);
            }
        }

        private void SetActive(bool val) {
            // Passing false only stops the systems; the GameObject stays active.
            if(val && !gameObject.activeSelf) {
                gameObject.SetActive(true);
            }

            foreach(var p in particleSystems) {
                if(val) {
                    p.Play(true);
                }
                else {
                    p.Stop(true);                    
                }
            }
        }

        private void OnEnable() {
            if(playOnEnable) {
                Play();
            }
        }
    }

}
