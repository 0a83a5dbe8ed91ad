using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Controller for entity list of entity invoice
	/// </summary>
	public class InvoiceList : DynamicEntityList
	{
	}
}
