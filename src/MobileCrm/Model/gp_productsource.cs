namespace MobileCrm.Model
{
	/// <summary>
	/// productindicator values of purchase order lines.
	/// </summary>
	public static class gp_productsource
	{
		public const int PurchaseOrderUnprocessed = 1;
	}
}
