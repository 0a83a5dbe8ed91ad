/*
 * Form for sales literature items, adding nothing to its base attachment form.
 */
using MobileCrm.Controllers.Common;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales
{
	public class SalesLiteratureItemForm : AttchmentForm<SalesLiteratureItem>
	{
	}
}
