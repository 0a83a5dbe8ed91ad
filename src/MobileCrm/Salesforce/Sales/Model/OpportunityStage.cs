/*
 * Read-only view of an opportunity stage record that supplies the forecast, closed and won values
 * and the default probability that Opportunity.SetOpportunityStage copies onto an opportunity.
 */
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
	public class OpportunityStage : DynamicEntity
	{
		public OpportunityStage() : base(OpportunityStageSchema.EntityName)
		{
		}

		/// <summary>
		/// Null when the stage has no default; the opportunity's probability is then kept.
		/// </summary>
		public double? DefaultProbability => TryGetValue<double?>(OpportunityStageSchema.DefaultProbability);
		public string ForecastCategory => TryGetValue<string>(OpportunityStageSchema.ForecastCategory);
		public string ForecastCategoryName => TryGetValue<string>(OpportunityStageSchema.ForecastCategoryName);
		public bool? IsClosed => TryGetValue<bool?>(OpportunityStageSchema.IsClosed);
		public bool? IsWon => TryGetValue<bool?>(OpportunityStageSchema.IsWon);
	}
}
