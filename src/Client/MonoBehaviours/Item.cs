/*
 * Holds the mesh and particle materials of an item and sets shader properties on them. Rarity
 * drives the mesh glare color, and a progress value drives the particle shader. Unless psMaterial
 * is set in the inspector, ResetParticleMaterial must run before SetProgress, because it assigns
 * that material.
 */
using Client.Game.Items;
using UnityEngine;

namespace Client.MonoBehaviours
{
    public sealed class Item : MonoBehaviour
    {
        public VisibleBehaviour visibleBehaviour;
        public Material psMaterial;
        public Material itemMaterial;
        public float defaultParticleColor;

        private void Awake()
        {
            MeshRenderer meshRenderer = GetComponentInChildren<MeshFilter>().GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                // Reading .material gives this renderer its own material instance, so glare
                // changes stay on this item.
                itemMaterial = meshRenderer.material;
            }
        }

        public void ResetParticleMaterial()
        {
            psMaterial = GetComponentInChildren<ParticleSystem>().GetComponent<ParticleSystemRenderer>().material;
            // Only the alpha of _Color is kept.
            defaultParticleColor = psMaterial.GetColor("_Color").a;
            SetProgress(0);
        }

        public void SetRarity(Rarity rarity)
        {
            if (rarity == Rarity.Usual)
            {
                this.itemMaterial.SetColor("_GlareColor", Color.black);
            }
            else
            {
                this.itemMaterial.SetColor("_GlareColor", RarityColor.Get(rarity));
            }
        }


        public void SetProgress(float progress)
        {
            // Zero is sent to the shader as 1, the same value as full progress.
            this.psMaterial.SetFloat("_Progress", progress == 0 ? 1 : progress);
        }
    }
}
