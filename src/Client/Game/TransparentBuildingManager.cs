/*
 * Collects every TransparentBuilding in the scene once, then on each update asks those whose first
 * renderer is visible to refresh their transparency.
 */
using System;
using Client.MonoBehaviours;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Client.Game
{
   class TransparentBuildingManager
   {
      TransparentBuilding[] transparentBuildings;

      public TransparentBuildingManager()
      {
         // The list is taken once at construction, so buildings created later are not tracked.
         transparentBuildings = Object.FindObjectsOfType<TransparentBuilding>();
      }

      public void Update()
      {
         for (int i = 0; i < transparentBuildings.Length; i++)
         {
            // Each building needs at least one renderer, and only renderers[0] is checked for
            // visibility.
            if (transparentBuildings[i].renderers[0].isVisible)
               transparentBuildings[i].UpdateTransparency();
         }
      }
   }
}
