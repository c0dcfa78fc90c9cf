/*
 * Drops footprint objects behind avatars that move unseen, checking about every quarter second.
 * Update walks the AvatarManager's avatars and skips any that are visible to cameras, local, below
 * the audible speed, or have buff 5 active. A footprint is placed once an avatar has moved over
 * one unit since its last one. Footprints come from a pool that reuses inactive entries and grows
 * when none is free, while each avatar keeps its own last position and next foot side.
 */
namespace Client.Game
{
    using System.Collections.Generic;
    using Client.MonoBehaviours;
    using UnityEngine;

    internal class FootprintsController
    {
        private float lastUpdate;
        /// <summary>
        /// Seconds between footprint passes.
        /// </summary>
        private float updateInterval = 0.25f;
        private AvatarManager avatarManager;

        private List<Footprint> footprintsPool = new List<Footprint>();
        readonly Footprint footprintPrefab;

        public FootprintsController(AvatarManager avatarManager)
        {
            this.avatarManager = avatarManager;
            footprintPrefab = Resources.Load<Footprint>("Prefabs/Footprint");
            footprintsPool.Add(Object.Instantiate(footprintPrefab));
            // The pool starts with one instance parked far below the scene.
            footprintsPool[footprintsPool.Count - 1].transform.position = new Vector3(0, -1000, 0);
        }

        public void Update()
        {
            lastUpdate += Time.deltaTime; 
            if (lastUpdate > updateInterval)
            {
                // Resetting to zero drops leftover time: with 0.1 s frames the pass fires on the
                // third frame (0.3 > 0.25) and restarts from zero.
                lastUpdate = 0;
                foreach (var avatar in avatarManager.avatars)
                {
                    if (avatar.character.IsVisibleForCameras || avatar == avatarManager.LocalAvatar ||
                        Vector3.Magnitude(avatar.Velocity) < Settings.Instance.audibilitySettings.audiblePlayerSpeed ||
                        avatar.buffs[5].isActive)
                        continue;

                    Transform characterTransform = avatar.character.transform;
                    // Spaces footprints at least one unit apart along each avatar's path.
                    if (Vector3.Distance(characterTransform.position, avatar.lastFootprintPos) > 1f)
                    {
                        var footprint = GetFootprint();
                        footprint.SetVisible();
                        footprint.transform.SetPositionAndRotation(characterTransform.position, characterTransform.rotation);
                        footprint.Side = avatar.isLeftFootprint ? Footprint.SideOrientation.left : Footprint.SideOrientation.right;

                        // Flips the side so the next footprint uses the other foot.
                        avatar.isLeftFootprint = !avatar.isLeftFootprint;
                        avatar.lastFootprintPos = characterTransform.position;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first inactive footprint in pool order; the pool only grows and never
        /// shrinks.
        /// </summary>
        private Footprint GetFootprint()
        {
            foreach (Footprint footprint in footprintsPool)
            {
                if (footprint.Active == false)
                {
                    return footprint;
                }
            }
            
            footprintsPool.Add(GameObject.Instantiate(footprintPrefab));//add new footprint if no inactive in pool 
            return footprintsPool[footprintsPool.Count - 1];
        }
    }
}
