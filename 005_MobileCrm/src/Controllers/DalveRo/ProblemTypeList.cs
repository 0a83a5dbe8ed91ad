using MobileCrm;
using MobileCrm.UI;
using MobileCrm.UI.Forms;
using MobileCrm.Logic;
using MobileCrm.Data;
using Renvaren.App.CRM;

namespace MobileCrm.Controllers.DalveRo
{
    /// <summary>
    /// Adds no members; all list behaviour comes from DynamicEntityList.
    /// </summary>
    public class ProblemTypeList : DynamicEntityList {

        public ProblemTypeList() {
            
        }

    }


}
