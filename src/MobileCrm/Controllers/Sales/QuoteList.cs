/*
 * Quote list controller that adds nothing to the base dynamic entity list.
 */
using Renvaren.Data;
using Renvaren.UI;
using Renvaren.Workflow;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Sales {
    public class QuoteList : DynamicEntityList {
        public QuoteList() { }
    }
}
