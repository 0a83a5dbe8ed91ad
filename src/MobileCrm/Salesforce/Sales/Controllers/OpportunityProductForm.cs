/*
 * Sets the opportunity-product form's field rules once an entity is present: price book entry,
 * unit price and total price become required, and quantity and both prices are enabled according
 * to the entity's own flags.
 */
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Model;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    public class OpportunityProductForm : SalesDetailEntityForm<OpportunityProduct>
    {
        protected override void ApplyFormBusinessRules()
        {
            if (Entity != null)
            {
                this.TrySetPropertiesRequired(true, "pricebookentryid", "unitprice", "totalprice");
                this.TrySetPropertyEnabled("quantity", Entity.CanUpdateQuantity);
                this.TrySetPropertyEnabled("totalprice", Entity.CanSetTotalPrice);
                this.TrySetPropertyEnabled("unitprice", Entity.CanSetUnitPrice);
            }
        }
    }
}
