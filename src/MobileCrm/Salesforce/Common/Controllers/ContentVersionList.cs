using MobileCrm.Controllers.Common;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Common.Controllers
{
	/// <summary>
	/// File versions reuse the note list behaviour unchanged.
	/// </summary>
	public class ContentVersionList : NoteList<ContentVersion>
	{
	}
}
