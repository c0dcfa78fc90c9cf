/*
 * Plays the Animation component's default clip repeatedly: first startDelay seconds after Start,
 * then at a random interval between delayMin and delayMax. Each instance registers with the shared
 * BlickAnimationPlayerController in Awake and unregisters in OnDestroy. Enabling any player with
 * resetAllOnEnable set pushes the next play of every controller-managed player back to startDelay
 * from now.
 */
namespace Client.MainMenu.UI {
    using UnityEngine;

    [RequireComponent(typeof(Animation))]
    public class BlickAnimationPlayer : MonoBehaviour {
        [SerializeField]
        private float startDelay = 3f;
        [SerializeField]
        private float delayMin = 5f;
        [SerializeField]
        private float delayMax = 10f;
        [SerializeField]
        private float animSpeed = 1f;
        [SerializeField]
        private bool controlledByController = true;
        [SerializeField]
        private bool resetAllOnEnable = true;

        private Animation anim;
        private AnimationState animState;

        private float nextPlayTime;

        /// <summary>
        /// Only players with controlledByController set respond to the controller's timer reset;
        /// the others keep their random schedule.
        /// </summary>
        public void Reset() {
            if(!this.controlledByController) {
                return;
            }

            this.nextPlayTime = Time.time + this.startDelay;
        }

        private void Awake() {
            BlickAnimationPlayerController.Instance.AddPlayer(this);
        }

        private void Start() {
            this.anim = base.GetComponent<Animation>();
            this.nextPlayTime = Time.time + this.startDelay;

            string clipName = this.anim.clip.name;
            this.animState = this.anim[clipName];
        }

        private void Update() {
            if(Time.time > this.nextPlayTime) {
                // Speed is reapplied on every play, so a changed animSpeed takes effect at the
                // next play.
                this.animState.speed = this.animSpeed;
                this.anim.Rewind();
                this.anim.Play();

                // With the defaults of 5 and 10, the next play lands between 5 and 10 seconds
                // after this one.
                this.nextPlayTime = Time.time + UnityEngine.Random.Range(this.delayMin, this.delayMax);
            }
        }

        private void OnEnable() {
            if(this.resetAllOnEnable) {
                BlickAnimationPlayerController.Instance.ResetTimers();
            }

            // On the first enable, OnEnable runs before Start, so anim is still null here. On
            // later enables, the clip is played and moved to its end (normalizedTime 1) rather
            // than running from the start.
            if(this.anim != null) {
                this.anim.Play();
                this.animState.normalizedTime = 1;
            }
        }

        private void OnDestroy() {
            BlickAnimationPlayerController.Instance.RemovePlayer(this);
        }
    }

}
