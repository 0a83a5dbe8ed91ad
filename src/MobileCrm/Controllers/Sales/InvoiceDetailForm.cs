using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity form of entity invoicedetail
	/// </summary>
	public class InvoiceDetailForm : SalesEntityDetailForm<Invoice, InvoiceDetail>
	{
	}
}
