using MobileCrm.Data;

namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// File version record of entity type sf_contentversion; the file itself is the versiondata
    /// field.
    /// </summary>
    public sealed class ContentVersion : BaseAttachment
    {
        public ContentVersion()
            : base("sf_contentversion")
        {
        }

        public string Title
        {
            get => TryGetValue<string>("title");
            set => TrySetValue("title", value);
        }

        public string PathOnClient
        {
            get => TryGetValue<string>("pathonclient");
            set => TrySetValue("pathonclient", value);
        }

        public IReference ContentDocumentId
        {
            get => TryGetValue<IReference>("contentdocumentid");
            set => TrySetValue("contentdocumentid", value);
        }
    }
}
