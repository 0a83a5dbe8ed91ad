using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_opportunity entity (Opportunity) and its properties.
	/// </summary>
	public static class OpportunitySchema
	{
		public const string EntityName = SalesforceSchema.Opportunity.Name;
		public const string AccountId = "accountid";
		public const string Amount = SalesforceSchema.Opportunity.Properties.Amount;
		public const string CloseDate = SalesforceSchema.Opportunity.Properties.CloseDate;
		public const string ExpectedRevenue = SalesforceSchema.Opportunity.Properties.ExpectedRevenue;
		public const string ForecastCategory = SalesforceSchema.Opportunity.Properties.ForecastCategory;
		public const string ForecastCategoryName = SalesforceSchema.Opportunity.Properties.ForecastCategoryName;
		public const string HasOpportunityLineItem = SalesforceSchema.Opportunity.Properties.HasOpportunityLineItem;
		public const string IsClosed = SalesforceSchema.Opportunity.Properties.IsClosed;
		public const string IsWon = SalesforceSchema.Opportunity.Properties.IsWon;
		public const string LeadSource = SalesforceSchema.Opportunity.Properties.LeadSource;
		public const string Probability = SalesforceSchema.Opportunity.Properties.Probability;
		public const string StageName = SalesforceSchema.Opportunity.Properties.StageName;
		public const string SyncedQuoteID = SalesforceSchema.Opportunity.Properties.SyncedQuoteID;
	}
}
