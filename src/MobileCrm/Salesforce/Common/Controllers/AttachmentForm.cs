/*
 * Binds the generic attachment form to the Salesforce Attachment model and adds no behavior of its
 * own.
 */
namespace MobileCrm.Salesforce.Common.Controllers
{
	using MobileCrm.Salesforce.Common.Model;

	public sealed class AttachmentForm : BaseAttachmentForm<Attachment>
	{
	}
}
