/*
 * Pressing E fires the Start trigger on every Animator and plays every ParticleSystem on this
 * object or its children.
 */
using UnityEngine;

namespace Client.MonoBehaviours
{
    public sealed class DeathlogTest : MonoBehaviour
    {
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.E))
            {
                // Components are looked up on each press, so children added since the last press
                // are included.
                foreach (Animator animator in GetComponentsInChildren<Animator>())
                {
                    animator.SetTrigger("Start");
                }

                foreach (ParticleSystem particleSystem in GetComponentsInChildren<ParticleSystem>())
                {
                    particleSystem.Play();
                }
            }
        }
    }
}
