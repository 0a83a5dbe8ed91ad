using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity chart of entity opportunity
	/// </summary>
	public class OpportunityChart : DynamicEntityChart
	{
	}
}
