/*
 * Spawns, tracks and removes loot pickups in the world on the client. ResetItems and
 * SetEasyModeItems choose items and positions and pass them to SetItem, which grounds and
 * instantiates a prefab and stores it in the items dictionary under an instance id. PickupItem,
 * RemoveLootInstance and PopItemInstance take entries out and destroy their objects. Update runs
 * each frame over all items, fading them with fog-of-war visibility and animating throws started
 * by ApplyParabolicTrajectory. FindNearestItemInstances rebuilds the distance-sorted pickupTargets
 * list, and PickupItem applies a picked item to the local avatar's inventory and equipment.
 */
using Client.Game.Items;
using Client.MonoBehaviours;
using UnityEngine;
using System.Collections.Generic;

namespace Client.Game
{
    internal class LootManager
    {
        /// <summary>
        /// State for one spawned item. lastVisible caches the fog-of-war check and itemTransparency
        /// is the current fade level from 0 to 1. A trajectoryProgress below 1 means the item is
        /// mid-throw between trajectoryStart and trajectoryEnd.
        /// </summary>
        internal class ItemInstance
        {
            public GameObject gameObject;
            public Item item;
            public ItemData itemData;
            public int instanceId;
            /// <summary>
            /// Index into Settings.Instance.itemSettings.Items, while instanceId is the item's key
            /// in the items dictionary.
            /// </summary>
            public int itemId;
            /// <summary>
            /// Rotation restored when a throw lands, because Update spins the object while it is in
            /// flight.
            /// </summary>
            public Quaternion initialRotation;
            
            public bool lastVisible;
            /// <summary>
            /// Starting both values at 1 means a new item counts as fully opaque and, with
            /// trajectoryProgress at 1, as resting rather than thrown.
            /// </summary>
            public float itemTransparency = 1;
            public float trajectoryProgress = 1;
            public Vector3 trajectoryStart;
            public Vector3 trajectoryEnd;
            public float trajectoryHeight;
        }

        /// <summary>
        /// One pickup candidate; distance is measured on the XZ plane from the query point.
        /// </summary>
        internal struct PickupTarget
        {
            internal ItemInstance itemInstance;
            internal float distance;
        }

        /// <summary>
        /// Keyed by instance id; Update and FindNearestItemInstances iterate it every call.
        /// </summary>
        internal Dictionary<int, ItemInstance> items = new Dictionary<int, ItemInstance>();
        
        internal readonly GameManager gameManager;
        internal readonly List<PickupTarget> pickupTargets = new List<PickupTarget>();

        internal int instanceOffset = 500;
        
        readonly int playerLayer = LayerMask.NameToLayer("Player");
        /// <summary>
        /// Picks which weapon slot PickupItem replaces when both slots are full: true replaces
        /// primary, false replaces secondary. PickupItem sets it back to true after every pickup.
        /// </summary>
        private bool changeActive = true;
        
        Client.Game.Items.ItemsPrefabsLoader loader = new ItemsPrefabsLoader();
        
        /// <summary>
        /// Timestamp that throttles the full-inventory message in FindNearestItemInstances.
        /// </summary>
        private float lastInventoryEmptyTime;
        
        internal LootManager(GameManager gameManager)
        {
            this.gameManager = gameManager;
        }

        /// <summary>
        /// Respawns the random loot. It clears the existing items, picks a fraction of the
        /// LootSpawnPoints children without repeats, and for each point picks an item by weighted
        /// chance. Example: with 40 points and pointsAmount 0.25, floor(10.0) = 10 items spawn at
        /// 10 distinct points.
        /// </summary>
        internal void ResetItems()
        {
            Cleanup();

            Transform lootSpawnPoints = GameObject.Find("LootSpawnPoints").transform;
            int totalCount = lootSpawnPoints.childCount;

            var pointsList = new List<Vector3>(totalCount);

            for (int i = 0; i < totalCount; i++)
            {
                pointsList.Add(lootSpawnPoints.GetChild(i).position);
            }

            int toSpawnCount = Mathf.FloorToInt(Settings.Instance.itemSettings.pointsAmount * totalCount);
            // Clamping keeps a pointsAmount above 1 or below 0 within the number of available
            // points.
            toSpawnCount = Mathf.Clamp(toSpawnCount, 0, totalCount);

            // Cumulative chance table: with chances 5, 3 and 2 the entries become 5, 8 and 10, and
            // totalChance is 10.
            List<float> itemsChancesMap = new List<float>(50);
            float totalChance = 0;
            for (int i = 0; i < Settings.Instance.itemSettings.Items.Length; i++)
            {
                var spawnChanceSettings = Settings.Instance.itemSettings.Items[i];
                totalChance += spawnChanceSettings.chance;
                itemsChancesMap.Add(totalChance);
            }
            
            // Instance ids start at 1 and grow by one for each spawned item.
            int instanceId = 1;
            while (toSpawnCount-- > 0)
            {
                int index = gameManager.random.NextInt(0, pointsList.Count);
                Vector3 position = pointsList[index];
                // Removing the chosen point means each spawn point is used at most once per reset.
                pointsList.RemoveAt(index);
                
                // The roll lies in [0, totalChance) and selects the first entry whose cumulative
                // value exceeds it. With the table 5, 8, 10, a roll of 6.2 gives index 1.
                float chanceValue = gameManager.random.NextFloat() * totalChance;
                int indexItem = -1;
                for (int i = 0; i < itemsChancesMap.Count; i++)
                {
                    if (chanceValue < itemsChancesMap[i])
                    {
                        indexItem = i;
                        break;
                    }
                }

                SetItem(instanceId++, indexItem, position);
            }
            
        }
        /// <summary>
        /// Places two fixed items for a zone at the children named by the zone index followed by
        /// "1" and "2", so zone 2 uses "21" and "22". The weapon is an uzi, assault rifle or pistol
        /// with equal odds, because integer Random.Range excludes its upper bound and yields 1 to
        /// 3. The second item is a medkit or medium armor, each with even odds. Instance ids 501
        /// and 502 are fixed, so a repeat call while they exist changes nothing.
        /// </summary>
        internal void SetEasyModeItems(int zoneIndex)
        {
            Transform spawnPointsParent = GameObject.Find("EasyModeSpawnPoints").transform;
            Transform point1 = spawnPointsParent.Find(zoneIndex + "1");
            Transform point2 = spawnPointsParent.Find(zoneIndex + "2");
            
            int randomResult = Random.Range(1, 4);
            int random2Result = Random.Range(1, 3);
            int itemId1 = -1, itemId2 = -1;
            
            switch (randomResult)
            {
                case 1: itemId1 = gameManager.ItemManager.uziItemId; break;
                case 2: itemId1 = gameManager.ItemManager.assaultRifleItemId; break;
                default: itemId1 = gameManager.ItemManager.pistolItemId; break;
            }

            if (random2Result == 1)
            {
                itemId2 = gameManager.ItemManager.MedkitItemId;
            }
            else
            {
                itemId2 = gameManager.ItemManager.MediumArmorItemId;
            }
            
            SetItem(501, itemId1, point1.position);
            SetItem(502, itemId2, point2.position);
        }
        /// <summary>
        /// Destroys every item's GameObject and empties the dictionary.
        /// </summary>
        internal void Cleanup()
        {
            if (items.Count > 0)
            {
                foreach (var pair in items)
                {
                    Object.Destroy(pair.Value.gameObject);
                }

                items.Clear();
            }
        }
        internal void SetPickupSlot(bool active)
        {
            changeActive = active;
        }
        /// <summary>
        /// Removes the loot instance and applies it to the local avatar, returning its item id. It
        /// returns -1 when there is no local avatar or the instance id is unknown. Weapons are
        /// counted in Inventory under their base item type and routed to a slot; other items are
        /// counted under their own item id.
        /// </summary>
        internal int PickupItem(int instanceId)
        {
            AvatarController localAvatar = gameManager.AvatarManager.LocalAvatar;
            
            if(localAvatar == null) { return -1; }
            if (!items.TryGetValue(instanceId, out ItemInstance itemInstance)) { return -1; }
            
            RemoveLootInstance(instanceId);

            if (itemInstance.itemData.slot == SlotType.PrimaryWeapon)
            {
                // The inventory count is keyed by baseItem, so items that share a base item share
                // one count.
                int baseItemType = Settings.Instance.itemSettings.Items[itemInstance.itemId].baseItem;
                
                // PeekItem results are used as indexes into item settings. A negative result means
                // the slot is empty and gives -1 as its base item.
                int equippedPrimaryInstanceId = localAvatar.Equipment.PeekItem(Client.Game.Items.EquipmentSlotType.PrimaryWeapon);
                int equippedSecondaryInstanceId = localAvatar.Equipment.PeekItem(Client.Game.Items.EquipmentSlotType.SecondaryWeapon);

                int equippedPrimaryBaseItem = equippedPrimaryInstanceId >= 0
                    ? Settings.Instance.itemSettings.Items[equippedPrimaryInstanceId].baseItem
                    : -1;
                int equippedSecondaryBaseItem = equippedSecondaryInstanceId >= 0
                    ? Settings.Instance.itemSettings.Items[equippedSecondaryInstanceId].baseItem
                    : -1;

                // The first pickup of a base item stores 2. Later pickups add one only when that
                // base is equipped in either slot or the stored count is zero or less.
                if (!localAvatar.Inventory.ContainsKey(baseItemType)) { localAvatar.Inventory[baseItemType] = 2; }
                else if (equippedPrimaryBaseItem == baseItemType || equippedSecondaryBaseItem == baseItemType || localAvatar.Inventory[baseItemType] <= 0)
                    localAvatar.Inventory[baseItemType] += 1;
                
                // When the same base is already equipped, the new item replaces it only if its
                // rarity is strictly higher: rarity 3 replaces 2, but 2 does not replace 2.
                if (equippedPrimaryBaseItem == baseItemType)
                {
                    var primaryItemData = Settings.Instance.itemSettings.Items[equippedPrimaryInstanceId].data;
                    if ((int)itemInstance.itemData.rarity > (int)primaryItemData.rarity)
                    {
                        gameManager.RequestLocalPlayerEquip(itemInstance.itemId, Client.Game.Items.EquipmentSlotType.PrimaryWeapon);
                    }
                }
                else if (equippedSecondaryBaseItem == baseItemType)
                {
                    var secondaryItemData = Settings.Instance.itemSettings.Items[equippedSecondaryInstanceId].data;
                    if ((int)itemInstance.itemData.rarity > (int)secondaryItemData.rarity)
                    {
                        gameManager.RequestLocalPlayerEquip(itemInstance.itemId, Client.Game.Items.EquipmentSlotType.SecondaryWeapon);
                    }
                }
                else if (equippedPrimaryInstanceId >= 0 && equippedSecondaryInstanceId >= 0 && equippedPrimaryInstanceId!= itemInstance.itemId
                 && equippedSecondaryInstanceId != itemInstance.itemId)
                {
                    // Both slots hold other items, so the slot chosen by changeActive is emptied
                    // by dropping its item at the avatar's position, and the new item is equipped
                    // there.
                    gameManager.RequestItemDrop(changeActive ? equippedPrimaryInstanceId : equippedSecondaryInstanceId, localAvatar.character.transform.position, false);
                    if (changeActive)
                    {
                        gameManager.RequestLocalPlayerUnequip(Client.Game.Items.EquipmentSlotType.PrimaryWeapon);
                    }

                    gameManager.RequestLocalPlayerEquip(itemInstance.itemId,
                        changeActive
                            ? Client.Game.Items.EquipmentSlotType.PrimaryWeapon
                            : Client.Game.Items.EquipmentSlotType.SecondaryWeapon);
                }
                else if (equippedPrimaryInstanceId < 0)
                {
                    // With a free slot, the primary slot is filled before the secondary.
                    gameManager.RequestLocalPlayerEquip(itemInstance.itemId, Client.Game.Items.EquipmentSlotType.PrimaryWeapon);
                }
                else if (equippedSecondaryInstanceId < 0)
                {
                    gameManager.RequestLocalPlayerEquip(itemInstance.itemId, Client.Game.Items.EquipmentSlotType.SecondaryWeapon);
                }
            }
            else
            {
                // Non-weapon items stack by item id, and armor also asks the game manager to add
                // its armor amount.
                if (localAvatar.Inventory.ContainsKey(itemInstance.itemId))
                    localAvatar.Inventory[itemInstance.itemId] += 1;
                else
                    localAvatar.Inventory[itemInstance.itemId] = 1;
                if (itemInstance.itemData is ArmorItemData armor)
                    gameManager.RequestGiveArmor(armor.armorAmount);
            }
            
            // Resets the slot choice so the next pickup targets the primary slot by default.
            SetPickupSlot(true);
            return itemInstance.itemId;
        }

        /// <summary>
        /// Creates a loot object for an item settings index at a position, doing nothing if the
        /// instance id is already taken. The position drops onto the first Default-layer surface
        /// within 30 units below it; without a hit it stays as given.
        /// </summary>
        internal void SetItem(int instanceId, int itemDataId, Vector3 position)
        {
            if (items.TryGetValue(instanceId, out ItemInstance _)) { return; }

            RaycastHit hit;
            if (Physics.Raycast(new Ray(position, Vector3.down), out hit, 30, LayerMask.GetMask("Default")))
            {
                position = hit.point;
            }
            
            ItemData data = Settings.Instance.itemSettings.Items[itemDataId].data;

            GameObject gameObject = loader.LoadAndInstantiate(data.name, data.slot, data.rarity);
            gameObject.transform.position = position;
            // Only the yaw is randomized, which keeps the prefab's X and Z tilt; the result is
            // also stored as initialRotation.
            gameObject.transform.rotation = Quaternion.Euler(gameObject.transform.rotation.eulerAngles.x, Random.Range(0f, 360f),
                gameObject.transform.rotation.eulerAngles.z
            );
            
            items[instanceId] = new ItemInstance()
            {
                gameObject = gameObject, item = gameObject.GetComponent<Item>(), itemData = data, 
                instanceId = instanceId, itemId = itemDataId, initialRotation = gameObject.transform.rotation
            };
        }
        /// <summary>
        /// Destroys the instance and removes it from the dictionary; unknown ids are ignored.
        /// </summary>
        internal void RemoveLootInstance(int instanceId)
        {
            if (items.TryGetValue(instanceId, out ItemInstance itemInstance))
            {
                Object.Destroy(itemInstance.gameObject);
                items.Remove(instanceId);
            }
        }
        /// <summary>
        /// Behaves like RemoveLootInstance but returns the removed item's settings index, or -1 for
        /// an unknown id.
        /// </summary>
        internal int PopItemInstance(int instanceId)
        {
            if (items.TryGetValue(instanceId, out ItemInstance itemInstance))
            {
                Object.Destroy(itemInstance.gameObject);
                items.Remove(instanceId);

                return itemInstance.itemId;
            }

            return -1;
        }
        /// <summary>
        /// Starts a throw of an existing item from its current position. The generator is seeded
        /// with the game's random seed plus the instance id, so the same seed and id always produce
        /// the same random draws. Height falls in [1, 6) and horizontal distance in [1.6, 3.1).
        /// </summary>
        internal void ApplyParabolicTrajectory(int itemInstance)
        {
            if (!items.TryGetValue(itemInstance, out ItemInstance instance)) { return; }
            
            RNGState generator = new RNGState();
            RandomXoroshiro.Seed(ref generator, gameManager.random.GetSeed() + (ulong)itemInstance);

            float height = 1 + RandomXoroshiro.NextFloat(ref generator) * 5f;
            float dist = 1.6f + RandomXoroshiro.NextFloat(ref generator) * 1.5f;

            float angle = 0;
            bool viewAngleFound = false;
            // Tries up to five directions for a ray raised 0.5 units, of length dist, that hits
            // nothing on the Default layer. After a blocked try the angle resets to i·0.4π before
            // the next random offset is added, so the attempts start from different bases.
            for (int i = 0; i < 5; i++)
            {
                angle += RandomXoroshiro.NextFloat(ref generator) * Mathf.PI * 2;
                Vector3 ray = new Vector3(dist * Mathf.Cos(angle), 0, dist * Mathf.Sin(angle));
                if (!Physics.Raycast(new Ray(instance.gameObject.transform.position + new Vector3(0,0.5f,0), ray),
                    dist, LayerMask.GetMask("Default")))
                {
                    viewAngleFound = true;
                    break;
                }
                angle = i * Mathf.PI * 0.4f;
            }

            // If all five tries were blocked, the angle left by the loop (4·0.4π = 1.6π) is used,
            // and the distance is shortened to where that ray hits, so the item lands before the
            // obstacle.
            if (!viewAngleFound)
            {
                Vector3 ray = new Vector3(dist * Mathf.Cos(angle), 0, dist * Mathf.Sin(angle));
                if (Physics.Raycast(new Ray(instance.gameObject.transform.position + new Vector3(0, 0.5f, 0), ray),
                    out RaycastHit hit,
                    dist, LayerMask.GetMask("Default")))
                {
                    dist = hit.distance;
                }
            }
            
            Vector3 endPos = instance.gameObject.transform.position + new Vector3(dist * Mathf.Cos(angle), 0,
                dist * Mathf.Sin(angle));

            // The 0.07 lift keeps the landed item slightly above the ground hit by a ray cast down
            // from 1 unit above the end point. Without a hit, the end point keeps the start
            // height.
            if (Physics.Raycast(new Ray(endPos + new Vector3(0,1,0), Vector3.down), out RaycastHit hit2, 30, LayerMask.GetMask("Default")))
            {
                // checking surface of the Ground for correct trajectoryEnd
                endPos.y = hit2.point.y + 0.07f;
            }
            
            // Setting progress to 0 hands the throw to Update, which advances it each frame.
            instance.trajectoryProgress = 0;
            instance.trajectoryStart = instance.gameObject.transform.position;
            instance.trajectoryEnd = endPos;
            instance.trajectoryHeight = height;
        }
        
        /// <summary>
        /// Each frame, every item whose renderer is visible fades toward its fog-of-war visibility,
        /// and every item mid-throw advances along its arc.
        /// </summary>
        internal void Update()
        {
            foreach (var itemPair in items)
            {
                ItemInstance itemInstance = itemPair.Value;

                if (itemInstance.item.visibleBehaviour.IsVisible)
                {
                    // The fog query runs once every six frames per item, staggered by instance id:
                    // id 4 is checked on frames 2, 8, 14 and so on.
                    if (((Time.frameCount + itemInstance.instanceId) % 6 == 0))
                    {
                        itemInstance.lastVisible =
                            gameManager.FogOfWarManager.PointIsVisible(itemInstance.gameObject.transform.position + new Vector3(0, 0.4f, 0));
                    }
                    
                    // Opacity moves toward 1 or 0 by 3 per second, so a full fade takes about a
                    // third of a second.
                    float newTransparency = Mathf.MoveTowards(itemInstance.itemTransparency, itemInstance.lastVisible ? 1 : 0,
                        Time.deltaTime * 3);
                    
                    if (newTransparency != itemInstance.itemTransparency)
                    {
                        // The material mode changes only at the ends of the range. Reaching 1
                        // switches to opaque, and leaving 0 or 1 switches to transparent before
                        // the opacity is set. At exactly 0 the mesh material is left as it was.
                        if (newTransparency != 0)
                        {
                            if (newTransparency == 1)
                            {
                                TransparencyManager.MakeOpaque(itemInstance.item.itemMaterial);
                            }
                            else
                            {
                                if (itemInstance.itemTransparency == 0)
                                {
                                    TransparencyManager.MakeTransparent(itemInstance.item.itemMaterial);
                                }
                                else if (itemInstance.itemTransparency == 1)
                                {
                                    TransparencyManager.MakeTransparent(itemInstance.item.itemMaterial);
                                }

                                TransparencyManager.SetOpacity(itemInstance.item.itemMaterial, newTransparency);
                            }
                        }

                        Color color = itemInstance.item.psMaterial.GetColor("_Color");
                        // Particle alpha scales from 0 up to the item's default particle alpha
                        // using the same fade value.
                        color.a = Mathf.LerpUnclamped(0, itemInstance.item.defaultParticleColor, newTransparency);
                        itemInstance.item.psMaterial.SetColor("_Color", color);

                        itemInstance.itemTransparency = newTransparency;
                    }
                }
                
                // The position is a straight lerp from start to end plus a sine arc, so at
                // progress 0.5 the item sits trajectoryHeight above the midpoint.
                if (itemInstance.trajectoryProgress != 1)
                {
                    Vector3 progressedLerp = Vector3.LerpUnclamped(itemInstance.trajectoryStart, itemInstance.trajectoryEnd, itemInstance.trajectoryProgress);
                    progressedLerp.y += Mathf.Sin(itemInstance.trajectoryProgress * Mathf.PI) * itemInstance.trajectoryHeight;
                    itemInstance.gameObject.transform.position = progressedLerp;

                    // Spin speed varies with instance id: ids 3, 4 and 5 give multipliers 1, 2 and
                    // 3.
                    int rotationK = itemInstance.instanceId % 3 + 1;
                    itemInstance.gameObject.transform.Rotate(Vector3.right, rotationK * Time.deltaTime * 300);
                    itemInstance.gameObject.transform.Rotate(-Vector3.back, rotationK * Time.deltaTime * 30);
                    itemInstance.gameObject.transform.Rotate(-Vector3.down, rotationK * Time.deltaTime * 600);
                    
                    // Progress grows by 2 per second, so a throw lasts about half a second. On
                    // reaching 1 it is clamped, and the item is placed exactly at the end with its
                    // initial rotation.
                    itemInstance.trajectoryProgress += Time.deltaTime * 2;

                    if (itemInstance.trajectoryProgress >= 1)
                    {
                        itemInstance.trajectoryProgress = 1;
                        itemInstance.gameObject.transform.position = itemInstance.trajectoryEnd;
                        itemInstance.gameObject.transform.rotation = itemInstance.initialRotation;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds pickupTargets from items within radius of pos on the XZ plane, sorted nearest
        /// first. Only landed items that are rendered and were last seen through the fog qualify.
        /// Items in the previous list have their pickup progress reset to 0 first.
        /// </summary>
        public void FindNearestItemInstances(Vector3 pos, float radius)
        {
            foreach (PickupTarget data in pickupTargets)
            {
                data.itemInstance.item.SetProgress(0);
            }
            
            pickupTargets.Clear();

            bool emptyInventory = false;
            
            foreach (var instancePair in items)
            {
                ItemInstance itemInstance = instancePair.Value;
                
                if(itemInstance.trajectoryProgress == 1 
                    && itemInstance.item.visibleBehaviour.IsVisible &&
                    itemInstance.lastVisible)
                {
                    Vector3 itemPosition = itemInstance.gameObject.transform.position;
                    
                    float distance = Vector2.Distance(new Vector2(itemPosition.x, itemPosition.z), 
                        new Vector2(pos.x, pos.z));

                    if (distance > radius) { continue; }

                    // Consumables the HUD cannot add are left out and mark the inventory as full.
                    if (Settings.Instance.itemSettings.Items[instancePair.Value.itemId].data.slot == SlotType.Consumables)
                    {
                        if (!gameManager.HUD.consumables.CanBeAdded(instancePair.Value.itemId))
                        {
                            emptyInventory = true;
                            continue;
                        }
                    }

                    pickupTargets.Add(new PickupTarget()
                    {
                        distance = distance,
                        itemInstance = instancePair.Value
                    });
                }
            }

            pickupTargets.Sort((PickupTarget first, PickupTarget second) => first.distance.CompareTo(second.distance));

            // Each scan without a blocked consumable stores the current time, so the message
            // appears only after blocked scans persist for 3 seconds. Showing it moves the
            // timestamp 1000 seconds ahead, which stops repeats until a clear scan resets it.
            if (emptyInventory)
            {
                if (Time.time - lastInventoryEmptyTime >= 3)
                {
                    gameManager.HUD.ShowLocalPlayerMessage(LocalizationManager.GetLocalizedValue("inventoryIsFullMessage"));
                    lastInventoryEmptyTime =  Time.time + 1000;
                }
            }
            else
            {
                lastInventoryEmptyTime = Time.time;
            }
        }

        /// <summary>
        /// Empties the list without resetting the items' pickup progress, unlike
        /// FindNearestItemInstances.
        /// </summary>
        public void ClearPickupTargets()
        {
            pickupTargets.Clear();
        }
    }
}
