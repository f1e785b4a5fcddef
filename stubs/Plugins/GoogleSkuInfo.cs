// Stands in for the Google Play in-app billing plug-in's product (sku) details.
public class GoogleSkuInfo
{
	public string productId;

	public GoogleSkuInfo(string productId)
	{
		this.productId = productId;
	}
}
