// Stands in for the Google Play in-app billing plug-in's event hub: a scene object that raises the billing events one frame after the call that caused them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GoogleIABManager : MonoBehaviour
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string> purchaseFailedEvent;

	static List<Action> pending = new List<Action>();
	static GoogleIABManager instance;

	/// <summary>
	/// Queues an event for the next Update, creating the hub object when there is none.
	/// </summary>
	internal static void Post(Action raise)
	{
		pending.Add(raise);
		if (instance == null)
		{
			instance = new GameObject("GoogleIABManager").AddComponent<GoogleIABManager>();
		}
	}

	internal static void RaiseBillingSupported()
	{
		if (billingSupportedEvent != null) billingSupportedEvent();
	}

	internal static void RaiseQueryInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
	{
		if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus);
	}

	internal static void RaisePurchaseSucceeded(GooglePurchase purchase)
	{
		if (purchaseSucceededEvent != null) purchaseSucceededEvent(purchase);
	}

	internal static void RaisePurchaseFailed(string error)
	{
		if (purchaseFailedEvent != null) purchaseFailedEvent(error);
	}

	void Update()
	{
		List<Action> now = new List<Action>(pending);
		pending.Clear();
		foreach (Action raise in now)
		{
			raise();
		}
	}
}
