/*
 * Binds the shared file name, size and parent accessors to sf_attachment records.
 */
namespace MobileCrm.Salesforce.Common.Model
{
    public sealed class Attachment : BaseAttachment
    {
        public Attachment()
            : base("sf_attachment")
        {
        }
    }
}
