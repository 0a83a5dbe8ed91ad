/*
 * Product form using the generic dynamic entity form with nothing added.
 */
using MobileCrm.UI;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales {
    public class ProductForm : DynamicEntityForm<Product>
    {
        public ProductForm() {}
    }
}
