/*
 * Loads the Newsfeed prefab onto the main menu canvas and wires its filter and click callbacks to
 * the main menu manager. Update, driven by the owner, pushes the lobby's general newsfeed to the
 * view only when a different array arrives, and Refresh resends the cached one. The filter hides
 * news screens already seen and items flagged for characters already bought.
 */
namespace Client.MainMenu.UI {
    using Client;
    using Client.MonoBehaviours;
    using Client.Network;
    using UnityEngine;
    
    class NewsManager : MenuView {
        private readonly MainMenuManager mainMenuManager;
        private readonly Newsfeed newsfeed;
        private string[] cachedNewsfeed;

        internal NewsManager(MainMenuManager mainMenuManager) : base(mainMenuManager.canvasTransform, "Prefabs/UI/MainMenu/Newsfeed") {
            this.mainMenuManager = mainMenuManager;
            this.newsfeed = this.Transform.GetComponent<Newsfeed>();
            this.newsfeed.onFilterItem = this.OnFilter;
            this.newsfeed.onClick = this.OnClick;
        }

        private bool OnFilter(NewsItem item) {
            // Checks run in order. A news-screen item depends only on whether its screen was seen.
            // Otherwise, a bigGuyNotBought item passes while BigGuy is unbought. Any other item
            // passes unless it is flagged scoutNotBought and Scout is bought.
            if(item.clickAction == NewsItem.ClickAction.OpenNewsScreen) {
                return !mainMenuManager.GetNewsScreenSeen(item.associationTheme);
            } else if(item.bigGuyNotBought) {
                return !mainMenuManager.lobbyNetwork.LocalProfile.charactersInfo.GetCharacterInfo(Game.CharacterType.BigGuy).isBought;
            } else {
                return !item.scoutNotBought || !mainMenuManager.lobbyNetwork.LocalProfile.charactersInfo.GetCharacterInfo(Game.CharacterType.Scout).isBought;
            }
        }

        private void OnClick(NewsItem item) {
            // Click actions not listed here do nothing.
            switch(item.clickAction) {
                case NewsItem.ClickAction.OpenVkGroup:
                    VkApi.OpenGroup(165617396);
                    break;
                case NewsItem.ClickAction.PurchaseSilver:
                    mainMenuManager.ShowShop("Silver");
                    break;
                case NewsItem.ClickAction.PurchaseGold:
                    mainMenuManager.ShowShop("Gold");
                    break;
                case NewsItem.ClickAction.OpenNewsScreen:
                    mainMenuManager.OpenNewsScreen(item.associationTheme);
                    break;
            }
        }

        internal void Update() {
            string[] news = this.mainMenuManager.lobbyNetwork.GeneralNewsfeed;
            // This is a reference comparison: only a new array instance triggers SetItems, so an
            // array changed in place is not redisplayed until Refresh.
            if(news == cachedNewsfeed || news == null) {
                return;
            }

            this.cachedNewsfeed = news;
            this.newsfeed.SetItems(cachedNewsfeed);
        }

        internal void Refresh() {
            // A null or empty cache sends nothing to the view.
            if(this.cachedNewsfeed == null || this.cachedNewsfeed.Length == 0) {
                return;
            }
            this.newsfeed.SetItems(cachedNewsfeed);
        }
    }

}
