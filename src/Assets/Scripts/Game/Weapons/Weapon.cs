using System.Collections.Generic;
using UnityEngine;

namespace Client.Game.Weapons
{
    /// <summary>
    /// The weapon component of a weapon prefab: the points its bullets and shells leave from, the names of its effects,
    /// where it hangs on the back bag, its sounds and its materials (instanced per weapon, tinted by rarity).
    /// </summary>
    public class Weapon : MonoBehaviour
    {
        public Transform bulletSpawn;
        public Transform bulletSpawn2;
        public Transform shellSpawn;
        public Transform leftHandDummy;

        public string muzzleEffect;
        public string shellEffect;
        public string tracerEffect;

        public Vector3 backBagPositionOffset;
        public Vector3 backBagRotation;

        public AudioSource shotAudioSource;
        public AudioSource shotLoopAudioSource;
        public AudioSource reloadAudioSource;

        internal Material[] materials = new Material[0];
        private Renderer[] renderers = new Renderer[0];
        private bool isVisible = true;

        internal int ItemId { get; set; }

        internal bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                foreach (Renderer r in renderers)
                {
                    r.enabled = value;
                }
            }
        }

        private void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
            var weaponMaterials = new List<Material>();
            foreach (Renderer r in renderers)
            {
                weaponMaterials.AddRange(r.materials);
            }
            materials = weaponMaterials.ToArray();
        }

        internal void PlayShot()
        {
            if (shotAudioSource != null)
            {
                shotAudioSource.PlayOneShot(shotAudioSource.clip);
            }
        }
    }
}
