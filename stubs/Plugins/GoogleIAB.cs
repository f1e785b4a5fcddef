// Stands in for the Google Play in-app billing plug-in's static API: billing is supported, nothing is ever bought unless a test's own call sets a purchase.
using System.Collections.Generic;

public static class GoogleIAB
{
	static List<string> purchased = new List<string>();

	/// <summary>
	/// For tests only: billing reports this product as bought from now on.
	/// </summary>
	internal static void SetPurchasedForTest(string productId)
	{
		purchased.Add(productId);
	}

	/// <summary>
	/// For tests only: billing reports nothing bought again.
	/// </summary>
	internal static void ClearPurchasesForTest()
	{
		purchased.Clear();
	}

	/// <summary>
	/// As on a device, billingSupportedEvent follows on a later frame.
	/// </summary>
	public static void init(string publicKey)
	{
		GoogleIABManager.Post(GoogleIABManager.RaiseBillingSupported);
	}

	public static void unbindService()
	{
	}

	/// <summary>
	/// Succeeds on a later frame with a sku entry for each product asked for, and a purchase only
	/// for those a test set.
	/// </summary>
	public static void queryInventory(string[] skus)
	{
		List<GooglePurchase> purchases = new List<GooglePurchase>();
		List<GoogleSkuInfo> skuInfos = new List<GoogleSkuInfo>();
		foreach (string sku in skus)
		{
			skuInfos.Add(new GoogleSkuInfo(sku));
			if (purchased.Contains(sku))
			{
				purchases.Add(new GooglePurchase(sku));
			}
		}
		GoogleIABManager.Post(() => GoogleIABManager.RaiseQueryInventorySucceeded(purchases, skuInfos));
	}

	/// <summary>
	/// Fails on a later frame unless a test set the product as bought.
	/// </summary>
	public static void purchaseProduct(string sku)
	{
		if (purchased.Contains(sku))
		{
			GooglePurchase purchase = new GooglePurchase(sku);
			GoogleIABManager.Post(() => GoogleIABManager.RaisePurchaseSucceeded(purchase));
		}
		else
		{
			GoogleIABManager.Post(() => GoogleIABManager.RaisePurchaseFailed("Purchase not completed: no payment (billing stand-in)"));
		}
	}
}
