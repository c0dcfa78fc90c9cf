/*
 * Keeps one pool of marker objects per noise group and syncs them each frame with the audibility
 * manager's noise list. Each marker slot is paired with the noise at the same list position, then
 * shown and faded if that noise is in the group, or hidden if not. Noises past the end of a pool
 * get new markers cloned from that group's prefab.
 */
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Client.Game.HUD
{
    class NoiseMarkerView
    {
        /// <summary>
        /// Prefab i loads from path Group i, so the group indices are 0 and 1.
        /// </summary>
        const byte MarkerGroupCount = 2;
        
        readonly GameManager gameManager;
        readonly GameObject[] noiseMarkerPrefabs;
        /// <summary>
        /// One pool per group, indexed like the prefabs; markers are reused across frames.
        /// </summary>
        readonly List<Marker>[] markerGroups;
        
        internal NoiseMarkerView(GameManager gameManager)
        {
            this.gameManager = gameManager;
            
            noiseMarkerPrefabs = new GameObject[MarkerGroupCount];

            for (int i = 0; i < noiseMarkerPrefabs.Length; i++)
            {
                noiseMarkerPrefabs[i] = Resources.Load<GameObject>(("Prefabs/NoiseMarkers/Group" + i));
            }
            
            markerGroups = new List<Marker>[noiseMarkerPrefabs.Length];
            
            for (int i = 0; i < markerGroups.Length; i++)
            {
                markerGroups[i] = new List<Marker>();
            }
        }

        struct Marker
        {
            internal GameObject root;
            internal Material material;
        }

        internal void Update()
        {
            for (byte b = 0; b < markerGroups.Length; b++)
            {
                UpdateMarkerGroup(b);
            }
        }
        
        void UpdateMarkerGroup(byte index)
        {
            List<Marker> markers = markerGroups[index];
            
            // Incremented on every pass, so it always equals i.
            var count = 0;

            for (int i = 0; i < markers.Count; i++)
            {
                if (i >= gameManager.AudibilityManager.noises.Count)
                {
                    markers[count].root.SetActive(false);
                    count++;
                    continue;
                }

                AudibilityManager.Noise noise = gameManager.AudibilityManager.noises[i];
                var marker = markers[count];

                // The upper four bits of the type pick the group, so type 0x12 falls in group 1.
                if ((byte)noise.type >> 4 != index)
                {
                    marker.root.SetActive(false);
                    count++;
                    continue;
                }

                marker.root.SetActive(true);
                marker.root.transform.position = gameManager.AvatarManager.LocalAvatar.character.transform.position;
                marker.root.transform.rotation = Quaternion.Euler(0, noise.angle, 0);

                // Capped at 1 while the noise lasts, then falls linearly after it ends; with a
                // hide time of 2, one second after the end gives 0.5.
                var attenuation = 1 - (Time.time - noise.endTime) / Settings.Instance.audibilitySettings.noiseMarkerHideTime;

                if (attenuation > 1)
                    attenuation = 1;
                
                // Scaled by the arc length's 0 to 1 position between the configured min and max,
                // so 0.5 there gives 0.25, and the shader receives 0.75.
                attenuation *= Mathf.InverseLerp(Settings.Instance.audibilitySettings.minArcLength,
                    Settings.Instance.audibilitySettings.maxArcLength, noise.arcLength);

                marker.material.SetFloat("_Attenuation", 1 - attenuation);

                count++;
            }

            for (int i = markers.Count; i < gameManager.AudibilityManager.noises.Count; i++)
            {
                if ((byte)gameManager.AudibilityManager.noises[i].type >> 4 != index)
                    continue;

                var marker = Object.Instantiate(noiseMarkerPrefabs[index]);
                // Reading renderer.material gives each marker its own material copy.
                Material markerMaterial = marker.transform.GetChild(0).GetComponent<MeshRenderer>().material;

                markerMaterial.SetFloat("_Attenuation", 1);
                markers.Add(new Marker { root = marker, material = markerMaterial });
				marker.SetActive(true);
            }
        }
    }
}
