/*
 * Builds and drives the two HUD weapon-slot buttons, plus the reload progress bar and the
 * shoot-button weapon icon. The constructor instantiates a prefab, resolves its children by fixed
 * paths and wires the clicks. Update runs each frame with the local avatar: it maps the primary
 * and secondary weapons onto the left and right buttons by isPrimaryOnLeft, and redraws images and
 * equip animations only when a side's item id changes. Cached ids, with the melee id meaning an
 * empty slot, plus canReload and requiredSetCurrentSlot, carry state between Update, the click
 * handlers and later frames.
 */
using System;
using Client.Game;
using Client.Game.Items;
using Client.MonoBehaviours;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.Game.HUD.WeaponSlots
{
	class WeaponSlots
	{
		readonly HUDView hud;

		readonly RectTransform primarySlotTransform;
		readonly RectTransform secondarySlotTransform;

		readonly GameObject primarySlotDisabledIcon;
		readonly GameObject secondarySlotDisabledIcon;

		readonly Button primarySlotButton;
		readonly Button secondarySlotButton;
		internal readonly ITextMeshProUGUIAdapter ammoLabelPrimary;
		internal readonly ITextMeshProUGUIAdapter ammoLabelSecondary;

		internal readonly GameObject reloadLabelPrimary;
		internal readonly GameObject reloadLabelSecondary;

		readonly Image primaryTitleImage;
		readonly Image secondaryTitleImage;

		readonly Image primaryTitleFakeImage;
		readonly Image secondaryTitleFakeImage;

		readonly Image primarySlotImage;
		readonly Image secondarySlotImage;
		readonly Image primarySlotSelectImage;
		readonly Image secondarySlotSelectImage;

		readonly Animator primaryButtonEquipAnimator;
		readonly Animator secondaryButtonEquipAnimator;

		readonly ParticleSystem[] primaryButtonParticles;
		readonly ParticleSystem[] secondaryButtonParticles;

		readonly Image primaryButtonAnimationImage;
		readonly Image secondaryButtonAnimationImage;
		readonly Image primaryButtonAnimationImage2;
		readonly Image secondaryButtonAnimationImage2;

		readonly RectTransform primaryButtonAnimationMask;
		readonly RectTransform secondaryButtonAnimationMask;

		readonly GameObject reloadProgressObj;

		readonly Image shootButtonWeaponImageFrame;
		readonly Image shootButtonWeaponImage;

		readonly ObjectTrackerForUI reloadingBarObjTracker;
		readonly Transform reloadProgressTransformDynamic;
		readonly Image reloadImageDynamic;

		/// <summary>
		/// Item ids currently drawn on the left (primary*) and right (secondary*) buttons. Both
		/// start as the knife id, so the first Update compares against that.
		/// </summary>
		int primaryItemId;
		int secondaryItemId;

		public Action OnReloadButtonClick;
		public readonly Transform transform;
		internal readonly CanvasGroup canvasGroup;

		readonly GameObject swapPrimaryWeaponButtonObject;
		readonly GameObject swapSecondaryWeaponButtonObject;

		float topY;
		float bottomY = -60;

		bool visible = true;

		const float speed = 12f;
		/// <summary>
		/// Set by UpdateWeaponButton for the selected slot when its clip is not full; read by
		/// SetCurrentSlot to turn a click on the already-selected slot into a reload.
		/// </summary>
		bool canReload;

		float leftButtonX;
		float rightButtonX;

		/// <summary>
		/// Set when the selected side has just lost its weapon while the other side still holds
		/// one. The next Update then switches weapon instead of refreshing.
		/// </summary>
		bool requiredSetCurrentSlot;

		public WeaponSlots(HUDView hudView)
		{
			hud = hudView;
			primaryItemId = secondaryItemId = hud.gameManager.ItemManager.knifeItemId;

			var gameCanvas = hudView.canvas;
			// The prefab is instantiated without a parent. The Find(...).gameObject lookups below
			// use fixed child paths and throw if a child in the prefab is renamed.
			var prefab = Resources.Load<Transform>(Client.UI.ResourcesInfo.weaponSlotsViewPrefab);
			transform = UnityEngine.Object.Instantiate(prefab);
			canvasGroup = transform.GetComponent<CanvasGroup>();

			primarySlotTransform = transform.FindChildComponent<RectTransform>("PrimaryWeaponButton");
			primarySlotButton = primarySlotTransform.GetComponent<Button>();
			ammoLabelPrimary = primarySlotTransform.FindChildComponent<ITextMeshProUGUIAdapter>("Epic_Weapon_equip/Rectangle_glow_v1/Title/AmmoLabel");
			reloadLabelPrimary = primarySlotTransform.Find("Epic_Weapon_equip/Rectangle_glow_v1/Title/ReloadLabel").gameObject;
			primarySlotImage = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/WeaponImage");
			primarySlotSelectImage = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/SelectedImage");
			primaryTitleImage = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Title/TitleMask/TitleBack");
			primaryTitleFakeImage = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Title");

			primaryButtonEquipAnimator = primarySlotTransform.FindChildComponent<Animator>("Epic_Weapon_equip");
			primaryButtonAnimationImage = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Image");
			primaryButtonAnimationImage2 = primarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v2");
			primaryButtonAnimationMask = primarySlotTransform.FindChildComponent<RectTransform>("Epic_Weapon_equip/Rectangle_glow_v1");
			primaryButtonParticles = primarySlotTransform.GetComponentsInChildren<ParticleSystem>();

			leftButtonX = primarySlotTransform.anchoredPosition.x;

			// Both slot buttons start hidden; Update or SetVisible shows a button once it holds a
			// non-melee weapon.
			primarySlotTransform.gameObject.SetActive(false);
			primarySlotDisabledIcon = transform.Find("PrimaryWeaponDisabledIcon").gameObject;
			secondarySlotDisabledIcon = transform.Find("SecondaryWeaponDisabledIcon").gameObject;

			secondarySlotTransform = transform.FindChildComponent<RectTransform>("SecondaryWeaponButton");
			secondarySlotButton = secondarySlotTransform.GetComponent<Button>();
			ammoLabelSecondary = secondarySlotTransform.FindChildComponent<ITextMeshProUGUIAdapter>("Epic_Weapon_equip/Rectangle_glow_v1/Title/AmmoLabel");
			reloadLabelSecondary = secondarySlotTransform.Find("Epic_Weapon_equip/Rectangle_glow_v1/Title/ReloadLabel").gameObject;
			secondarySlotImage = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/WeaponImage");
			secondarySlotSelectImage = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/SelectedImage");
			secondaryTitleImage = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Title/TitleMask/TitleBack");
			secondaryTitleFakeImage = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Title");

			secondaryButtonEquipAnimator = secondarySlotTransform.FindChildComponent<Animator>("Epic_Weapon_equip");
			secondaryButtonAnimationImage = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v1/Image");
			secondaryButtonAnimationImage2 = secondarySlotTransform.FindChildComponent<Image>("Epic_Weapon_equip/Rectangle_glow_v2");
			secondaryButtonAnimationMask = secondarySlotTransform.FindChildComponent<RectTransform>("Epic_Weapon_equip/Rectangle_glow_v1");
			secondaryButtonParticles = secondarySlotTransform.GetComponentsInChildren<ParticleSystem>();

			rightButtonX = secondarySlotTransform.anchoredPosition.x;

			secondarySlotTransform.gameObject.SetActive(false);

			reloadProgressObj = transform.Find("ReloadingAnim").gameObject;

			// The shoot-button image lives on the game canvas, not in this prefab; its parent's
			// Image is taken as the frame.
			shootButtonWeaponImage = gameCanvas.transform.FindChildComponent<Image>("Joysticks/Look/End/WeaponImage");
			shootButtonWeaponImageFrame = shootButtonWeaponImage.transform.parent.GetComponent<Image>();

			reloadProgressTransformDynamic = transform.Find("ProgressObj");
			// The reload bar is placed on the canvas by a tracker that follows a world target
			// through the main camera. The target is assigned only while a reload is running.
			reloadingBarObjTracker = new ObjectTrackerForUI(gameCanvas, Camera.main);
			reloadingBarObjTracker.SetUITarget((RectTransform)reloadProgressTransformDynamic);
			reloadingBarObjTracker.Offset = new Vector2(0, -10);

			reloadImageDynamic = reloadProgressTransformDynamic.FindChildComponent<Image>("ReloadingImageBg/ReloadingImageFill");

			swapPrimaryWeaponButtonObject = transform.Find("SwapPrimaryWeaponButton").gameObject;
			// The swap buttons choose which slot a pickup replaces: the left one passes
			// isPrimaryOnLeft, the right one its negation, and each records 0 or 1 on the pickup
			// view.
			swapPrimaryWeaponButtonObject.GetComponent<Button>().onClick.AddListener(
				() =>
				{
					hud.gameManager.LootManager.SetPickupSlot(hud.gameManager.AvatarManager.LocalAvatar.character.isPrimaryOnLeft);
					hud.pickUpView.swapWeponState = 0;
				}
			);

			swapSecondaryWeaponButtonObject = transform.Find("SwapSecondaryWeaponButton").gameObject;
			swapSecondaryWeaponButtonObject.GetComponent<Button>().onClick.AddListener(
				() =>
				{
					hud.gameManager.LootManager.SetPickupSlot(!hud.gameManager.AvatarManager.LocalAvatar.character.isPrimaryOnLeft);
					hud.pickUpView.swapWeponState = 1;
				}
			);

			// A slot click either selects that slot or, if it is already selected, reloads; see
			// SetCurrentSlot.
			primarySlotButton.onClick.AddListener(() => { SetCurrentSlot(true); });
			secondarySlotButton.onClick.AddListener(() => { SetCurrentSlot(false); });

			swapPrimaryWeaponButtonObject.SetActive(false);
			swapSecondaryWeaponButtonObject.SetActive(false);

			// Draws the initial knife image on both slot buttons.
			UpdateItemImage(primaryItemId, primarySlotButton, primarySlotImage, primaryTitleImage);
			UpdateItemImage(secondaryItemId, secondarySlotButton, secondarySlotImage, secondaryTitleImage);
		}

		public void Update(AvatarController localAvatar)
		{
			if (localAvatar == null)
			{
				return;
			}

			// Deferred switch: SetCurrentSlot receives the opposite of isPrimaryOnLeft, so its
			// equality test fails and it calls SwitchWeapon (given a local avatar). The rest of
			// this frame is skipped.
			if (requiredSetCurrentSlot)
			{
				requiredSetCurrentSlot = false;
				SetCurrentSlot(!localAvatar.character.isPrimaryOnLeft);
				return;
			}

			swapPrimaryWeaponButtonObject.SetActive(hud.pickUpView.CanSwapWeapon);
			swapSecondaryWeaponButtonObject.SetActive(hud.pickUpView.CanSwapWeapon);

			UpdatePrimaryWeaponState(localAvatar);

			var meleeWeaponItemId = localAvatar.Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);
			var primaryWeaponItemId = localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
			var secondaryWeaponItemId = localAvatar.Equipment.PeekItem(EquipmentSlotType.SecondaryWeapon);

			// An empty weapon slot (-1) is replaced by the melee id, so from here on the melee id
			// stands for an empty slot.
			if (primaryWeaponItemId == -1) primaryWeaponItemId = meleeWeaponItemId;
			if (secondaryWeaponItemId == -1) secondaryWeaponItemId = meleeWeaponItemId;

			// The shoot button always shows the PrimaryWeapon equipment item and is redrawn every
			// frame.
			UpdateItemImage(primaryWeaponItemId, null, shootButtonWeaponImage);

			// The equipment primary goes to the left button when isPrimaryOnLeft is true, and to
			// the right otherwise; the button holding it is the one highlighted below. E.g. with
			// isPrimaryOnLeft false, primary 7 and secondary 3, the left button shows 3, and the
			// right shows 7 and is highlighted.
			int leftWeaponItemId = localAvatar.character.isPrimaryOnLeft ? primaryWeaponItemId : secondaryWeaponItemId;
			int rightWeaponItemId = !localAvatar.character.isPrimaryOnLeft ? primaryWeaponItemId : secondaryWeaponItemId;

			// Runs only when the item differs from the cached id. A melee item hides the button
			// and shows the disabled icon instead; both are gated by visible.
			if (primaryItemId != leftWeaponItemId)
			{
				primarySlotTransform.gameObject.SetActive(visible && leftWeaponItemId != meleeWeaponItemId);
				primarySlotDisabledIcon.SetActive(visible && leftWeaponItemId == meleeWeaponItemId);

				int type1 = Settings.Instance.itemSettings.Items[leftWeaponItemId].baseItem;
				int type2 = Settings.Instance.itemSettings.Items[primaryItemId].baseItem;

				// An equip animation plays only for a real weapon. Trigger go1 fires when the new
				// and old items share a baseItem, and go otherwise; each first collapses a
				// different rect to zero size.
				if (leftWeaponItemId != meleeWeaponItemId)
				{
					if (type1 == type2)
					{
						primaryButtonEquipAnimator.SetTrigger("go1");
						primaryTitleImage.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 0);
					}
					else
					{
						primaryButtonEquipAnimator.SetTrigger("go");
						primaryButtonAnimationMask.sizeDelta = new Vector2(0, 0);
					}
				}

				// Redraws with the new rarity colours. The fake title keeps the previous title
				// colour, because it is copied before titleImage is recoloured.
				UpdateItemImage(leftWeaponItemId, primarySlotButton, primarySlotImage, primaryTitleImage, primaryTitleFakeImage, primaryButtonParticles, primaryButtonAnimationImage, primaryButtonAnimationImage2);

				primaryItemId = leftWeaponItemId;

				// If the selected left side has just become empty while the right side still holds
				// a weapon, the switch is deferred to the next Update.
				if (localAvatar.character.isPrimaryOnLeft && leftWeaponItemId == meleeWeaponItemId && rightWeaponItemId != meleeWeaponItemId)
				{
					requiredSetCurrentSlot = true;
				}
			}

			// Mirrors the left-side block for the right button; here the deferred switch fires
			// when the right side was the selected one.
			if (secondaryItemId != rightWeaponItemId)
			{
				secondarySlotTransform.gameObject.SetActive(visible && rightWeaponItemId != meleeWeaponItemId);
				secondarySlotDisabledIcon.SetActive(visible && rightWeaponItemId == meleeWeaponItemId);

				int type1 = Settings.Instance.itemSettings.Items[rightWeaponItemId].baseItem;
				int type2 = Settings.Instance.itemSettings.Items[secondaryItemId].baseItem;

				if (rightWeaponItemId != meleeWeaponItemId)
				{
					if (type1 == type2)
					{
						secondaryButtonEquipAnimator.SetTrigger("go1");
						secondaryTitleImage.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 0);
					}
					else
					{
						secondaryButtonEquipAnimator.SetTrigger("go");
						secondaryButtonAnimationMask.sizeDelta = new Vector2(0, 0);
					}
				}

				UpdateItemImage(rightWeaponItemId, secondarySlotButton, secondarySlotImage, secondaryTitleImage, secondaryTitleFakeImage, secondaryButtonParticles, secondaryButtonAnimationImage, secondaryButtonAnimationImage2);

				secondaryItemId = rightWeaponItemId;


				if (!localAvatar.character.isPrimaryOnLeft && rightWeaponItemId == meleeWeaponItemId && leftWeaponItemId != meleeWeaponItemId)
				{
					requiredSetCurrentSlot = true;
				}
			}

			// Per-frame refresh for a left button that holds a weapon: show it, update the ammo
			// text, and when it is selected highlight it and draw its ammo in white, otherwise in
			// gray.
			if (primaryItemId != meleeWeaponItemId)
			{
				primarySlotTransform.gameObject.SetActive(visible);
				primarySlotDisabledIcon.SetActive(false);
				UpdateWeaponButton(leftWeaponItemId != meleeWeaponItemId ? leftWeaponItemId : -1, localAvatar.character.isPrimaryOnLeft, localAvatar, primarySlotTransform, ammoLabelPrimary, reloadLabelPrimary);
				primarySlotSelectImage.enabled = localAvatar.character.isPrimaryOnLeft;
				ammoLabelPrimary.Color = localAvatar.character.isPrimaryOnLeft ? Color.white : Color.gray;
			}

			if (secondaryItemId != meleeWeaponItemId)
			{
				secondarySlotTransform.gameObject.SetActive(visible);
				secondarySlotDisabledIcon.SetActive(false);
				UpdateWeaponButton(rightWeaponItemId != meleeWeaponItemId ? rightWeaponItemId : -1, !localAvatar.character.isPrimaryOnLeft, localAvatar, secondarySlotTransform, ammoLabelSecondary, reloadLabelSecondary);
				secondarySlotSelectImage.enabled = !localAvatar.character.isPrimaryOnLeft;
				ammoLabelSecondary.Color = !localAvatar.character.isPrimaryOnLeft ? Color.white : Color.gray;
			}
		}

		/// <summary>
		/// For an id outside the item table, hides image and returns false. Otherwise it loads the
		/// sprite and applies rarity colours to whichever optional parts are passed. Only image is
		/// required, and animationImage2 is used whenever animationImage is given.
		/// </summary>
		bool UpdateItemImage(int itemId, Button button, Image image, Image titleImage = null, Image fakeTitleImage = null, ParticleSystem[] ps = null, Image animationImage = null, Image animationImage2 = null)
		{
			var itemsInfo = Settings.Instance.itemSettings.Items;
			if (itemId < 0 || itemId > itemsInfo.Length - 1)
			{
				if (image.enabled)
				{
					image.enabled = false;
				}
				return false;
			}
			if (!image.enabled)
			{
				image.enabled = true;
			}

			ItemData itemData = Settings.Instance.itemSettings.Items[itemId].data;
			var resourceName = itemData.name;
			// The sprite name is the item name cut at its first underscore, e.g. "rifle_gold"
			// becomes "rifle". A name with no underscore, or one starting with '_', is kept whole.
			var suffixIndex = resourceName.IndexOf('_');
			if (suffixIndex > 0)
			{
				resourceName = resourceName.Substring(0, suffixIndex);
			}

			image.sprite = ItemsSpritesLoader.DownloadSprite(resourceName, itemData.slot);
			image.preserveAspect = true;

			var c = RarityColor.Get(itemData.rarity);

			image.color = RarityColor.GetForWeaponImage(itemData.rarity);

			if (fakeTitleImage != null)
			{
				fakeTitleImage.color = titleImage.color;
			}

			if (titleImage != null)
			{
				titleImage.color = c;
			}

			if (animationImage != null)
			{
				// Both animation images get the rarity colour with alpha set to zero.
				var c2 = (Color32)c;
				c2.a = 0;
				animationImage.color = c2;
				animationImage2.color = c2;
			}

			if (ps != null)
			{
				foreach (var p in ps)
				{
					var m = p.main;
					m.startColor = new ParticleSystem.MinMaxGradient(c);
				}
			}

			return true;
		}

		/// <summary>
		/// Writes "inClip/reserve" to the label, and shows the reload label only on the selected
		/// slot when the clip is not full and spare clips remain. An itemId of -1 clears both.
		/// </summary>
		void UpdateWeaponButton(int itemId, bool isCurrent, AvatarController localAvatar, RectTransform rectTransform, ITextMeshProUGUIAdapter ammoLabel, GameObject reloadLabel)
		{
			if (!isCurrent)
			{
				reloadLabel.SetActive(false);
			}
			else
			{
				// canReload is reset only for the selected slot and recomputed below, so a call
				// for the other slot leaves it alone.
				canReload = false;
			}

			if (itemId < 0)
			{
				reloadLabel.SetActive(false);
				ammoLabel.Text = "";
				return;
			}

			var itemType = Settings.Instance.itemSettings.Items[itemId].baseItem;

			// The inventory count minus one is taken as spare clips, and the reserve is that times
			// the clip size. E.g. inventory 3, clip size 30 and 12 in the clip give "12/60".
			var totalAmmo = localAvatar.Inventory.ContainsKey(itemType) ? localAvatar.Inventory[itemType] - 1 : 0;
			var ammoPerClip = 0;

			var itemData = Settings.Instance.itemSettings.Items[itemId].data;
			for (int i = 0; i < itemData.baseAttributeValues.Length; i++)
			{
				if (itemData.baseAttributeValues[i].attributeType == Game.Attributes.AttributeType.WeaponAmmoInClip)
				{
					ammoPerClip = (int)itemData.baseAttributeValues[i].value;
					break;
				}
			}

			// When there is no clip entry for this base item, the clip counts as full, so no
			// reload is offered.
			var ammoInClip = localAvatar.Clips.ContainsKey(itemType) ? localAvatar.Clips[itemType] : ammoPerClip;
			ammoLabel.Text = string.Format("{0}/{1}", ammoInClip.ToString(), (ammoPerClip * totalAmmo).ToString());

			if (isCurrent)
			{
				canReload = ammoInClip < ammoPerClip;
			}

			reloadLabel.SetActive(ammoInClip < ammoPerClip && totalAmmo > 0 && isCurrent);
		}

		void OnReloadButton()
		{
			if (OnReloadButtonClick != null)
			{
				OnReloadButtonClick();
			}
		}

		void SetCurrentSlot(bool primary)
		{
			var localAvatar = hud.gameManager.AvatarManager.LocalAvatar;
			if (localAvatar == null)
			{
				return;
			}

			// Clicking the already-selected slot reloads when canReload is set, and otherwise does
			// nothing; clicking the other slot switches weapon.
			if (localAvatar.character.isPrimaryOnLeft == primary)
			{
				if (canReload)
				{
					OnReloadButton();
				}
				return;
			}

			localAvatar.SwitchWeapon();
		}

		/// <summary>
		/// Shows the reload bar over the avatar's head and fills it while the weapon reloads. It is
		/// hidden in any state other than Foot or UsingConsumable, with no primary weapon, or
		/// during a melee hit.
		/// </summary>
		void UpdatePrimaryWeaponState(AvatarController localAvatar)
		{
			if (localAvatar.CurrentState != AvatarController.State.Foot
				&& localAvatar.CurrentState != AvatarController.State.UsingConsumable)
			{
				DisableReloading(false);
				return;
			}

			var primaryItem = localAvatar.Equipment.PeekItem(EquipmentSlotType.PrimaryWeapon);
			if (primaryItem < 0 || localAvatar.IsMeleeHit)
			{
				DisableReloading(false);
				return;
			}

			if (localAvatar.CurWeaponState == AvatarController.WeaponState.Reload)
			{
				reloadImageDynamic.fillAmount = localAvatar.WeaponStateProgress;
				// The tracker target is set once, when the bar turns on; the tracker is then
				// updated every frame to follow it.
				if (!reloadProgressObj.activeSelf)
				{
					reloadProgressObj.SetActive(true);
					reloadProgressTransformDynamic.gameObject.SetActive(true);

					reloadingBarObjTracker.Target = localAvatar.character.head;
				}
				reloadingBarObjTracker.Update();
			}
			else
			{
				reloadingBarObjTracker.Target = null;
				DisableReloading(true);
			}
		}

		void DisableReloading(bool showReloadButton)
		{
			reloadProgressObj.SetActive(false);
			reloadProgressTransformDynamic.gameObject.SetActive(false);
		}

		/// <summary>
		/// Applies visibility at once using the cached item ids; Update also reads visible each
		/// frame. Without a local avatar, only the flag is stored.
		/// </summary>
		internal void SetVisible(bool value)
		{
			visible = value;
			var avatar = hud.gameManager.AvatarManager.LocalAvatar;
			if (avatar == null)
			{
				return;
			}
			var meleeWeaponItemId = avatar.Equipment.PeekItem(EquipmentSlotType.MeleeWeapon);

			primarySlotTransform.gameObject.SetActive(visible && primaryItemId != meleeWeaponItemId);
			primarySlotDisabledIcon.SetActive(visible && primaryItemId == meleeWeaponItemId);

			secondarySlotTransform.gameObject.SetActive(visible && secondaryItemId != meleeWeaponItemId);
			secondarySlotDisabledIcon.SetActive(visible && secondaryItemId == meleeWeaponItemId);
		}
	}
}
