/*
 * Drives loot pickup for the local avatar: it finds nearby items, labels them with tracking
 * highlights and picks them up once the player has stood still long enough. Update runs each
 * frame. Every nearestLootUpdInterval seconds it asks the LootManager for targets near the last
 * stationary position and resizes a reusable pool of highlights to match. Movement, speed, or a
 * state other than Foot or Knee resets the pickup countdown. Otherwise progress is shown on each
 * item, and pickup requests go out when the countdown expires. swapWeponState and CanSwapWeapon
 * exchange weapon-swap requests with code outside this class.
 */
using UnityEngine;
using System.Collections.Generic;
using Client.Game.Items;
using Client.Game.Weapons;
using System;
using Client.MonoBehaviours;
using Client.UI.Concealers;
using Client.UI;
using Client.UI.Concealers.Builders;

namespace Client.Game.HUD
{
    using Vector3 = UnityEngine.Vector3;
    class PickUpLootViewManager
    {
        /// <summary>
        /// Becomes true when a nearby weapon matches neither equipped weapon while both weapon
        /// slots are filled. Cleared on every movement reset.
        /// </summary>
        internal bool CanSwapWeapon
        {
            get;
            private set;
        }

        public bool IsVisible
        {
            get;
            private set;
        }

        public void Update()
        {
            var localAvatar = hud.gameManager.AvatarManager.LocalAvatar;
            bool isVisible = localAvatar != null &&
                (localAvatar.CurrentState == AvatarController.State.Foot || localAvatar.CurrentState == AvatarController.State.Knee);

            // Target search is throttled. The countdown is refilled with nearestLootUpdInterval
            // each time it fires.
            timeToUpdNearestLoot -= Time.deltaTime;
            if (timeToUpdNearestLoot <= 0)
            {
                timeToUpdNearestLoot = nearestLootUpdInterval;
                if (!isVisible)
                {
                    hud.gameManager.LootManager.ClearPickupTargets();
                }
                else
                {
                    // Searches within radiusToItem around lastPlayerPos, lifted by the avatar's
                    // eye height. lastPlayerPos changes only on a movement reset.
                    hud.gameManager.LootManager.FindNearestItemInstances(new Vector3(lastPlayerPos.x, lastPlayerPos.y + localAvatar.EyeHeight, lastPlayerPos.z), radiusToItem);
                }

                if (hud.gameManager.LootManager.pickupTargets.Count == 0)
                {
                    HideItemHighlights();
                }
                else
                {
                    List<LootManager.PickupTarget> targets = hud.gameManager.LootManager.pickupTargets;
                    for (int i = itemHightlights.Count; i < targets.Count; i++)//один вместо двух, чтобы не было исключений
                    {
                        AddTargetHighlight();
                    }

                    for (int i = targets.Count; i < itemHighlightCount; i++)//Если нашли меньше объектов чем было до этого.
                    {
                        itemHightlights[i].Hide();
                    }
                    // Highlights beyond itemHighlightCount stay in the pool, hidden, for reuse by
                    // later searches.
                    itemHighlightCount = targets.Count;

                    for (int i = 0; i < itemHighlightCount; i++)
                    {
                        ItemHighlight ih = itemHightlights[i];
                        LootManager.PickupTarget pt = targets[i];

                        ih.targetHighlighter.Target = pt.itemInstance.gameObject.transform;
                        // The localization key is the fixed prefix followed by the item's
                        // GameObject name.
                        var name = LocalizationManager.GetLocalizedValue("lootItemName" + pt.itemInstance.gameObject.name);
                        ih.objNameLabel.Text = name;
                        ih.objNameConcealer.Show();
                    }
                }
            }
            // Active trackers are updated every frame, not only on the throttled search.
            for (int i = 0; i < itemHighlightCount; i++)
            {
                itemHightlights[i].targetHighlighter.Update();
            }
            if (localAvatar == null)
            {
                return;
            }
            Vector3 playerPos = localAvatar.character.transform.position;

            // Pickup requires staying within 0.7 units of lastPlayerPos at a speed of at most 0.3.
            // Otherwise the countdown and swap state restart, and nothing is picked up this frame.
            if (Vector3.Distance(playerPos, lastPlayerPos) > 0.7f || !isVisible || localAvatar.Velocity.magnitude > characterSpeed)
            {
                lastPlayerPos = playerPos;
                CanSwapWeapon = false;
                swapWeponState = -1;
                timeLeftForPickUp = Settings.Instance.playerSettings.timeForItemPickUp;
                return;
            }
            if (hud.gameManager.LootManager.pickupTargets.Count == 0)
            {
                return;
            }

            timeLeftForPickUp -= Time.deltaTime;
            // Fraction of the pickup time already spent. For example, with timeForItemPickUp 2 and
            // 0.5 s left, progress is 0.75 and each item shows 1 - 0.75 = 0.25.
            float progress = (Settings.Instance.playerSettings.timeForItemPickUp - timeLeftForPickUp) / Settings.Instance.playerSettings.timeForItemPickUp;
            int id = localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
            int sd = localAvatar.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);
            // Equipped weapons are compared by base item id, with -1 for an empty slot, so any
            // item sharing a held weapon's base counts as that weapon.
            int pwid = id >= 0 ? Settings.Instance.itemSettings.Items[id].baseItem : -1;
            int swid = sd >= 0 ? Settings.Instance.itemSettings.Items[sd].baseItem : -1;
            int swInstanceId = -1;
            int weaponPickUpCount = 0;
            foreach (var pt in hud.gameManager.LootManager.pickupTargets)
            {
                LootManager.ItemInstance tii = pt.itemInstance;
                if (tii.itemData is WeaponItemData)
                {
                    int wid = Settings.Instance.itemSettings.Items[tii.itemId].baseItem;
                    // Both slots hold other weapons, so this weapon is never picked up
                    // automatically and can only be taken through a swap request.
                    if (pwid >= 0 && pwid != wid && swid >= 0 && swid != wid)
                    {              //mборьба с воровством автоматов (отключить если неудобно)
                        if (swapWeponState < 0)
                        {
                            if (!CanSwapWeapon)
                            {
                                // On the first frame, start the input window and skip automatic
                                // progress for this target.
                                swapWeaponStartTime = Time.time;
                                CanSwapWeapon = true;
                                continue;
                            }

                            // Until maxInputTime (2 s) has passed since the window opened, keep
                            // waiting for a swap request.
                            if (Time.time - swapWeaponStartTime <= maxInputTime)
                            {
                                continue;
                            }
                            // MaxValue makes Time.time - swapWeaponStartTime negative, so later
                            // frames take the branch above. The hint message therefore appears
                            // once per movement reset.
                            swapWeaponStartTime = Single.MaxValue;

                            hud.ShowLocalPlayerMessage(LocalizationManager.GetLocalizedValue("messagePressSwapWeapon"));
                        }
                        else
                        {
                            // A swap was requested, so this weapon's instance is remembered and
                            // picked up after the loop.
                            swInstanceId = tii.instanceId;
                        }
                        continue;
                    }

                    // Caps automatic weapon pickups: if either weapon slot is filled, only the
                    // first eligible weapon is taken; with both slots empty, the first two are
                    // taken.
                    if (weaponPickUpCount == 1 && (id >= 0 || sd >= 0) || weaponPickUpCount == 2)
                    {
                        continue;
                    }
                    weaponPickUpCount++;
                }
                tii.item.SetProgress(1 - progress);
                if (timeLeftForPickUp <= 0)
                {
                    // When the countdown expires, every target that reached this point is
                    // requested in the same frame, each playing the sound id returned for it.
                    int audioId = hud.gameManager.RequestItemPickup(tii.instanceId);
                    hud.gameManager.GameAudioManager.PlayItemPickup(audioId);
                }
            }

            // A pending swap request is consumed here whether or not a matching weapon was found.
            // Targets are then cleared until the next search.
            if (swapWeponState >= 0)
            {
                swapWeponState = -1;
                if (swInstanceId >= 0)
                {
                    int audioId = hud.gameManager.RequestItemPickup(swInstanceId);
                    hud.gameManager.GameAudioManager.PlayItemPickup(audioId);
                }
                hud.gameManager.LootManager.ClearPickupTargets();
            }

            // After a completed pickup the target list is emptied, so the early return above
            // applies until the next throttled search.
            if (timeLeftForPickUp <= 0)
            {
                hud.gameManager.LootManager.ClearPickupTargets();
            }
        }

        private void HideItemHighlights()
        {
            for (int i = 0; i < itemHighlightCount; i++)
            {
                itemHightlights[i].Hide();
            }
            itemHighlightCount = 0;
        }

        /// <summary>
        /// A value of 0 or more means a swap was requested. It is set outside this class and reset
        /// to -1 here.
        /// </summary>
        internal int swapWeponState = -1;
        private float nearestLootUpdInterval = 0.5f;
        private float timeToUpdNearestLoot;
        private const float radiusToItem = 3.0f;
        private const float characterSpeed = 0.3f;
        private const float maxInputTime = 2f;
        /// <summary>
        /// Filled from settings at construction and refilled on every movement reset.
        /// </summary>
        private float timeLeftForPickUp = Settings.Instance.playerSettings.timeForItemPickUp;
        private Vector3 lastPlayerPos = Vector3.zero;
        private readonly List<ItemHighlight> itemHightlights = new List<ItemHighlight>();
        private readonly ConcealerBuilder concealerBuilder;


        public PickUpLootViewManager(HUDView hud, ConcealerBuilder concealerBuilder)
        {
            this.hud = hud;
            this.concealerBuilder = concealerBuilder;
            itemsComparer = new LocalAvatarItemsComparer(hud.gameManager);
        }

        private void AddTargetHighlight()
        {
            // Each highlight is a new instance of the loot pickup prefab, parented to the HUD
            // canvas with its local layout kept.
            Transform root = UnityEngine.Object.Instantiate(Resources.Load<Transform>(Client.UI.ResourcesInfo.lootPickupViewPrefabPath));
            root.SetParent(hud.canvas.transform, false);
            Transform objNameRoot = root.Find("ObjectName").transform;
            var objNameLabel = objNameRoot.FindChildComponent<ITextMeshProUGUIAdapter>("Text");
            // The builder is shared, so both properties are set immediately before building the
            // label's initially hidden concealer.
            concealerBuilder.IsVisibleAtStart = false;
            concealerBuilder.TargetObject = objNameRoot.gameObject;
            var concealer = concealerBuilder.BuildConcealer();

            ObjectTrackerForUI objTracker = new ObjectTrackerForUI(hud.canvas, UnityEngine.Camera.main);
            objTracker.SetUITarget((RectTransform)objNameRoot);
            // Shifts the label by 50 on the y axis from the tracked object's screen position.
            objTracker.Offset = new Vector2(0, 50);

            itemHightlights.Add(new ItemHighlight()
            {
                objNameLabel = objNameLabel,
                objNameConcealer = concealer,
                targetHighlighter = objTracker
            });
        }

        private float swapWeaponStartTime = 0;

        private LocalAvatarItemsComparer itemsComparer;
        private HUDView hud;
        private int itemHighlightCount = 0;

        private class ItemHighlight
        {
            internal IObjectConcealer objNameConcealer;
            internal ITextMeshProUGUIAdapter objNameLabel;
            internal ObjectTrackerForUI targetHighlighter;

            internal void Hide()
            {
                // Clearing Target detaches the tracker before the label is hidden.
                targetHighlighter.Target = null;
                objNameConcealer.Hide();
            }
        }
    }
}
