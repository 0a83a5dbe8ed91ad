using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_quote entity (Quote) and its properties.
	/// </summary>
	public static class QuoteSchema
	{
		public const string EntityName = SalesforceSchema.Quote.Name;
		public const string Discount = SalesforceSchema.Quote.Properties.Discount;
		public const string GrandTotal = SalesforceSchema.Quote.Properties.GrandTotal;
	}
}
