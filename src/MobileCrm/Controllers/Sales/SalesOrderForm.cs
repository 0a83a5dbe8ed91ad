using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity salesorder
	/// </summary>
	public class SalesOrderForm : SalesEntityForm<SalesOrder, SalesOrderDetail>
	{
	}
}
