/*
 * Declares a list controller that inherits all behavior from DynamicEntityList and adds no
 * members.
 */
using Renvaren.UI;

using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Util;

using MobileCrm.Data.FetchXml;
using Renvaren.UI.DalveRo;

namespace MobileCrm.Controllers.DalveRo
{
    public class ExtendedWarrantyTypeList : DynamicEntityList
    {

    }
}
