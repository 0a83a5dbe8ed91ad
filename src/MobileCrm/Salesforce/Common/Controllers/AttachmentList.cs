/*
 * Reuses the generic note list unchanged to list Attachment entities.
 */
using MobileCrm.Controllers.Common;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public class AttachmentList : NoteList<Attachment>
	{
	}
}
