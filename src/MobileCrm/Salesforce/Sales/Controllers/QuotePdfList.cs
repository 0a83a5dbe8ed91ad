/*
 * Quote document list that removes the secondary command set up by the note list.
 */
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Controllers.Common;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    public class QuotePdfList : NoteList<QuotePdf>
    {
        protected override void SetupCommand()
        {
            base.SetupCommand();
            SecondaryCommand = null;
        }
    }
}
