// Stands in for the Google Play in-app billing plug-in's purchase record.
public class GooglePurchase
{
	public enum GooglePurchaseState
	{
		Purchased
	}

	public string productId;
	public GooglePurchaseState purchaseState;

	public GooglePurchase(string productId)
	{
		this.productId = productId;
		purchaseState = GooglePurchaseState.Purchased;
	}

	public override string ToString()
	{
		return string.Format("<GooglePurchase> productId: {0}, purchaseState: {1}", productId, purchaseState);
	}
}
