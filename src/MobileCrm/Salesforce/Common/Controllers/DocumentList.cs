/*
 * Reuses the generic note list unchanged to list Document entities.
 */
using MobileCrm.Controllers.Common;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public class DocumentList : NoteList<Document>
	{
	}
}
