/*
 * Shows the quote line item link read-only, and only when the order product has one.
 */
using Renvaren.UI;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public class OrderProductForm : SalesDetailEntityForm<OrderProduct>
	{
		protected override void ApplyFormBusinessRules()
		{
			this.TrySetPropertyEnabled("quotelineitemid", false);
			this.TrySetPropertyVisible("quotelineitemid", Entity.QuoteLineItemID != null);
		}
	}
}
