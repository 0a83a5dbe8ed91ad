using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_quotedocument entity (QuotePdf) and its properties.
	/// </summary>
	public static class QuotePdfSchema
	{
		public const string Discount = SalesforceSchema.QuotePdf.Properties.Discount;
		public const string GrandTotal = SalesforceSchema.QuotePdf.Properties.GrandTotal;
		public const string QuoteId = SalesforceSchema.QuotePdf.Properties.QuoteId;
	}
}
