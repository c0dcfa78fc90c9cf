/*
 * Loads an item sprite from Resources at itemsSpritesPath, then a folder named after the slot
 * type, then the name. Resources.Load returns null if no sprite is there.
 */
using UnityEngine;
using Client.Game.Items;

namespace Client.UI
{
    internal class ItemsSpritesLoader
    {
        public static Sprite DownloadSprite(string name, SlotType slot)
        {
            return Resources.Load<Sprite>(string.Format("{0}/{1}/{2}", ResourcesInfo.itemsSpritesPath, slot.ToString(), name)); 
        }
    }
}
