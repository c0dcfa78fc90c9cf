/*
 * Builds an in-world item: trims the name's suffix, loads the prefab for that slot (or uses an
 * empty object), adds a rarity loot ring and passes the rarity to its Item component.
 */
using Client.MonoBehaviours;
using UnityEngine;

namespace Client.Game.Items
{
    internal class ItemsPrefabsLoader
    {
        readonly int itemLayer = LayerMask.NameToLayer("Item");

        public GameObject LoadAndInstantiate(string name, SlotType slot, Rarity rarity)
        {
            // A name like "Sword_3" becomes "Sword"; an underscore at index 0 is kept because the
            // check needs a positive index.
            var rarityIndexChar = name.IndexOf('_');
            if (rarityIndexChar > 0)
                name = name.Substring(0, rarityIndexChar);

            GameObject prefab = Resources.Load<GameObject>($"{ResourcesInfo.itemsPrefabsPath}/{slot.ToString()}/{name}");
            GameObject instance;
            if (prefab == null)
            {
                instance = new GameObject();
            }
            else
            {
                instance = Object.Instantiate(prefab);
            }
            instance.name = name;
            instance.layer = itemLayer;
            var effect = Resources.Load<Transform>("Prefabs/Effects/LootRing/" + rarity.ToString());
            // The ring is parented to the item so it moves with it, then raised 0.1 above it.
            Transform lootRing = Object.Instantiate(effect, instance.transform);
            lootRing.transform.position += new Vector3(0, 0.1f, 0);
            var item = instance.GetComponent<Item>(); 
            if (item != null)
            {
                item.ResetParticleMaterial();
                item.SetRarity(rarity);
            }
            return instance;
        }
    }
}
