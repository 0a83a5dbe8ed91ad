using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for the product line list of entity salesorderdetail
	/// </summary>
	public class SalesOrderDetailList : SalesDetailEntityList<SalesOrder, SalesOrderDetail>
	{
	}
}
