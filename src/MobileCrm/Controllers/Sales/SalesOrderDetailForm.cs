using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity salesorderdetail
	/// </summary>
	public class SalesOrderDetailForm : SalesEntityDetailForm<SalesOrder, SalesOrderDetail>
	{
	}
}
