using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for the product line list of entity invoicedetail
	/// </summary>
	public class InvoiceDetailList : SalesDetailEntityList<Invoice, InvoiceDetail>
	{
	}
}
