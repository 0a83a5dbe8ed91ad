using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity opportunityproduct
	/// </summary>
	public class OpportunityProductForm : SalesEntityDetailForm<Opportunity, OpportunityProduct>
	{
	}
}
