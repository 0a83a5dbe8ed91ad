/*
 * Product list using the base dynamic entity list with nothing added.
 */
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales
{
    public class ProductList : DynamicEntityList
    {
        public ProductList() {}
    }
}
