/*
 * Shop window that lists purchasable items in a horizontal scroll strip: store products from
 * googlePurchaseManager, and virtual goods (chests) fetched per category from lobbyNetwork and
 * cached in virtualGoods. Filling a category reuses pooled ProductItem entries and clones a hidden
 * template only when more are needed. It lays the entries out left to right and hides the other
 * pool. Clicking an item records its index and whether it is virtual. The buy button uses that
 * pair either to spend gold or silver through the lobby or to start a store purchase, and shows a
 * progress overlay until the callback returns.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Lobby;
using Client.Network.Lobby;
using Client.UI;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
	class Shop : MenuView
	{
		/// <summary>
		/// One pooled entry: UI references set once when it is cloned, plus the data of the product
		/// it currently shows. name is the lookup key for store products and code is the key for
		/// virtual goods.
		/// </summary>
		class ProductItem
		{
			public string name;
			public string code;
			public GameObject itemObject;
			public RectTransform rectTransform;
			public GameObject selectFrame;
			public ITextMeshProUGUIAdapter nameText;
			public ITextMeshProUGUIAdapter priceText;
			public DownloadableIcon image;
			public int costGold;
			public int costSilver;
		}

		/// <summary>
		/// Horizontal gap added after each item, in the content's layout units.
		/// </summary>
		private const float DistanceBetweenProducts = 25.0f;

		private readonly MainMenuManager mainMenuManager;

		private readonly RectTransform contentTransform;
		private readonly GameObject shopUnavailableTextObject;
		private readonly GameObject productTemplate;
		private readonly ITextMeshProUGUIAdapter descriptionText;
		private readonly ITextMeshProUGUIAdapter priceText;
		private readonly GameObject buyButtonObject;
		private readonly GameObject progressObject;

		/// <summary>
		/// Two separate pools. Entry i shows product i of the last fill, and each click handler
		/// captures that index.
		/// </summary>
		private readonly List<ProductItem> createdProductItems = new List<ProductItem>();
		private readonly List<ProductItem> createdVirtualProductItems = new List<ProductItem>();

		/// <summary>
		/// Category currently shown, or null before the first fill. It is used to skip refilling
		/// the same category and to find the select frame and product data.
		/// </summary>
		private string lastSelectedCategory;
		/// <summary>
		/// Set together with virtualGood by SelectProduct or SelectVirtualProduct. Read by the buy
		/// handler and VirtualPurchaseResult to pick the pool and entry.
		/// </summary>
		private int lastSelectedProductIndex;
		private bool virtualGood;

		private readonly Dictionary<string, GameObject> categoryButtonSelectFrames = new Dictionary<string, GameObject>();
		/// <summary>
		/// Virtual goods per category, cached after the first successful fetch.
		/// </summary>
		Dictionary<string, VirtualGood[]> virtualGoods = new Dictionary<string, VirtualGood[]> ();

		internal Shop(MainMenuManager mainMenuManager)
			: base(mainMenuManager.canvasTransform, "Prefabs/UI/MainMenu/Shop")
		{
			this.mainMenuManager = mainMenuManager;
			this.contentTransform = Transform.Find("FrameBody/Scroll View/Viewport/Content").GetComponent<RectTransform>();
			this.shopUnavailableTextObject = Transform.Find("FrameBody/ShopUnavailableText").gameObject;
			this.shopUnavailableTextObject.SetActive(false);

			this.productTemplate = contentTransform.Find("Product").gameObject;

			this.descriptionText = Transform.Find<ITextMeshProUGUIAdapter>("ProductDescription");
			this.priceText = Transform.Find<ITextMeshProUGUIAdapter>("ProductPrice");
			this.descriptionText.Text = "";
			this.priceText.Text = "";

			this.progressObject = Transform.Find("Progress").gameObject;
			this.buyButtonObject = Transform.Find("BuyButton").gameObject;
			// The progress overlay appears first. On the virtual path, a silver shortfall is
			// checked before a gold one. For example, a cost of 500 silver against a balance of
			// 300 calls ShowShop("Silver"), hides progress and returns without sending analytics.
			// After a request is issued, the analytics event goes out at once, without waiting for
			// the response.
			buyButtonObject.GetComponent<Button>().onClick.AddListener(() =>
			{
				progressObject.SetActive(true);
				var analytics = new Analytics.AnalyticsData("PurchaseInShop");
				if (virtualGood)
				{
					var gold = mainMenuManager.lobbyNetwork.LocalProfile.gold;
					var silver = mainMenuManager.lobbyNetwork.LocalProfile.silver;
					ProductItem product = createdVirtualProductItems[lastSelectedProductIndex];
					if (product.costSilver > silver) {
						mainMenuManager.ShowShop("Silver");
						progressObject.SetActive(false);
						return;
					} else if(product.costGold > gold){
						mainMenuManager.ShowShop("Gold");
						progressObject.SetActive(false);
						return;
					}
					mainMenuManager.lobbyNetwork.BuyVirtualGood(createdVirtualProductItems[lastSelectedProductIndex].code,
						r => {
							// An error only hides progress. A success hands the reward to
							// VirtualPurchaseResult, which hides progress itself.
							if (r.HasError) 
							{
								progressObject.SetActive(false);
							}else
							{
								VirtualPurchaseResult(r.rewardInfo);
							}
						});
					analytics.AddParam("name", createdVirtualProductItems[lastSelectedProductIndex].code);
				}
				else
				{
					mainMenuManager.googlePurchaseManager.BuyProduct(
						createdProductItems[lastSelectedProductIndex].name,
						PurchaseResult);
					analytics.AddParam("name",createdProductItems[lastSelectedProductIndex].name);
				}
				mainMenuManager.lobbyNetwork.SendAnalyticsEvent(analytics);

			});
			
			// These names key categoryButtonSelectFrames. Registering the same name twice would
			// throw from Dictionary.Add.
			InitCategoryButton("Gold", "GoldButton");
			InitCategoryButton("Silver", "SilverButton");
			InitVirtualCategoryButton("Chest","BoosterPacksButton");

		}

		/// <summary>
		/// Wires a head button to FillCategory and starts its select frame hidden.
		/// </summary>
		private void InitCategoryButton(string categoryName, string buttonName)
		{
			var button = Transform.Find("FrameHead/" + buttonName);
			var selectFrameObject = button.Find("SelectFrame").gameObject;
			button.GetComponent<Button>().onClick.AddListener(() => FillCategory(categoryName));
			selectFrameObject.SetActive(false);
			categoryButtonSelectFrames.Add(categoryName, selectFrameObject);
		}
		/// <summary>
		/// The click either fills from the cache or fetches the category's goods first. In the
		/// fetch case the list appears only when the callback stores the goods and fills.
		/// </summary>
		void InitVirtualCategoryButton(string categoryName, string buttonName)
		{
			var button = Transform.Find("FrameHead/" + buttonName);
			var selectFrameObject = button.Find("SelectFrame").gameObject;
			button.GetComponent<Button>().onClick.AddListener(() => 
				{
					if(virtualGoods.ContainsKey(categoryName))
					{
						FillVirtualCategory(categoryName);
					}else
					{
					    mainMenuManager.lobbyNetwork.GetVirtualGoods(categoryName, goods => {
							virtualGoods[categoryName] = goods;
							FillVirtualCategory(categoryName);
						});
					}
			});
			selectFrameObject.SetActive(false);
			categoryButtonSelectFrames.Add(categoryName, selectFrameObject);
		}
		/// <summary>
		/// When the category isn't cached yet, it requests the goods and returns. The callback
		/// stores them and calls this method again, which then takes the cached path.
		/// </summary>
		internal void FillVirtualCategory(string name){
			if(!virtualGoods.ContainsKey(name)){
				mainMenuManager.lobbyNetwork.GetVirtualGoods(name, goods => {
					virtualGoods[name] = goods;
					FillVirtualCategory(name);
				});
				return;
			}
			// Re-clicking the current category keeps the current list and selection.
			if (lastSelectedCategory == name)
				return;

			shopUnavailableTextObject.SetActive(false);
			if (lastSelectedCategory != null)
				categoryButtonSelectFrames[lastSelectedCategory].SetActive(false);
			lastSelectedCategory = name;
			categoryButtonSelectFrames[lastSelectedCategory].SetActive(true);

			VirtualGood[] products = virtualGoods[name];

			productTemplate.SetActive(true);
			// Reuses existing pool entries by index and clones the template only past the pool's
			// current size.
			for (int i = 0; i < products.Length; i++)
			{
				ProductItem item;
				if (i < createdVirtualProductItems.Count)
				{
					item = createdVirtualProductItems[i];
				}
				else
				{
					GameObject itemInstance = Object.Instantiate(productTemplate, productTemplate.transform.parent, false);
					item = new ProductItem
					{
						itemObject = itemInstance,
						rectTransform = itemInstance.GetComponent<RectTransform>(),
						selectFrame = itemInstance.transform.Find("Body/SelectFrame").gameObject,
						nameText = itemInstance.transform.Find<ITextMeshProUGUIAdapter>("Body/Head/Name"),
						image = itemInstance.transform.Find<DownloadableIcon>("Body/ImageFill/Image"),
						priceText = itemInstance.transform.Find<ITextMeshProUGUIAdapter>("Price/Text")
					};
					// Copies the loop variable, so each listener keeps its own index instead of
					// the final value of i.
					int index = i;
					itemInstance.GetComponent<Button>().onClick.AddListener(() => SelectVirtualProduct(index));
					createdVirtualProductItems.Add(item);
				}
				item.itemObject.SetActive(true);
				item.selectFrame.SetActive(false);
				// Places item i at i·(width + 25) + width/2. Example: with width 200, item 0 sits
				// at 100 and item 1 at 325.
				item.rectTransform.anchoredPosition = new Vector2(
					i * item.rectTransform.sizeDelta.x + item.rectTransform.sizeDelta.x / 2 +
					DistanceBetweenProducts * i, 0);

				VirtualGood product = products[i];
				item.name = product.name;
				item.code = product.code;
				item.itemObject.name = product.name;
				item.nameText.Text = LocalizationManager.GetLocalizedValue("chest_"+product.name);
				item.image.DownloadIcon("Sprites/LootBoxes/" + product.name);
				// Shows the silver price when it is positive, otherwise the gold price. Only the
				// matching cost field is written.
				if (product.costSilver > 0) {
					item.priceText.Text = product.costSilver + " " + LocalizationManager.GetLocalizedValue("currencyNameSilver");
					item.costSilver = product.costSilver;
				}else{
					item.priceText.Text = product.costGold + " " + LocalizationManager.GetLocalizedValue("currencyNameGold");
					item.costGold = product.costGold;
				}
			}
			// Content width is n·(template width + 25). Example: 3 items of width 200 give 675.
			contentTransform.GetComponent<RectTransform>().sizeDelta = new Vector2(products.Length * productTemplate.GetComponent<RectTransform>().sizeDelta.x + products.Length * DistanceBetweenProducts,
				contentTransform.sizeDelta.y);

			// Hides pooled entries beyond this category's count, and then the whole store pool.
			for (int i = products.Length; i < createdVirtualProductItems.Count; i++)
				createdVirtualProductItems[i].itemObject.SetActive(false);

			for (int i = 0; i < createdProductItems.Count; i++)
				createdProductItems[i].itemObject.SetActive(false);

			// The template is active only during the fill, so it never shows up as a product
			// itself.
			productTemplate.SetActive(false);
			// Clears the selection display. The buy button stays hidden until a product is clicked
			// again.
			buyButtonObject.SetActive(false);
			descriptionText.Text = "";
			priceText.Text = "";
		}
		/// <summary>
		/// Store-product counterpart of FillVirtualCategory. The fill, layout and pooling steps are
		/// the same.
		/// </summary>
		internal void FillCategory(string name)
		{
			name = "Silver";
			if (lastSelectedCategory == name)
				return;

			if (lastSelectedCategory != null)
				categoryButtonSelectFrames[lastSelectedCategory].SetActive(false);
			lastSelectedCategory = name;
			categoryButtonSelectFrames[lastSelectedCategory].SetActive(true);

			// When the purchase manager isn't initialized, an empty array is used and the
			// unavailable text is shown, so the strip ends up empty.
			var products = mainMenuManager.googlePurchaseManager.IsInitialized
				? mainMenuManager.googlePurchaseManager.categories[name]
				: new GooglePurchaseManager.GoogleProduct[0];

			shopUnavailableTextObject.SetActive(!mainMenuManager.googlePurchaseManager.IsInitialized);

			productTemplate.SetActive(true);
			for (int i = 0; i < products.Length; i++)
			{
				ProductItem item;
				if (i < createdProductItems.Count)
				{
					item = createdProductItems[i];
				}
				else
				{
					GameObject itemInstance = Object.Instantiate(productTemplate, productTemplate.transform.parent, false);
					item = new ProductItem
					{
						itemObject = itemInstance,
						rectTransform = itemInstance.GetComponent<RectTransform>(),
						selectFrame = itemInstance.transform.Find("Body/SelectFrame").gameObject,
                        nameText = itemInstance.transform.Find<ITextMeshProUGUIAdapter>("Body/Head/Name"),
						image = itemInstance.transform.Find<DownloadableIcon>("Body/ImageFill/Image"),
						priceText=itemInstance.transform.Find<ITextMeshProUGUIAdapter>("Price/Text")
					};
					int index = i;
					itemInstance.GetComponent<Button>().onClick.AddListener(() => SelectProduct(index));
					createdProductItems.Add(item);
				}
				item.itemObject.SetActive(true);
				item.selectFrame.SetActive(false);
				item.rectTransform.anchoredPosition = new Vector2(
					i * item.rectTransform.sizeDelta.x + item.rectTransform.sizeDelta.x / 2 +
					DistanceBetweenProducts * i, 0);

				var product = products[i];
				item.name = product.name;
				item.itemObject.name = product.name;

				// Cuts the store title at its first "(". Example: "100 Gold (Game)" becomes "100
				// Gold ".
				var name2 = product.product.metadata.localizedTitle;
				int parenthesisIndex = name2.IndexOf("(", System.StringComparison.OrdinalIgnoreCase);

				if (parenthesisIndex != -1)
					name2 = name2.Remove(parenthesisIndex);

				item.nameText.Text = name2;
				// The icon path is built from the category and the product name.
				item.image.DownloadIcon("UI/MainMenu/Shop/" + name + "/" + product.name);
				item.priceText.Text = product.product.metadata.localizedPrice + " " + product.product.metadata.isoCurrencyCode;
			}
			contentTransform.GetComponent<RectTransform>().sizeDelta = new Vector2(products.Length * productTemplate.GetComponent<RectTransform>().sizeDelta.x + products.Length * DistanceBetweenProducts,
				contentTransform.sizeDelta.y);

			for (int i = products.Length; i < createdProductItems.Count; i++)
				createdProductItems[i].itemObject.SetActive(false);

			for (int i = 0; i < createdVirtualProductItems.Count; i++)
				createdVirtualProductItems[i].itemObject.SetActive(false);

			productTemplate.SetActive(false);
			buyButtonObject.SetActive(false);
			descriptionText.Text = "";
			priceText.Text = "";
		}
		/// <summary>
		/// Clears the select frames in both pools, so only one item appears selected across
		/// categories. The product data is found by code in the cached goods. First throws if no
		/// code matches.
		/// </summary>
		private void SelectVirtualProduct(int index){
			foreach (ProductItem productItem in createdProductItems)
				productItem.selectFrame.SetActive(false);
			
			foreach (ProductItem productItem in createdVirtualProductItems)
				productItem.selectFrame.SetActive(false);
			
			virtualGood = true;
			lastSelectedProductIndex = index;
			ProductItem selectedProduct = createdVirtualProductItems[index];
			selectedProduct.selectFrame.SetActive(true);
			VirtualGood product = virtualGoods[lastSelectedCategory].First(p=>p.code == selectedProduct.code);
			// The description key is built from the product code, and the price line uses the same
			// silver-or-gold rule as the list.
			descriptionText.Text = LocalizationManager.GetLocalizedValue("chestDescr_"+product.code);
			if (product.costSilver > 0) {
				priceText.Text = product.costSilver + " " + LocalizationManager.GetLocalizedValue("currencyNameSilver");
			}else{
				priceText.Text = product.costGold + " " + LocalizationManager.GetLocalizedValue("currencyNameGold");
			}
			buyButtonObject.SetActive(true);
		}
		/// <summary>
		/// Store counterpart of SelectVirtualProduct. It looks up the product by name in the
		/// current category and shows the store's localized description and price.
		/// </summary>
		private void SelectProduct(int index)
		{
			foreach (ProductItem productItem in createdProductItems)
				productItem.selectFrame.SetActive(false);
			
			foreach (ProductItem productItem in createdVirtualProductItems)
				productItem.selectFrame.SetActive(false);

			virtualGood = false;
			lastSelectedProductIndex = index;
			ProductItem selectedProduct = createdProductItems[index];
			selectedProduct.selectFrame.SetActive(true);
			var product = mainMenuManager.googlePurchaseManager.categories[lastSelectedCategory].First(p => p.name == selectedProduct.name).product.metadata;
			descriptionText.Text = product.localizedDescription;
			priceText.Text = product.localizedPrice + " " + product.isoCurrencyCode;
			
			buyButtonObject.SetActive(true);
		}
		/// <summary>
		/// Runs only on a successful response. A null reward just hides progress. A reward is shown
		/// as a bought chest built from the selected entry's name, with crackingTime −1.
		/// </summary>
		void VirtualPurchaseResult(RewardInfo rewardInfo){
			if (rewardInfo != null) {
				var product = createdVirtualProductItems[lastSelectedProductIndex];
				ChestInfo chest = new ChestInfo {name=product.name, crackingTime = -1, reward = rewardInfo};
				mainMenuManager.ShowBoughtChest(chest);
			}
			progressObject.SetActive (false);
		}
		/// <summary>
		/// Only hides the overlay. The success flag isn't used here.
		/// </summary>
		private void PurchaseResult(bool success)
		{
			progressObject.SetActive(false);
		}

		/// <summary>
		/// FillCategory returns early when its category is already the current one, so reopening
		/// the shop keeps the existing list.
		/// </summary>
		public override void Show()
		{
			base.Show();
			FillCategory("Gold");
		}

		internal void Update()
		{

		}
	}
}
