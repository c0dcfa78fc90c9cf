/*
 * Sells two categories of consumable in-app products through Unity IAP, and has the lobby server
 * verify each purchase before it is confirmed with the store. The constructor builds the catalogue
 * and starts initialization; Unity IAP then calls OnInitialized, which stores the controller and
 * attaches each Product to its GoogleProduct. BuyProduct starts a purchase and saves one callback.
 * The outcome arrives either through OnPurchaseFailed or through ProcessPurchase, which sends the
 * receipt's signature and JSON to the lobby server and confirms only when the response has no
 * error. The saved callback is cleared after each outcome, and BuyProduct refuses to start while
 * one is saved.
 */
using System;
using System.Collections.Generic;
using Client.Network.Responses.Lobby;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Client.MainMenu
{
    internal class GooglePurchaseManager : IStoreListener
    {
        internal GooglePurchaseManager(MainMenuManager mainMenuManager)
        {
            this.mainMenuManager = mainMenuManager;

            // Keys are category names; each product's name is also the store product ID registered
            // in Initialize and looked up in BuyProduct.
            categories = new Dictionary<string, GoogleProduct[]>
            {
                {
                    "Gold",
                    new[]
                    {
                        new GoogleProduct {name = "gold_pack_1"},
                        new GoogleProduct {name = "gold_pack_2"},
                        new GoogleProduct {name = "gold_pack_3"},
                        new GoogleProduct {name = "gold_pack_4"},
                        new GoogleProduct {name = "gold_pack_5"},
                    }
                },
                {
                    "Silver",
                    new[]
                    {
                        new GoogleProduct {name = "silver_pack_1"},
                        new GoogleProduct {name = "silver_pack_2"},
                        new GoogleProduct {name = "silver_pack_3"},
                        new GoogleProduct {name = "silver_pack_4"},
                        new GoogleProduct {name = "silver_pack_5"},
                    }
                }
            };

            if (IsInitialized)
                return;

            Initialize();
        }

        /// <summary>
        /// False until OnInitialized has run, and stays false if initialization failed.
        /// </summary>
        internal bool IsInitialized => storeController != null && storeExtensionProvider != null;

        private IStoreController storeController;
        private IExtensionProvider storeExtensionProvider;

        private readonly MainMenuManager mainMenuManager;

        internal readonly Dictionary<string, GoogleProduct[]> categories;

        private Action<bool> purchaseCallback;

        private void Initialize()
        {
            // Every product from both categories is registered as Consumable, ten in all.
            var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
            foreach (var category in categories.Values)
            {
                foreach (var googleProduct in category)
                {
                    builder.AddProduct(googleProduct.name, ProductType.Consumable);
                }
            }

            // Initialization is asynchronous: the result comes back through OnInitialized or
            // OnInitializeFailed on this object.
            UnityPurchasing.Initialize(this, builder);
        }

        internal void BuyProduct(string name, Action<bool> callback)
        {
            if (IsInitialized)
            {
                // A non-null callback means an earlier purchase has not reported back yet, so a
                // second call throws instead of overwriting it.
                if (purchaseCallback != null)
                {
                    throw new Exception("Purchase already in progress!");
                }

                var product = storeController.products.WithID(name);

                // When the product is unknown or unavailable, the callback gets false
                // synchronously and no purchase is started.
                if (product != null && product.availableToPurchase)
                {
                    purchaseCallback = callback;
                    storeController.InitiatePurchase(product);
                }
                else
                {
                    Debug.LogError("Google product by name \"" + name + "\" not found!");
                    callback(false);
                }
            }
            else
            {
                Debug.LogError("Google purchase system not initialized!");
                callback(false);
            }
        }

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            storeController = controller;
            storeExtensionProvider = extensions;
            foreach (var category in categories.Values)
            {
                foreach (var googleProduct in category)
                {
                    // Catalogue entries hold a null product until this runs after successful
                    // initialization.
                    googleProduct.product = storeController.products.WithID(googleProduct.name);
                }
            }
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
            Debug.LogError("Could not initialize purchasing system!");
        }

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
        {
            var signature = string.Empty;
            var json = string.Empty;

            try
            {
                // The receipt is parsed in two steps, because the outer JSON's Payload field is
                // itself a JSON string carrying json and signature; if either parse fails, both
                // values stay empty and are still sent to the server.
                var purchaseReceipt = JsonUtility.FromJson<GooglePurchaseReceipt>(args.purchasedProduct.receipt);

                var purchasePayload = JsonUtility.FromJson<GooglePurchasePayload>(purchaseReceipt.Payload);
                signature = purchasePayload.signature;
                json = purchasePayload.json;
            }
            catch
            {
                Debug.LogError("Could not parse receipt: " + args.purchasedProduct.receipt);
            }

            // The purchase stays pending with the store until the lobby server answers, and only a
            // successful response confirms it. When no BuyProduct call is waiting,
            // purchaseCallback is null and only the verification and confirmation run.
            mainMenuManager.lobbyNetwork.ReceiveGoogleProductRequest(signature, json, response =>
            {
                if (response.HasError)
                {
                    if (purchaseCallback != null)
                    {
                        purchaseCallback(false);
                        purchaseCallback = null;
                    }
                }
                else
                {
                    storeController.ConfirmPendingPurchase(args.purchasedProduct);
                    if (purchaseCallback != null)
                    {
                        purchaseCallback(true);
                        purchaseCallback = null;
                    }
                }
            });

            // Pending tells Unity IAP not to finish the transaction now; ConfirmPendingPurchase in
            // the response handler finishes it later.
            return PurchaseProcessingResult.Pending;
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
        {
            if (purchaseCallback != null)
            {
                purchaseCallback(false);
                purchaseCallback = null;
            }

            Debug.LogError(string.Format("OnPurchaseFailed: FAIL. Product: '{0}', PurchaseFailureReason: {1}",
                product.definition.storeSpecificId, failureReason));
        }

        /// <summary>
        /// JsonUtility needs [Serializable] and matches fields by exact name, so Payload, json and
        /// signature must keep these spellings.
        /// </summary>
        [Serializable]
        private struct GooglePurchaseReceipt
        {
            public string Payload;
        }

        [Serializable]
        private struct GooglePurchasePayload
        {
            public string json;
            public string signature;
        }

        internal class GoogleProduct
        {
            internal string name;
            internal Product product;
        }
    }
}
