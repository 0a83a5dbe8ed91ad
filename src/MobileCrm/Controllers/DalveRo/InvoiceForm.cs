/*
 * Declares a form over invoice records using DynamicEntityForm unchanged.
 */
using Renvaren.UI;

using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Util;
using MobileCrm.Data;

namespace MobileCrm.Controllers.DalveRo
{
    public class InvoiceForm : DynamicEntityForm<invoice>
    {
    }
}
