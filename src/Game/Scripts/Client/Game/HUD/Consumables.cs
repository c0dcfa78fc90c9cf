/*
 * Builds and drives the HUD's item buttons: a row of consumable slots, a row of skill slots and
 * one roll button, all instantiated from a UI prefab and wired to input callbacks. The constructor
 * loads one sprite per base consumable-type item, then CreateSlot turns each prefab child into a
 * Slot and attaches press, drag, release and hold callbacks that report use through useConsumable
 * and disposal through dispose. Callers fill slots with SetConsumableAmount and
 * SetPassiveConsumable, start timers with SetCooldown, and call Update every frame to redraw
 * cooldown fill, countdown text and icon colors. A version counter supports refresh passes:
 * UpdateVersion bumps it, the Set calls stamp the slots they touch, and Clear empties any slot
 * left behind.
 */
using System;
using System.Collections.Generic;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.Network.Lobby.Skills;
using Client.UI;
using Client.UI.Concealers;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;

namespace Client.Game.HUD
{
    internal class Consumables
    {
        /// <summary>
        /// Root of the prefab instance created under the HUD canvas; every child lookup in the
        /// constructor is relative to it.
        /// </summary>
        private readonly Transform transform;
        private Slot rollSlot;
        private Slot[] consumableSlots;
        private Slot[] skillSlots;
        /// <summary>
        /// Found by child name in the constructor; the drag and release callbacks read it only when
        /// they run, which is after construction finishes.
        /// </summary>
        private Transform cancelArea;
        private Transform disposeArea;
        private IObjectConcealer concealer;

        /// <summary>
        /// Finds the slot's parts by fixed child names; lookups using ?. may be absent, while
        /// "SkillCircle" and "Circle" are dereferenced directly, so each slot prefab child must
        /// contain them.
        /// </summary>
        private Slot CreateSlot(Transform slotTransform, HUDView hud)
        {
            Image iconImage = slotTransform.Find("Icon")?.GetComponent<Image>();
            Image iconTopImage = slotTransform.Find("IconTop")?.GetComponent<Image>();
            Image circleImage = slotTransform.Find("SkillCircle").GetComponent<Image>();
            Image glowImage = slotTransform.Find("SkillCircle/CircleGlow")?.GetComponent<Image>();
            GameObject glow = slotTransform.Find("Glow")?.gameObject;
            Image outlineImage = slotTransform.Find("Circle").GetComponent<Image>();
            Image cooldown = slotTransform.Find("Cooldown")?.GetComponent<Image>();
            ITextMeshProUGUIAdapter cooldownText = slotTransform.Find("Cooldown/Text")?.GetComponent<ITextMeshProUGUIAdapter>();
            Image bevelImage = slotTransform.Find("Bevel")?.GetComponent<Image>();
            Animation cooldownAnimation = slotTransform.GetComponent<Animation>();
            // Speed 0 freezes the clip so UpdateCooldown can scrub it by setting normalizedTime
            // instead of letting it play on its own.
            if (cooldownAnimation && cooldownAnimation["SkillReloading"])
                cooldownAnimation["SkillReloading"].speed = 0f;
            cooldown.gameObject.SetActive(false);
            cooldownText.Enabled = false;
            if (cooldown)
                cooldown.fillAmount = 0;
            iconImage.color = new Color(1, 1, 1, 1);
            if (iconTopImage != null)
                iconTopImage.color = new Color(1, 1, 1, 1);
            var handler = slotTransform.GetComponent<Handler>();
            // Scales the prefab's value in place, so running CreateSlot twice on the same
            // transform would triple it again.
            if (handler != null)
                handler.maxDistance *= 3;
            Slot slot = new Slot
            {
                root = slotTransform.gameObject,
                rootTransform = slotTransform.GetComponent<RectTransform>(),
                icon = iconImage,
                iconTop = iconTopImage,
                glow = glow,
                outline = outlineImage,
                cooldownImage = cooldown,
                cooldownText = cooldownText,
                text = slotTransform.Find("Text")?.GetComponent<ITextMeshProUGUIAdapter>(),
                cooldownAnimation = cooldownAnimation,
                bevelImage = bevelImage,
                handler = handler,
                buttonHandler = slotTransform.GetComponent<ButtonHandler>(),
            };
            // Returning false rejects the press when the slot is empty or its cooldown deadline,
            // an absolute Time.time value, is still ahead. Items whose slot type is neither
            // Consumables nor Drone are accepted with no further effect.
            handler?.SetPressCallback(() =>
            {
                if (slot.amount == 0 || slot.cooldown > Time.time) return false;
                slot.inUse = true;
                // slot.itemId is used directly as an index into the settings item array, so it
                // must be a valid item index.
                ItemData item = Settings.Instance.itemSettings.Items[slot.itemId].data;
                if (item.slot != SlotType.Consumables && item.slot != SlotType.Drone) return true;
                // Each accepted press clears canceled; the hold and drag callbacks may set it
                // again before release.
                canceled = false;
                CurrentHandler = handler;
                hud.gameManager.inputManager.setInitialConsumableDistanceFlag = true;
                if (item is ConsumableItemData)
                {
                    // Keeps RGB and sets alpha to 0, hiding the pressed icon while its use is in
                    // progress.
                    slot.icon.color = new Color(slot.icon.color.r, slot.icon.color.g, slot.icon.color.b, 0);
                    if (slot.iconTop != null)
                        slot.iconTop.color = new Color(slot.iconTop.color.r, slot.iconTop.color.g, slot.iconTop.color.b, 0);
                }

                // Restores every other consumable slot to its ready color, undoing the fade left
                // by an earlier press on a different slot.
                for (int i = 0; i < consumableSlots.Length; ++i)
                {
                    if (slot != consumableSlots[i])
                    {
                        consumableSlots[i].icon.color = consumableSlots[i].readyIconColor;
                        if (consumableSlots[i].iconTop != null)
                            consumableSlots[i].iconTop.color = consumableSlots[i].readyIconColor;
                    }
                }

                // The roll slot is not part of consumableSlots, so it is restored separately.
                if (slot != rollSlot)
                {
                    rollSlot.icon.color = rollSlot.readyIconColor;
                }

                // useConsumable must be assigned before the first press; it receives the item id,
                // not the slot.
                useConsumable(slot.itemId);

                return true;
            });
            // Disposal is tested only while the dispose area is active, against a 50-unit square
            // around its position. For example, a drag point 30 units right and 40 units below the
            // centre gives |x|=30 and |y|=40, both under 50, so disposed is true. disposed is
            // recomputed on each drag event, but canceled is OR-ed, so once set it stays set for
            // the rest of the gesture.
            handler?.SetDragCallback((Vector2 position) =>
            {
                slot.inUse = true;
                var distance = (Vector2)cancelArea.position - position;
                if (disposeArea.gameObject.activeSelf)
                {
                    distance = (Vector2)disposeArea.position - position;
                    disposed = Mathf.Abs(distance.x) < 50f && Mathf.Abs(distance.y) < 50f;
                    canceled |= disposed;
                }
            });
            // Hides the description and both drop areas, then fires dispose only if the last drag
            // event ended inside the dispose square; disposed is reset so the next gesture starts
            // clear.
            handler?.SetReleaseCallback(() =>
            {
                slot.inUse = false;
                hud.description.Hide();
                cancelArea.gameObject.SetActive(false);
                disposeArea.gameObject.SetActive(false);
                if (disposed)
                    dispose(slot.itemId);
                disposed = false;
            });
            // Uses the first skill whose itemId matches this slot, building localization keys from
            // the skill's Name, and marks the gesture canceled. If no skill matches, only inUse
            // changes.
            handler?.SetHoldCallback(() =>
            {
                slot.inUse = true;
                foreach (KeyValuePair<string, Skill> skill in SkillSystem.skills)
                    if (skill.Value.itemId == slot.itemId)
                    {
                        cancelArea.gameObject.SetActive(false);
                        disposeArea.gameObject.SetActive(false);
                        var description = LocalizationManager.GetLocalizedValue($"skillDescFull{skill.Value.Name}");
                        var name = LocalizationManager.GetLocalizedValue($"skillName{skill.Value.Name}");
                        hud.description.Show(name, description);
                        canceled = true;
                        return;
                    }
            });
            return slot;
        }

        /// <summary>
        /// Set by the last press that passed every check in the press callback; release does not
        /// clear it.
        /// </summary>
        public Handler CurrentHandler { get; private set; }
        /// <summary>
        /// Reflects the roll root's active state, which SetRollButtonEnabled controls.
        /// </summary>
        internal bool RollButtonIsEnabled => rollSlot.root.activeSelf;
        internal Action<int> useConsumable;
        internal Action<int> dispose;
        /// <summary>
        /// Cleared by an accepted consumable or drone press; set by a hold that finds a skill or by
        /// a drag that reaches the dispose area.
        /// </summary>
        internal bool canceled;

        /// <summary>
        /// Indexed by item index; only entries for base items of consumable, passive consumable or
        /// drone type are filled, and others stay null.
        /// </summary>
        private Sprite[] sprites;

        /// <summary>
        /// Iterates from the highest item index down, so the first qualifying base item found has
        /// the largest index and sizes the array to i + 1, covering every lower index. If no item
        /// qualifies, sprites stays null.
        /// </summary>
        internal Consumables(HUDView hud)
        {
            avatarManager = hud.gameManager.AvatarManager;
            // Sprites:
            for (int i = Settings.Instance.itemSettings.Items.Length - 1; i >= 0; i--)
            {
                Settings.SpawnChanceSettings item = Settings.Instance.itemSettings.Items[i];
                if (item.data.slot == SlotType.Consumables || item.data.slot == SlotType.PassiveConsumables ||
                    item.data.slot == SlotType.Drone)
                {
                    // Only items that are their own base get a sprite; variants reach it through
                    // their baseItem index in the Set methods.
                    if (item.baseItem == i)
                    {
                        if (sprites == null)
                            sprites = new Sprite[i + 1];

                        string name = item.data.name;
                        // Drops everything from the first underscore on, so a name like A_B loads
                        // the sprite named A. The index > 0 test keeps a name that starts with an
                        // underscore whole.
                        int index = name.IndexOf('_');
                        if (index > 0)
                            name = name.Substring(0, index);
                        sprites[i] = Resources.Load<Sprite>("Sprites/Items/Consumables/" + name);
                    }
                }
            }

            // Base objects:
            var transformRes = Resources.Load<Transform>("Prefabs/UI/HUD/Consumables");
            transform = UnityEngine.Object.Instantiate(transformRes, hud.canvas.transform);
            Transform consumables = transform.Find("Consumables");
            // One slot per child of the "Consumables" node, in child order, so SetConsumableAmount
            // fills the earliest empty child first.
            consumableSlots = new Slot[consumables.childCount];
            for (int i = 0; i < consumableSlots.Length; ++i)
            {
                var child = consumables.GetChild(i);
                consumableSlots[i] = CreateSlot(child, hud);
            }

            rollSlot = CreateSlot(transform.Find("RollButton"), hud);
            // A fixed amount of 1 keeps UpdateCooldown from hiding the roll button and keeps the
            // press callback from rejecting it as empty.
            rollSlot.amount = 1;
            rollSlot.icon.enabled = true;
            // Ready alpha is 178 and cooldown alpha 102 out of 255, so the roll icon stays partly
            // transparent even when ready.
            rollSlot.readyIconColor = rollSlot.icon.color = new Color32(255, 255, 255, 178);
            rollSlot.cooldownIconColor = new Color32(255, 255, 255, 102);
            // Requires the roll item to be a base item of one of the types loaded above, otherwise
            // the sprite entry is null or out of range.
            rollSlot.icon.sprite = sprites[hud.gameManager.ItemManager.RollItemId];
            rollSlot.outline.gameObject.SetActive(true);
            rollSlot.text.Enabled = false;
            rollSlot.itemId = hud.gameManager.ItemManager.RollItemId;

            Transform skillTransform = transform.Find("Skills");
            skillSlots = new Slot[skillTransform.childCount];
            for (int i = 0; i < skillSlots.Length; ++i)
            {
                var child = skillTransform.GetChild(i);
                skillSlots[i] = CreateSlot(child, hud);
            }

            // The concealer receives the whole prefab instance and uses the HUD as its updater;
            // Show and Hide delegate to it.
            concealer = new AlphaScaleConcealer(transform.gameObject, true);
            concealer.SetUpdater(hud);
            cancelArea = transform.Find("Cancel");
            disposeArea = transform.Find("Dispose");
        }

        internal void SetRollButtonEnabled(bool value)
        {
            rollSlot.root.SetActive(value);
        }

        /// <summary>
        /// Mutable state for one button. amount 0 means the slot is empty and hidden, cooldown
        /// holds an absolute deadline in Time.time, and version is compared with
        /// Consumables.version by Clear.
        /// </summary>
        private class Slot
        {
            public GameObject root;
            public RectTransform rootTransform;
            public Image icon;
            public Image iconTop;
            public int itemId;
            public Image outline;
            public GameObject glow;
            public ITextMeshProUGUIAdapter text;
            public int amount = 0;
            public Image cooldownImage;
            public ITextMeshProUGUIAdapter cooldownText;
            public float cooldown = 0;
            public Image bevelImage;
            public Handler handler;
            public ButtonHandler buttonHandler;
            public Animation cooldownAnimation;
            public Color32 readyIconColor;
            public Color32 cooldownIconColor;
            public bool inUse;
            public int version;
        }

        /// <summary>
        /// True if any consumable slot is empty or already holds the item, so a held item can take
        /// more stock. Skill slots are not checked.
        /// </summary>
        public bool CanBeAdded(int itemId)
        {
            for (int i = 0; i < consumableSlots.Length; ++i)
            {
                Slot slot = consumableSlots[i];
                if (slot.amount == 0 || slot.itemId == itemId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns on the glow of the first consumable slot carrying the id; UpdateCooldown also
        /// turns it on when a countdown ends.
        /// </summary>
        internal void ForceHighlight(int itemId)
        {
            for (int i = 0; i < consumableSlots.Length; ++i)
            {
                Slot slot = consumableSlots[i];
                if (slot.itemId == itemId)
                {
                    slot.glow.SetActive(true);
                    return;
                }
            }
        }

        /// <summary>
        /// The deadline is now plus the item's cooldown plus the modifier: with Cooldown 8 and
        /// modifier -2 at Time.time 100, it is 106. A PassiveSkill searches only skill slots. A
        /// consumable checks the roll slot, then consumable slots, then skill slots, and updates
        /// only the first match. Items of neither type are ignored.
        /// </summary>
        public void SetCooldown(int itemId, float cooldownModifier)
        {
            if (!(Settings.Instance.itemSettings.Items[itemId].data is ConsumableItemData item))
            {
                if (Settings.Instance.itemSettings.Items[itemId].data is PassiveSkill passiveSkill)
                {
                    for (int i = 0; i < skillSlots.Length; ++i)
                    {
                        Slot slot = skillSlots[i];
                        if (slot.itemId == itemId)
                        {
                            slot.cooldown = Time.time + passiveSkill.Cooldown + cooldownModifier;
                            break;
                        }
                    }
                }
            }
            else
            {
                if (rollSlot.itemId == itemId)
                {
                    rollSlot.cooldown = Time.time + item.Cooldown + cooldownModifier;
                    return;
                }

                for (int i = 0; i < consumableSlots.Length; ++i)
                {
                    Slot slot = consumableSlots[i];
                    if (slot.itemId == itemId)
                    {
                        slot.cooldown = Time.time + item.Cooldown + cooldownModifier;
                        return;
                    }
                }

                for (int i = 0; i < skillSlots.Length; ++i)
                {
                    Slot slot = skillSlots[i];
                    if (slot.itemId == itemId)
                    {
                        slot.cooldown = Time.time + item.Cooldown + cooldownModifier;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Redraws one slot from its amount, the enabled and stunned flags, and its deadline. An
        /// empty slot has its handler disabled and its root hidden before anything else is checked.
        /// </summary>
        private void UpdateCooldown(Slot slot)
        {
            if (slot.amount == 0)
            {
                slot.handler.enabled = false;
                slot.rootTransform.gameObject.SetActive(false);
                return;
            }

            slot.rootTransform.gameObject.SetActive(true);
            // Greys the slot when input is disabled, or when the player is stunned and the item is
            // a consumable without IgnoreStun. Passive skills are not ConsumableItemData, so stun
            // alone never greys them.
            if (!enabled || (stunned &&
                             (Settings.Instance.itemSettings.Items[slot.itemId].data is ConsumableItemData item &&
                              !item.IgnoreStun)))
            {
                if (slot.handler != null)
                    slot.handler.enabled = false;
                slot.icon.color = slot.cooldownIconColor;
                if (slot.iconTop != null)
                    slot.iconTop.color = slot.cooldownIconColor;
                slot.cooldownText.Enabled = false;
                slot.outline.gameObject.SetActive(true);
                slot.cooldownImage.gameObject.SetActive(false);
            }
            else
            {
                if (slot.handler != null)
                    slot.handler.enabled = true;
                // Items of neither known type use a 1-second span. The 0.1 floor keeps the
                // division below from reaching zero.
                float cooldown = 1;
                if (Settings.Instance.itemSettings.Items[slot.itemId].data is ConsumableItemData item3)
                    cooldown = item3.Cooldown;
                else if (Settings.Instance.itemSettings.Items[slot.itemId].data is PassiveSkill passiveSkill)
                    cooldown = passiveSkill.Cooldown;
                if (cooldown <= 0.1f)
                    cooldown = 0.1f;
                var time = slot.cooldown - Time.time;
                // Fraction of the cooldown elapsed: with an 8-second cooldown and 5 seconds left,
                // 1 - 5/8 = 0.375. Past the deadline, time is negative and the result clamps to 1.
                var progress = Mathf.Clamp01(1 - time / cooldown);
                if (slot.cooldownAnimation != null)
                {
                    slot.cooldownAnimation.Play();
                    // Full progress is mapped to 0, so a finished clip rests on its first frame.
                    slot.cooldownAnimation["SkillReloading"].normalizedTime = progress == 1 ? 0 : progress;
                }
                else
                {
                    slot.cooldownImage.fillAmount = progress;
                }

                if (time > 0)
                {
                    slot.cooldownImage.gameObject.SetActive(true);
                    slot.cooldownText.Enabled = true;
                    // Rounds up, so 0.2 seconds remaining shows "1" and the text never shows 0
                    // while timing.
                    slot.cooldownText.Text = Mathf.CeilToInt(time).ToString();
                    slot.icon.color = slot.cooldownIconColor;
                    if (slot.iconTop != null)
                        slot.iconTop.color = slot.cooldownIconColor;
                    slot.outline.gameObject.SetActive(true);
                }
                else
                {
                    // The countdown text is on only while timing, so this branch turns the glow on
                    // just once, on the first frame after the cooldown ends.
                    if (slot.cooldownText.Enabled)
                    {
                        slot.cooldownText.Enabled = false;
                        slot.glow.SetActive(true);
                    }

                    slot.icon.color = slot.readyIconColor;
                    if (slot.iconTop != null)
                        slot.iconTop.color = slot.readyIconColor;
                    slot.outline.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Called every frame. For consumable slots the active state is set again from amount after
        /// UpdateCooldown. Because &amp;&amp; binds tighter than ||, a slot shows only its main
        /// icon either while the local avatar is using that item or while the slot is touched.
        /// </summary>
        internal void Update()
        {
            for (int i = 0; i < consumableSlots.Length; ++i)
            {
                Slot slot = consumableSlots[i];
                UpdateCooldown(slot);
                slot.rootTransform.gameObject.SetActive(slot.amount > 0);
                if (avatarManager.LocalAvatar != null)
                {
                    if (avatarManager.LocalAvatar.CurrentState == AvatarController.State.UsingConsumable &&
                        avatarManager.LocalAvatar.chosenConsumable == slot.itemId || slot.inUse)
                    {
                        slot.icon.enabled = true;
                        slot.iconTop.enabled = false;
                        var lp = slot.rootTransform.anchoredPosition;
                        slot.rootTransform.anchoredPosition = lp;
                        continue;
                    }
                }

                slot.text.Enabled = slot.amount > 0;
                slot.iconTop.enabled = slot.amount > 0;
                var lp2 = slot.rootTransform.anchoredPosition;
                slot.rootTransform.anchoredPosition = lp2;
            }

            // Skill slots only need the cooldown redraw; their text and icons are managed by the
            // Set methods and Clear.
            for (int i = 0; i < skillSlots.Length; ++i)
            {
                Slot slot = skillSlots[i];
                UpdateCooldown(slot);
            }

            UpdateCooldown(rollSlot);
            // The roll button's handler is enabled only once its deadline has passed, on top of
            // the handler state UpdateCooldown sets.
            rollSlot.buttonHandler.enabled = rollSlot.cooldown <= Time.time;
        }

        /// <summary>
        /// enabled and stunned are written by SetEnabled and SetStunned and read by UpdateCooldown
        /// on the next Update.
        /// </summary>
        private bool enabled = true;
        /// <summary>
        /// Lives across a gesture: drag events write it and release reads it, then resets it.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Refresh counter; a slot survives Clear only if its own version equals this value.
        /// </summary>
        private int version;
        private AvatarManager avatarManager;
        private bool stunned;

        public void SetStunned(bool stunned)
        {
            this.stunned = stunned;
        }

        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
        }

        internal void Show()
        {
            concealer.Show();
        }

        internal void Hide()
        {
            concealer.Hide();
        }

        /// <summary>
        /// Starts a refresh pass. The Set calls that follow stamp the slots they keep, and Clear
        /// empties the rest.
        /// </summary>
        internal void UpdateVersion()
        {
            version++;
        }

        internal bool RollIsReady()
        {
            return rollSlot.cooldown < Time.time;
        }

        /// <summary>
        /// Empties every slot not stamped since the last UpdateVersion. Consumable slots keep their
        /// icon enabled, because Update hides the root once amount is 0. Skill slots also have
        /// their icon and text turned off here.
        /// </summary>
        internal void Clear()
        {
            // Hide loose ones and remove and not added ones:
            for (int i = 0; i < consumableSlots.Length; ++i)
            {
                if (consumableSlots[i].version != version)
                {
                    consumableSlots[i].amount = 0;
                    consumableSlots[i].cooldownImage.gameObject.SetActive(false);
                    if (consumableSlots[i].iconTop != null)
                        consumableSlots[i].iconTop.enabled = false;
                    consumableSlots[i].outline.gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < skillSlots.Length; ++i)
            {
                if (skillSlots[i].version != version)
                {
                    skillSlots[i].amount = 0;
                    skillSlots[i].icon.enabled = false;
                    skillSlots[i].cooldownImage.gameObject.SetActive(false);
                    skillSlots[i].outline.gameObject.SetActive(false);
                    skillSlots[i].text.Enabled = false;
                }
            }
        }

        /// <summary>
        /// The item must be ConsumableItemData, otherwise the cast throws. Its Skill flag picks the
        /// row. The loop remembers the first empty slot, and an occupied slot with the same id is
        /// updated in place. The id is placed in a new slot only when it is not found, amount &gt;
        /// 0 and the row has a free slot; if the row is full, the call does nothing.
        /// </summary>
        internal void SetConsumableAmount(int itemId, int amount)
        {
            ConsumableItemData data = (ConsumableItemData) Settings.Instance.itemSettings.Items[itemId].data;
            Slot addSlot = null;
            Slot[] slots = data.Skill ? skillSlots : consumableSlots;
            for (int i = 0; i < slots.Length; ++i)
            {
                if (slots[i].amount == 0)
                {
                    if (addSlot == null) addSlot = slots[i];
                    continue;
                }

                if (slots[i].itemId == itemId)
                {
                    // The slot is stamped before the early return, so an unchanged amount still
                    // survives the next Clear.
                    slots[i].version = version;
                    if (slots[i].amount == amount)
                        return;
                    slots[i].amount = amount;
                    slots[i].text.Text = amount.ToString();
                    // Amount 0 hides the icon and outline; Update then hides the slot root because
                    // amount is 0.
                    if (amount == 0)
                    {
                        slots[i].icon.enabled = false;
                        if (slots[i].iconTop != null)
                            slots[i].iconTop.enabled = false;
                        slots[i].outline.gameObject.SetActive(false);
                        return;
                    }

                    slots[i].icon.enabled = true;
                    if (slots[i].iconTop != null)
                        slots[i].iconTop.enabled = true;
                    slots[i].outline.gameObject.SetActive(true);
                    // Skills never show a count, so text is enabled only for ordinary consumables.
                    slots[i].text.Enabled = !data.Skill;
                    return;
                }
            }

            if (amount > 0 && addSlot != null)
            {
                addSlot.version = version;
                addSlot.itemId = itemId;
                addSlot.amount = amount;
                addSlot.text.Enabled = !data.Skill;
                addSlot.text.Text = addSlot.amount.ToString();
                addSlot.icon.enabled = true;
                if (addSlot.iconTop != null)
                    addSlot.iconTop.enabled = true;
                addSlot.outline.gameObject.SetActive(true);
                // Variant items share their base item's sprite, since only base items were loaded
                // in the constructor.
                int baseItem = Settings.Instance.itemSettings.Items[itemId].baseItem;
                addSlot.icon.sprite = sprites[baseItem];
                if (addSlot.iconTop != null)
                    addSlot.iconTop.sprite = sprites[baseItem];
                if (data.Skill)
                {
                    if (addSlot.bevelImage != null)
                        addSlot.bevelImage.enabled = true;
                    // Skill icons get the tint (255,159,98), fully opaque when ready and alpha 127
                    // during cooldown.
                    addSlot.readyIconColor = new Color32(255, 159, 98, 255);
                    addSlot.cooldownIconColor = new Color32(255, 159, 98, 127);
                }
                else
                {
                    if (addSlot.bevelImage != null)
                        addSlot.bevelImage.enabled = false;
                    // Ordinary consumables end up white, with alpha 255 when ready and 102 during
                    // cooldown.
                    addSlot.readyIconColor = new Color(1, 1, 1, 1);
                    addSlot.cooldownIconColor = new Color(1, 1, 1, 1);
                    addSlot.readyIconColor.a = 255;
                    addSlot.cooldownIconColor.a = 102;
                }

                addSlot.icon.color = addSlot.readyIconColor;
                if (addSlot.iconTop != null)
                    addSlot.iconTop.color = addSlot.readyIconColor;
            }
        }

        /// <summary>
        /// Fills a skill-row slot with amount 1 for a passive item. If an occupied slot already
        /// holds the id, it is only stamped. Otherwise the first empty slot takes the item with the
        /// tint (98,194,255): alpha 255 when ready and 127 during cooldown, no bevel and no
        /// countdown text. If no slot is empty, the call does nothing.
        /// </summary>
        internal void SetPassiveConsumable(int itemId)
        {
            Slot newSlot = null;
            for (int i = 0; i < skillSlots.Length; ++i)
            {
                Slot slot = skillSlots[i];
                if (slot.itemId == itemId && slot.amount > 0)
                {
                    slot.version = version;
                    return;
                }

                if (slot.amount == 0 && newSlot == null)
                    newSlot = slot;
            }

            if (newSlot != null)
            {
                newSlot.version = version;
                newSlot.itemId = itemId;
                newSlot.amount = 1;
                newSlot.outline.gameObject.SetActive(true);
                int baseItem = Settings.Instance.itemSettings.Items[itemId].baseItem;
                newSlot.icon.sprite = sprites[baseItem];
                newSlot.readyIconColor = new Color32(98, 194, 255, 255);
                newSlot.cooldownIconColor = new Color32(98, 194, 255, 127);
                newSlot.icon.color = newSlot.readyIconColor;
                if (newSlot.iconTop != null)
                    newSlot.iconTop.color = newSlot.readyIconColor;
                newSlot.icon.enabled = true;
                if (newSlot.iconTop != null)
                    newSlot.iconTop.enabled = true;
                newSlot.cooldownText.Enabled = false;
                if (newSlot.bevelImage != null)
                    newSlot.bevelImage.enabled = false;
            }
        }
    }
}
