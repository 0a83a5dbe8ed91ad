using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_contract entity (Contract) and its properties.
	/// </summary>
	public static class ContractSchema
	{
		public const string AccountId = SalesforceSchema.Contract.Properties.AccountId;
		public const string ContractTerm = SalesforceSchema.Contract.Properties.ContractTerm;
		public const string EndDate = SalesforceSchema.Contract.Properties.EndDate;
		public const string Pricebook = SalesforceSchema.Contract.Properties.Pricebook2Id;
		public const string StartDate = SalesforceSchema.Contract.Properties.StartDate;
		public const string Status = SalesforceSchema.Contract.Properties.Status;
		public const string Pricebook2Id = SalesforceSchema.Contract.Properties.Pricebook2Id;
	}
}
