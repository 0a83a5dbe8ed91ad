using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_order entity (Order) and its properties.
	/// </summary>
	public static class OrderSchema
	{
		public const string EntityName = SalesforceSchema.Order.Name;
		public const string ContractId = SalesforceSchema.Order.Properties.ContractId;
		public const string OpportunityId = SalesforceSchema.Order.Properties.OpportunityID;
		public const string Pricebook = SalesforceSchema.Order.Properties.Pricebook2Id;
		public const string QuoteID = SalesforceSchema.Order.Properties.QuoteID;
		public const string Status = SalesforceSchema.Order.Properties.Status;
		public const string TotalAmount = SalesforceSchema.Order.Properties.TotalAmount;
		public const string Pricebook2Id = SalesforceSchema.Order.Properties.Pricebook2Id;
	}
}
