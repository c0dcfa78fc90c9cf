/*
 * Lets the player pick a character and a category, browse that pair's customization items in cells
 * cloned from a template, and equip or buy the selected item. The character and category buttons
 * are wired for every value of their enums. Choosing either one refills the item list and resets
 * the selection to the equipped item. Refresh redraws every cell, the skin info and the action
 * buttons from the current selection, the equipped name and the profile level. Update polls the
 * version numbers of the two infos and refreshes only when one of them changes. The owner learns
 * of clicks through the events and reads the selection through the getters.
 */
using System;
using System.Collections.Generic;
using Client.Game;
using Client.Lobby;
using Client.Lobby.CharCustomization;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI.CharacterCustomization
{
    /// <summary>
    /// Choosing a character and equipping or buying its customization items
    /// </summary>
    internal class CustomizationWindow : MenuView
    {
        private class ItemCell
        {
            public GameObject gameObject;
            public Image icon;
            public GameObject selectFrame;
            public GameObject equippedMark;
            public GameObject lockedMark;
            public ITextMeshProUGUIAdapter priceLabel;
        }

        private readonly VirtualGoodsInfo vGoodsInfo;
        private readonly CharactersCustomizationInfo customizationInfo;

        private readonly Dictionary<CharacterType, GameObject> characterSelectFrames = new Dictionary<CharacterType, GameObject>();
        private readonly Dictionary<ItemType, GameObject> categorySelectFrames = new Dictionary<ItemType, GameObject>();
        private readonly RectTransform itemsContent;
        private readonly GameObject itemTemplate;
        private readonly List<ItemCell> itemCells = new List<ItemCell>();
        private readonly SkinInfo skinInfo;
        private readonly GameObject equipButtonObject;
        private readonly ITextMeshProUGUIAdapter priceLabel;
        private readonly GameObject gotoLevelRewardButtonObject;
        private readonly ITextMeshProUGUIAdapter requiredLevelLabel;

        /// <summary>
        /// choosedCharacter changes only through SetChoosedCharacter, while selectedCharacter
        /// follows every character button.
        /// </summary>
        private CharacterType choosedCharacter;
        private CharacterType selectedCharacter;
        private ItemType selectedCategory = ItemType.Skin;
        private ItemData selectedItem;
        /// <summary>
        /// The item count for the current character and category. itemCells can hold more cells
        /// than this, and the extra ones are hidden.
        /// </summary>
        private int itemsCount;
        private int profileLevel;
        /// <summary>
        /// Versions seen at the last refresh, which Update compares against the current ones.
        /// </summary>
        private int lastVGoodsVersion = -1;
        private int lastCustomizationVersion = -1;

        public event Action OnEquipClick;
        public event Action<string> OnSkinSelected;
        public event Action<int> OnGotoLevelRewardClick;

        public CustomizationWindow(Transform parent, VirtualGoodsInfo vGoodsInfo, CharactersCustomizationInfo customizationInfo)
            : base(parent, "Prefabs/UI/MainMenu/CustomizationWindow")
        {
            this.vGoodsInfo = vGoodsInfo;
            this.customizationInfo = customizationInfo;

            // Each enum value needs a button of the same name under Characters, and that button
            // needs a SelectFrame child. If either is missing, the null result is dereferenced.
            foreach (CharacterType characterType in Enum.GetValues(typeof(CharacterType)))
            {
                var type = characterType;
                var button = Transform.Find("Characters/" + characterType);
                button.GetComponent<Button>().onClick.AddListener(() => SelectCharacter(type));
                characterSelectFrames.Add(characterType, button.Find("SelectFrame").gameObject);
            }

            foreach (ItemType itemType in Enum.GetValues(typeof(ItemType)))
            {
                var category = itemType;
                var button = Transform.Find("Categories/" + itemType);
                button.GetComponent<Button>().onClick.AddListener(() => SelectCategory(category));
                categorySelectFrames.Add(itemType, button.Find("SelectFrame").gameObject);
            }

            itemsContent = Transform.FindChildComponent<RectTransform>("Items/Viewport/Content");
            itemTemplate = itemsContent.Find("Item").gameObject;
            itemTemplate.SetActive(false);

            skinInfo = Transform.FindChildComponent<SkinInfo>("SkinInfo");

            equipButtonObject = Transform.Find("EquipButton").gameObject;
            equipButtonObject.GetComponent<Button>().onClick.AddListener(() => OnEquipClick?.Invoke());
            priceLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("EquipButton/PriceText");

            gotoLevelRewardButtonObject = Transform.Find("GotoLevelRewardButton").gameObject;
            gotoLevelRewardButtonObject.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The listener reads selectedItem when clicked, so it reports the required level
                // of whatever is selected at that moment.
                if (selectedItem != null)
                {
                    OnGotoLevelRewardClick?.Invoke(selectedItem.requiredLevel);
                }
            });
            requiredLevelLabel = Transform.FindChildComponent<ITextMeshProUGUIAdapter>("GotoLevelRewardButton/LevelText");
        }

        public CharacterType GetChoosedCharacter()
        {
            return choosedCharacter;
        }

        public void SetChoosedCharacter(CharacterType characterType)
        {
            choosedCharacter = characterType;
            // Selecting the character also refills the item list for it.
            SelectCharacter(characterType);
        }

        public CharacterType GetSelectedCharacter()
        {
            return selectedCharacter;
        }

        public ItemData GetSelectedItem()
        {
            return selectedItem;
        }

        public void SetProfileLevel(int level)
        {
            profileLevel = level;
            Refresh();
        }

        public void Update()
        {
            // Skips the redraw while neither version has changed since the last refresh.
            if (vGoodsInfo.Version == lastVGoodsVersion && customizationInfo.Version == lastCustomizationVersion)
            {
                return;
            }

            lastVGoodsVersion = vGoodsInfo.Version;
            lastCustomizationVersion = customizationInfo.Version;
            Refresh();
        }

        private void SelectCharacter(CharacterType characterType)
        {
            selectedCharacter = characterType;
            foreach (var pair in characterSelectFrames)
            {
                pair.Value.SetActive(pair.Key == characterType);
            }

            FillItems();
        }

        private void SelectCategory(ItemType category)
        {
            selectedCategory = category;
            FillItems();
        }

        private void SelectItem(int index)
        {
            selectedItem = CustomizationItemsInfo.GetItem(selectedCharacter, selectedCategory, index);
            // Refresh runs before OnSkinSelected, so the window already shows the new selection
            // when listeners react.
            Refresh();
            if (selectedItem != null && selectedItem.type == ItemType.Skin)
            {
                OnSkinSelected?.Invoke(selectedItem.name);
            }
        }

        private void FillItems()
        {
            foreach (var pair in categorySelectFrames)
            {
                pair.Value.SetActive(pair.Key == selectedCategory);
            }

            itemsCount = CustomizationItemsInfo.GetCount(selectedCharacter, selectedCategory);
            // Cells are only ever added, never removed. After switching to a pair with fewer
            // items, Refresh hides the surplus cells through the itemsCount check.
            while (itemCells.Count < itemsCount)
            {
                itemCells.Add(CreateItemCell(itemCells.Count));
            }

            // The selection resets to the item this character has equipped in this category,
            // looked up by name.
            var equippedName = customizationInfo.GetItem(selectedCharacter, selectedCategory).name;
            selectedItem = CustomizationItemsInfo.GetItem(selectedCharacter, selectedCategory, equippedName);
            Refresh();
        }

        private void Refresh()
        {
            var equippedName = customizationInfo.GetItem(selectedCharacter, selectedCategory).name;
            for (var i = 0; i < itemCells.Count; i++)
            {
                var cell = itemCells[i];
                // A cell at or beyond itemsCount gets no item and is hidden.
                var item = i < itemsCount ? CustomizationItemsInfo.GetItem(selectedCharacter, selectedCategory, i) : null;
                cell.gameObject.SetActive(item != null);
                if (item == null)
                {
                    continue;
                }

                cell.icon.sprite = item.sprite;
                cell.selectFrame.SetActive(item == selectedItem);
                cell.equippedMark.SetActive(item.name == equippedName);
                cell.lockedMark.SetActive(item.requiredLevel > profileLevel);
                // The price stays empty for default items and for items the profile already
                // possesses.
                cell.priceLabel.Text = IsOwned(item) ? string.Empty : GetCost(item).ToString();
            }

            var selectedSkin = selectedItem as SkinItemData;
            skinInfo.gameObject.SetActive(selectedSkin != null);
            if (selectedSkin != null)
            {
                skinInfo.SetSkinData(selectedSkin, selectedCharacter);
            }

            // With a required level of 5 and a profile level of 3, the item is locked: the equip
            // button hides and the level reward button shows "5". An unlocked item that is not
            // equipped shows the equip button, with a price when it is not owned.
            var locked = selectedItem != null && selectedItem.requiredLevel > profileLevel;
            equipButtonObject.SetActive(selectedItem != null && !locked && selectedItem.name != equippedName);
            priceLabel.Text = selectedItem != null && !IsOwned(selectedItem) ? GetCost(selectedItem).ToString() : string.Empty;
            gotoLevelRewardButtonObject.SetActive(locked);
            requiredLevelLabel.Text = locked ? selectedItem.requiredLevel.ToString() : string.Empty;
        }

        private ItemCell CreateItemCell(int index)
        {
            var cellObject = UnityEngine.Object.Instantiate(itemTemplate, itemsContent, false);
            var cellTransform = cellObject.transform;
            var cell = new ItemCell
            {
                gameObject = cellObject,
                icon = cellTransform.FindChildComponent<Image>("Icon"),
                selectFrame = cellTransform.Find("SelectFrame").gameObject,
                equippedMark = cellTransform.Find("EquippedMark").gameObject,
                lockedMark = cellTransform.Find("LockedMark").gameObject,
                priceLabel = cellTransform.FindChildComponent<ITextMeshProUGUIAdapter>("PriceText")
            };
            // The index is fixed per cell, so cell i always selects item i of the character and
            // category current at click time.
            cellObject.GetComponent<Button>().onClick.AddListener(() => SelectItem(index));
            return cell;
        }

        private bool IsOwned(ItemData item)
        {
            // Default items count as owned without any possession.
            return item.isDefault || vGoodsInfo.GetVirtualGoodInfo(item.name).possessionAmount > 0;
        }

        private int GetCost(ItemData item)
        {
            return vGoodsInfo.GetVirtualGoodInfo(item.name).softCurrencyCost;
        }
    }
}
