/*
 * Declares a DynamicEntityList subclass whose only member is an empty constructor.
 */
using MobileCrm;
using MobileCrm.UI;
using MobileCrm.Data;

namespace MobileCrm.Controllers.DalveRo
{
    public class ProblemTypeList : DynamicEntityList {

        public ProblemTypeList() {
            
        }

    }


}
