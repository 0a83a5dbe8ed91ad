using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity opportunity
	/// </summary>
	public class OpportunityForm : SalesEntityForm<Opportunity, OpportunityProduct>
	{
	}
}
