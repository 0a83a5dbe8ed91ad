/*
 * Quote product form that applies no field rules specific to quote products.
 */
using MobileCrm.Salesforce.Sales.Model;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    public class QuoteProductForm : SalesDetailEntityForm<QuoteProduct>
    {
    	protected override void ApplyFormBusinessRules()
    	{ 
    	}
    }
}
