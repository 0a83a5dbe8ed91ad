using MobileCrm.Data;

namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// Document record of entity type sf_document; extension and MIME type live in fixed fields.
    /// </summary>
    public sealed class Document : BaseAttachment
    {
        public Document()
            : base("sf_document")
        {
        }

        /// <summary>
        /// Gets or sets the file extension.
        /// </summary>
        public string FileExtension
        {
            // The extension is held in the "type" field.
            get => TryGetValue<string>("type");
            set => TrySetValue("type", value);
        }

        /// <summary>
        /// Gets or sets the mime type.
        /// </summary>
        public string MimeType
        {
            get => TryGetValue<string>("contenttype");
            set => TrySetValue("contenttype", value);
        }
    }
}
