using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for the product line list of entity opportunityproduct
	/// </summary>
	public class OpportunityProductList : SalesDetailEntityList<Opportunity, OpportunityProduct>
	{
	}
}
