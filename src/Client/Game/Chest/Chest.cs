/*
 * Wraps one chest placed in the world. The constructor moves the spawn point down onto the ground
 * and creates the prefab that matches the rarity. It then caches the progress indicator, the
 * animation, the visibility component and one material per mesh, so that ChestManager can fade the
 * chest and drive its opening each frame.
 */
using System.Collections.Generic;
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Chest
{
    internal class Chest
    {
        internal readonly int id;
        internal readonly GameObject chestBox;

        private readonly GameObject progressObject;
        private readonly Material progressMaterial;

        private Animation animation;

        /// <summary>
        /// The setter clamps the value to the range 0 to 1 and hides the indicator at 0. The shader
        /// gets 0 once the value is full, so setting 1.3 stores 1 and sends 0 to "_Progress".
        /// </summary>
        internal float OpenProgress
        {
            get => openProgress;
            set
            {
                openProgress = value;
                if (openProgress > 1)
                    openProgress = 1;
                if (openProgress < 0)
                    openProgress = 0;

                progressObject.SetActive(openProgress != 0);
                progressMaterial.SetFloat("_Progress", openProgress == 1 ? 0 : openProgress);
            }
        }

        /// <summary>
        /// Holds one renderer material per MeshFilter in the prefab, filled in the constructor;
        /// ChestManager switches these between opaque and transparent and sets their opacity.
        /// </summary>
        internal List<Material> materials = new List<Material>();
        
        internal Rarity rarity;
        private float openProgress;

        internal bool isBad;

        internal bool lastVisible = true;
        internal float transparency = 1;
        internal VisibleBehaviour visibleBehaviour;
        
        internal Chest(int id, Rarity rarity, Vector3 position, Quaternion rotation, bool isBad = false)
        {
            this.id = id;
            this.rarity = rarity;
            this.isBad = isBad;
            // The ray starts 0.5 above the given point and looks down up to 30 units on the
            // Default layer; only y changes on a hit, and with no hit the given position is kept.
            if (Physics.Raycast(position + new Vector3(0, 0.5f, 0), Vector3.down, out var hitInfo, 30, LayerMask.GetMask("Default")))
            {
                position.y = hitInfo.point.y;
            }
            // The prefab path ends in the rarity's enum name, so each Rarity value needs a prefab
            // of that name under Prefabs/Chest.
            chestBox = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Chest/" + rarity), position, rotation);

            
            progressObject = chestBox.transform.Find("Progress").gameObject;
            progressMaterial = progressObject.GetComponent<MeshRenderer>().material;
            // Going through the property hides the indicator and zeroes the shader value from the
            // start.
            OpenProgress = 0;

            animation = chestBox.GetComponent<Animation>();
            visibleBehaviour = chestBox.GetComponentInChildren<VisibleBehaviour>();

            foreach (var meshFilter in chestBox.GetComponentsInChildren<MeshFilter>())
            {
                materials.Add(meshFilter.GetComponent<MeshRenderer>().material);
            }
        }

        internal void Open()
        {
            animation.Play();
        }

        internal void Destroy()
        {
            Object.Destroy(chestBox);
        }
    }
}
