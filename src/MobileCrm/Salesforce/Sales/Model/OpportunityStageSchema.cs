using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_opportunitystage entity (OpportunityStage) and its properties.
	/// </summary>
	public static class OpportunityStageSchema
	{
		public const string EntityName = SalesforceSchema.OpportunityStage.Name;
		public const string DefaultProbability = SalesforceSchema.OpportunityStage.Properties.DefaultProbability;
		public const string ForecastCategory = SalesforceSchema.OpportunityStage.Properties.ForecastCategory;
		public const string ForecastCategoryName = SalesforceSchema.OpportunityStage.Properties.ForecastCategoryName;
		public const string IsClosed = SalesforceSchema.OpportunityStage.Properties.IsClosed;
		public const string IsWon = SalesforceSchema.OpportunityStage.Properties.IsWon;
	}
}
