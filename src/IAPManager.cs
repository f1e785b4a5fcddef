/*
 * Wraps Google Play in-app billing for one full-game unlock SKU and routes the results to
 * UnityIAPs menus, logging and unlocking. The constructor initializes billing, and
 * AddEventListeners must be called for any result to arrive. Once billing is reported supported,
 * the inventory is queried. Purchases and restores both go through inventory queries, whose
 * success handler stores owned products and SKU details, unlocks the game if the SKU is owned,
 * reports an empty restore, and retries a purchase that was waiting for the inventory. The boolean
 * fields carry these pending requests between the calls and the asynchronous events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class IAPManager {
    private string fullGameUnlockSKU;   // google play sku

    /// <summary>
    /// Set only by the billing events; while false, queries and unbinding are skipped and purchase
    /// or restore requests show billingError.
    /// </summary>
    private bool billingSupported = false;
    private bool didQueryInventory = false;
    private bool didRestorePurchase = false;
    /// <summary>
    /// Marks a purchase deferred until an inventory query finishes; the success handler retries it
    /// and the failure handler shows the error.
    /// </summary>
    private bool triedPurchaseWithoutInventory = false;
    /// <summary>
    /// Marks a restore in progress so the inventory result can report finding nothing or flag the
    /// restore for the buy metric.
    /// </summary>
    private bool triedToRestorePurchase = false;
    
    private string billingError = string.Empty;

    private UnityGame theGame;
    private UnityIAPs unityIAPs;

    /// <summary>
    /// Replaced wholesale by each successful inventory query, and appended to by each successful
    /// purchase.
    /// </summary>
    private List<GooglePurchase> purchasedProducts = new List<GooglePurchase>();
    private List<GoogleSkuInfo> skuInfo = new List<GoogleSkuInfo>();

    public IAPManager(string publicKey, string fullGameProductSKU, UnityGame unityGame, UnityIAPs iaps) {
        fullGameUnlockSKU = fullGameProductSKU;

        theGame = unityGame;
        unityIAPs = iaps;

        // init IAB
        GoogleIAB.init(publicKey);
    }
    public bool BillingSupported {
        get { return billingSupported; }
    }

    public void OnApplicationQuit() {
        UnbindService();
    }
    /// <summary>
    /// Skipped when billing was never reported supported.
    /// </summary>
    public void UnbindService() {
        if (billingSupported) {
            GoogleIAB.unbindService();
        }
    }
    public void QueryInventory(string[] productSKUs) {
        if (billingSupported) {
            GoogleIAB.queryInventory(productSKUs);
        }
    }
    public void PurchaseProduct(string productSKU) {
        if (billingSupported) {
            // make sure the purchase hasnt succeeded
            foreach (GooglePurchase product in purchasedProducts) {
                // Relies on the last inventory or purchase results; before any query this list is
                // empty, so nothing is rejected here.
                if (product.productId == productSKU && product.purchaseState == GooglePurchase.GooglePurchaseState.Purchased) {
                    unityIAPs.ShowErrorMenu("This product has already been purchased.");
                    return;
                }
            }

            // if we havent queried inventory, do so here as a fallback
            if (didQueryInventory == false) {
                GoogleIAB.queryInventory(new string[] { fullGameUnlockSKU });
                triedPurchaseWithoutInventory = true;
                return;
            }

            // check for a valid billing skuId
            bool isValidSku = false;
            // A SKU counts as valid only if the last inventory query returned details for it, and
            // the queries started inside this class ask only for fullGameUnlockSKU.
            foreach (GoogleSkuInfo skuListInfo in skuInfo) {
                if (productSKU == skuListInfo.productId) {
                    isValidSku = true;
                    break;
                }
            }

            if (isValidSku) {
                if (didQueryInventory) {
                    GoogleIAB.purchaseProduct(productSKU);
                } else {
                    GoogleIAB.queryInventory(new string[] { fullGameUnlockSKU });
                    triedPurchaseWithoutInventory = true;
                }
            } else {
                unityIAPs.ShowErrorMenu("Invalid SKU!");
            }
        } else {
            // billingError holds the message from BillingNotSupportedEvent.
            unityIAPs.ShowErrorMenu(billingError);
        }
    }
    public void RestorePurchase() {
        if (billingSupported) {
            // A restore is just an inventory query; the success handler unlocks the game if the
            // SKU is owned.
            GoogleIAB.queryInventory(new string[] { fullGameUnlockSKU });
            triedToRestorePurchase = true;
        } else {
            unityIAPs.ShowErrorMenu(billingError);
        }
    }
    // event handling
    public void AddEventListeners() {
        // The events are subscribed through GoogleIABManager's type, so calling this twice without
        // RemoveEventListeners makes each handler run twice per event.
        GoogleIABManager.billingSupportedEvent += BillingSupportedEvent;
        GoogleIABManager.billingNotSupportedEvent += BillingNotSupportedEvent;
        GoogleIABManager.queryInventorySucceededEvent += QueryInventorySucceededEvent;
        GoogleIABManager.queryInventoryFailedEvent += QueryInventoryFailedEvent;
        GoogleIABManager.purchaseSucceededEvent += PurchaseSucceededEvent;
        GoogleIABManager.purchaseFailedEvent += PurchaseFailedEvent;
    }
    public void RemoveEventListeners() {
        GoogleIABManager.billingSupportedEvent -= BillingSupportedEvent;
        GoogleIABManager.billingNotSupportedEvent -= BillingNotSupportedEvent;
        GoogleIABManager.queryInventorySucceededEvent -= QueryInventorySucceededEvent;
        GoogleIABManager.queryInventoryFailedEvent -= QueryInventoryFailedEvent;
        GoogleIABManager.purchaseSucceededEvent -= PurchaseSucceededEvent;
        GoogleIABManager.purchaseFailedEvent -= PurchaseFailedEvent;
    }

    /// <summary>
    /// raised when Play Services are verified present on the device. This is when you should call queryInventory to
    /// check for items you own.
    /// </summary>
    void BillingSupportedEvent() {
        billingSupported = true;

        // billingSupported must already be true here, because QueryInventory does nothing while
        // billing is unsupported.
        QueryInventory(new string[] { fullGameUnlockSKU });

        Debug.Log("billingSupportedEvent");
        unityIAPs.LogMessage("billingSupportedEvent");
    }
    /// <summary>
    /// raised when Play Services are not available on the current device
    /// </summary>
    void BillingNotSupportedEvent(string error) {
        billingSupported = false;
        billingError = error;

        // The error is shown as soon as the event arrives, even with no purchase pending.
        unityIAPs.ShowErrorMenu(error);

        Debug.Log("billingNotSupportedEvent: " + error);
        unityIAPs.LogMessage("billingNotSupportedEvent: " + error);
    }
    /// <summary>
    /// raised when the full inventory of owned items is retrieved from Play Services. This is the result of queryInventory.
    /// </summary>
    void QueryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) {
        // Stores the lists as given, replacing earlier results.
        purchasedProducts = purchases;
        skuInfo = skus;
        didQueryInventory = true;

        // report a restore that found no purchases
        if (triedToRestorePurchase && purchases.Count == 0) {          
            // Returning here skips the pending-purchase retry below, leaving
            // triedPurchaseWithoutInventory as it was.
            triedToRestorePurchase = false;

            unityIAPs.LockGame(false);
            unityIAPs.ShowErrorMenu("There are no valid purchases to restore.");
            return;
        }

        // unlock purchased content
        foreach (GooglePurchase purchase in purchasedProducts) {
            if (purchase.productId == fullGameUnlockSKU && purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased) {
                unityIAPs.UnlockFullGame();
                // didRestorePurchase is later passed to the buy metric; triedToRestorePurchase is
                // not cleared on this path.
                if (triedToRestorePurchase) { 
                    didRestorePurchase = true;
                }
                break;
            }
            // Logs each purchase checked before a match; the matching one breaks out first and is
            // not logged.
            unityIAPs.LogMessage(purchase.ToString());
        }

        // retry the purchase that was waiting for the inventory
        if (triedPurchaseWithoutInventory) {
            // Cleared before the call so PurchaseProduct, now with didQueryInventory true, goes on
            // to validate the SKU instead of querying again.
            triedPurchaseWithoutInventory = false;
            PurchaseProduct(fullGameUnlockSKU);
        }

        unityIAPs.LogMessage(string.Format("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));
        Debug.Log(string.Format("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));
    }
    /// <summary>
    /// raised when the call to queryInventory fails for any reason
    /// </summary>
    void QueryInventoryFailedEvent(string error) {
        Debug.Log("queryInventoryFailedEvent: " + error);
        unityIAPs.LogMessage("queryInventoryFailedEvent: " + error);

        // Makes the next PurchaseProduct start a fresh query.
        didQueryInventory = false;

        // The error is shown only when a purchase was waiting; failures of startup or restore
        // queries are only logged.
        if (triedPurchaseWithoutInventory) {
            triedPurchaseWithoutInventory = false;

            unityIAPs.ShowErrorMenu(error);
            unityIAPs.HideWaitIcon();
        }
    }
    /// <summary>
    /// raised when a purchase completes successfully
    /// </summary>
    void PurchaseSucceededEvent(GooglePurchase purchase) {
        unityIAPs.HideWaitIcon();
        unityIAPs.HideNagMenu();
        unityIAPs.HideExpiredMenu();

        // Avoids a duplicate entry when the purchase already arrived through an inventory query;
        // the check uses the list's default equality on GooglePurchase.
        if (!purchasedProducts.Contains(purchase)) {
            purchasedProducts.Add(purchase);
        } else {
            Debug.Log("purchasedProducts already contains purchase: " + purchase.ToString());
            unityIAPs.LogMessage("purchasedProducts already contains purchase: " + purchase.ToString());
        }

        // Only the full-game SKU logs the buy metric and unlocks; other products are just
        // recorded.
        if (purchase.productId == fullGameUnlockSKU) {
            UnityEngine.Object.FindObjectOfType<UnityMetrics>().LogOnBuyEvent(unityIAPs.GetTimeRemaining(), unityIAPs.GetNagsRemaining(), didRestorePurchase);
            unityIAPs.UnlockFullGame();

            Debug.Log("purchaseSucceededEvent: " + purchase);
            unityIAPs.LogMessage("purchaseSucceededEvent: " + purchase);
        }
    }
    /// <summary>
    /// raised when a purchase fails
    /// </summary>
    void PurchaseFailedEvent(string error) {
        Debug.Log("purchaseFailedEvent: " + error);
        unityIAPs.LogMessage("purchaseFailedEvent: " + error);

        unityIAPs.ShowErrorMenu(error);
        unityIAPs.HideWaitIcon();
    }
}
