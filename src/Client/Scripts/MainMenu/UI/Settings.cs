/*
 * Builds and drives the main-menu settings window, whose controls can link the local lobby profile
 * to a VK account or, once linked, log out. A click on the link button disables every window
 * button and sends a link request, first starting a VK login if needed; the per-frame Update
 * finishes that login path after a short countdown. The request callback adds Vk to the profile's
 * linked accounts, re-logs in with returned credentials, or opens an account-choice window whose
 * buttons resend the request in another mode. UpdateItems redraws the link button text and linked
 * image when the profile's link state changes.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Network;
using Client.Network.Lobby;
using Client.Network.Profile;
using Client.Network.Responses.Lobby;
using Client.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Client.MainMenu.UI
{
    internal class Settings
    {
        /// <summary>
        /// Cached UI for one linkable account type; isLinkedOnLastUpdate lets UpdateItems touch the
        /// UI only when the linked state flips.
        /// </summary>
        private class LinkAccountItem
        {
            public bool               isLinkedOnLastUpdate;
            public Button             button;
            public ITextMeshProUGUIAdapter buttonText;
            public Image              linkedImage;
        }

        /// <summary>
        /// Only the Vk entry is ever added, in the constructor; Update indexes it directly by
        /// LinkedAccount.Vk.
        /// </summary>
        private readonly Dictionary<LinkedAccount, LinkAccountItem> items = new Dictionary<LinkedAccount, LinkAccountItem>();

        private readonly MainMenuManager mainMenuManager;

        private readonly GameObject settingsObject;

        public const int VkGamesGroup = 120730815;
        public const int VkAppGroup = 165617396;

        /// <summary>
        /// Frame countdown set to 2 when a VK login is started; Update checks the login result when
        /// it reaches zero.
        /// </summary>
        private byte waitVkLogin;

        private GameObject accountSelectWindow;

        /// <summary>
        /// Order matters: Update reads index 0 (the invite button) to tell whether a link request
        /// is pending before letting Escape close the window.
        /// </summary>
        private readonly Button[] otherButtons;

        /// <summary>
        /// While true, Update stops driving the VK button's interactable state, so a pending
        /// request keeps it off.
        /// </summary>
        private bool buttonsDisabled;

        internal Settings(MainMenuManager mainMenuManager)
        {
            this.mainMenuManager = mainMenuManager;

            // The prefab is parented to the menu canvas without keeping world position, so it
            // takes the canvas layout.
            settingsObject = Object.Instantiate(
                Resources.Load<GameObject>("Prefabs/UI/MainMenu/Settings"),
                mainMenuManager.canvasTransform,
                false);

            Transform window = settingsObject.transform.Find("Window");
            Button closeButton = window.Find<Button>("CloseButton");
            closeButton.onClick.AddListener(() => settingsObject.SetActive(false));

            Button vkGamesButton = window.Find<Button>("VkGamesButton");
            vkGamesButton.onClick.AddListener(() => VkApi.OpenGroup(VkGamesGroup));

            Button vkGroupButton = window.Find<Button>("VkGroupButton");
            vkGroupButton.onClick.AddListener(() => VkApi.OpenGroup(VkAppGroup));

            LinkAccountItem vkItem = new LinkAccountItem
                                     {
                                         button = window.Find<Button>("VkLinkButton"),
                                         buttonText = window.Find<ITextMeshProUGUIAdapter>("VkLinkButton/Text"),
                                         linkedImage = window.Find<Image>("VkLinkedImage")
                                     };

            otherButtons = new[]
                           {
                               window.Find<Button>("VkInviteButton"),
                               vkGamesButton, vkGroupButton, closeButton
                           };

            vkItem.button.onClick.AddListener(LinkVkAccountButtonClicked);
            items.Add(LinkedAccount.Vk, vkItem);

            // Starts hidden; the forced UpdateItems is needed because isLinkedOnLastUpdate
            // defaults to false, so an unlinked profile would otherwise never get its button text
            // set.
            settingsObject.SetActive(false);
            UpdateItems(true);
        }

        internal void Show()
        {
            settingsObject.SetActive(true);
            // Moving it to the last sibling draws it above the other canvas children.
            settingsObject.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Toggles by current state: an already linked profile is logged out of both VK and the
        /// lobby and the main menu reloads; otherwise a link attempt starts.
        /// </summary>
        private void LinkVkAccountButtonClicked()
        {
            if (mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts.Contains(LinkedAccount.Vk))
            {
                VkApi.Logout();
                mainMenuManager.lobbyNetwork.Logout();
                settingsObject.SetActive(false);
                Main.LoadMainMenu();
            }
            else
            {
                // Every button stays disabled until the request callback or the login countdown
                // re-enables them.
                DisableButtons();

                if (VkApi.IsLoggedIn())
                {
                    LinkVkAccount(LinkAccountMode.DontReplaceOther);
                }
                else
                {
                    // Update decrements this once per call, so the login result is read on the
                    // second Update after Login, not here.
                    waitVkLogin = 2;
                    VkApi.Login();
                }
            }
        }

        private void LinkVkAccount(LinkAccountMode linkAccountMode)
        {
            mainMenuManager.lobbyNetwork.LinkVkAccountRequest(
                VkApi.AccessToken,
                linkAccountMode,
                response =>
                {
                    // Any response closes a pending account-choice window, including the responses
                    // to its own ReplaceOther and UseOther requests.
                    if (accountSelectWindow != null)
                    {
                        Object.Destroy(accountSelectWindow);
                        accountSelectWindow = null;
                    }
                    
                    if (response.HasError)
                    {
                        Debug.LogError("VK Link request error: " + response.error);
                    }
                    else if (response.result == LinkAccountResponse.Result.LinkedToCurrentAccount ||
                             response.result == LinkAccountResponse.Result.AlreadyLinkedToCurrentAccount)
                    {
                        // Capacity is the current count plus one to leave room for Vk; the
                        // Contains check keeps Vk from being listed twice when it was already
                        // present.
                        List<LinkedAccount> linkedAccounts =
                            new List<LinkedAccount>(mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts.Length + 1);

                        linkedAccounts.AddRange(mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts);

                        if (!linkedAccounts.Contains(LinkedAccount.Vk))
                            linkedAccounts.Add(LinkedAccount.Vk);

                        mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts = linkedAccounts.ToArray();

                        // Only a fresh link takes the display name from the response and pushes
                        // the profile update; AlreadyLinkedToCurrentAccount just records the link
                        // locally.
                        if (response.result == LinkAccountResponse.Result.LinkedToCurrentAccount)
                        {
                            mainMenuManager.lobbyNetwork.LocalProfile.displayName = response.existsAccountName;
                            mainMenuManager.lobbyNetwork.UpdateProfile();
                        }
                    }
                    else if (response.result == LinkAccountResponse.Result.ReturnedOtherAccount)
                    {
                        List<LinkedAccount> newLinkedAccounts =
                            new List<LinkedAccount>(mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts.Length + 1);

                        newLinkedAccounts.AddRange(mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts);

                        if (!newLinkedAccounts.Contains(LinkedAccount.Vk))
                            newLinkedAccounts.Add(LinkedAccount.Vk);

                        mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts = newLinkedAccounts.ToArray();

                        // Switches the session to the account the server returned; this callback
                        // re-enables the buttons and updates the profile only if the login
                        // succeeded.
                        mainMenuManager.lobbyNetwork.Login(response.login, response.password, loginResponse =>
                        {
                            EnableButtons();

                            if (!loginResponse.HasError)
                                mainMenuManager.lobbyNetwork.UpdateProfile();
                        });
                    }
                    else
                    {
                        // Any other result leaves the buttons disabled and hands the choice to the
                        // user; the early return skips EnableButtons until a follow-up request
                        // answers.
                        CreateAccountSelectWindow(response.existsAccountName);
                        return;
                    }

                    EnableButtons();
                });
        }

        /// <summary>
        /// The label shows the other account's name through a localized format string; each choice
        /// disables both buttons so only one follow-up request is sent.
        /// </summary>
        private void CreateAccountSelectWindow(string otherAccountName)
        {
            accountSelectWindow = Object.Instantiate(
                Resources.Load<GameObject>("Prefabs/UI/MainMenu/AccountSelectWindow"),
                mainMenuManager.canvasTransform,
                false);

            Button useMineButton = accountSelectWindow.transform.Find<Button>("UseMineButton");
            GameObject useOtherObj = accountSelectWindow.transform.Find("UseOtherButton").gameObject;
            Text useOtherButtonText = useOtherObj.transform.Find<Text>("Text");
            useOtherButtonText.text = LocalizationManager.GetFormat("link_account_use_other_button", otherAccountName);
            Button useOtherButton = useOtherObj.GetComponent<Button>();

            useMineButton.onClick.AddListener(() =>
            {
                useMineButton.interactable = false;
                useOtherButton.interactable = false;
                LinkVkAccount(LinkAccountMode.ReplaceOther);
            });

            useOtherButton.onClick.AddListener(() =>
            {
                useMineButton.interactable = false;
                useOtherButton.interactable = false;
                LinkVkAccount(LinkAccountMode.UseOther);
            });
        }

        private void DisableButtons()
        {
            buttonsDisabled = true;

            foreach (var item in items.Values)
                item.button.interactable = false;

            foreach (Button button in otherButtons)
                button.interactable = false;
        }

        private void EnableButtons()
        {
            buttonsDisabled = false;

            foreach (LinkAccountItem item in items.Values)
                item.button.interactable = true;

            foreach (Button button in otherButtons)
                button.interactable = true;
        }

        /// <summary>
        /// Compares each item's linked state with its previous state; for example, after a link
        /// response adds Vk, the next call sees linked true against false and switches the text to
        /// the logout string and shows the linked image.
        /// </summary>
        private void UpdateItems(bool forceUpdate = false)
        {
            foreach (var item in items)
            {
                bool linked = mainMenuManager.lobbyNetwork.LocalProfile.linkedAccounts.Contains(item.Key);

                if (item.Value.isLinkedOnLastUpdate != linked || forceUpdate)
                {
                    item.Value.isLinkedOnLastUpdate = linked;
                    item.Value.buttonText.Text = LocalizationManager.GetLocalizedValue(linked ? "vk_logout" : "vk_auth");
                    item.Value.linkedImage.enabled = linked;
                }
            }
        }
        
        internal void Update()
        {
            // Debug builds only: the L key logs out of the lobby and reloads the main menu.
            if (Debug.isDebugBuild && Input.GetKeyDown(KeyCode.L))
            {
                mainMenuManager.lobbyNetwork.Logout();
                Main.LoadMainMenu();
            }

            // Escape closes the window only while no link request is pending, since DisableButtons
            // clears the invite button's interactable flag.
            if (Input.GetKeyDown(KeyCode.Escape) && settingsObject.activeSelf && otherButtons[0].interactable)
                settingsObject.SetActive(false);

            if (!buttonsDisabled)
            {
                // The VK button is usable only while the lobby connection is up and authorized;
                // this runs every frame, overriding EnableButtons for that button.
                bool authorized = mainMenuManager.lobbyNetwork.NetworkStatus == LobbyNetworkStatus.Connected &&
                                  mainMenuManager.lobbyNetwork.IsAuthorized;
                items[LinkedAccount.Vk].button.interactable = authorized;
            }

            UpdateItems();

            // Example: Login sets 2; the first Update leaves 1, the second reaches 0 and either
            // sends the DontReplaceOther link or, if VK is still not logged in, re-enables the
            // buttons.
            if (waitVkLogin > 0)
            {
                waitVkLogin--;

                if (waitVkLogin == 0)
                {
                    if (VkApi.IsLoggedIn())
                        LinkVkAccount(LinkAccountMode.DontReplaceOther);
                    else
                        EnableButtons();
                }
            }
        }
    }
}
