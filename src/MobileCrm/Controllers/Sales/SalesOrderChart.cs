using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity chart of entity salesorder
	/// </summary>
	public class SalesOrderChart : DynamicEntityChart
	{
	}
}
