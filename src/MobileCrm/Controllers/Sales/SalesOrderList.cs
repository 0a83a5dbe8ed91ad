using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity list of entity salesorder
	/// </summary>
	public class SalesOrderList : DynamicEntityList
	{
	}
}
