using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Sales.Model
{
	/// <summary>
	/// Names of the sf_opportunitylineitem entity (OpportunityProduct) and its properties.
	/// </summary>
	public static class OpportunityProductSchema
	{
		public const string OpportunityId = SalesforceSchema.OpportunityLineItem.Properties.OpportunityId;
	}
}
