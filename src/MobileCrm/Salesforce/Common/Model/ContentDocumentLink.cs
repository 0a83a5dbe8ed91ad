/*
 * Wraps a sf_contentdocumentlink record and exposes the linked document and the record it is
 * linked to as references, both read and written through TryGetValue and TrySetValue.
 */
using MobileCrm.Data;
using MobileCrm.Data.WebService.Salesforce;

namespace MobileCrm.Salesforce.Common.Model
{
    public sealed class ContentDocumentLink : SalesforceEntity
    {
        public ContentDocumentLink()
            : base("sf_contentdocumentlink")
        {
        }

        /// <summary>
        /// The property key comes from SalesforceSchema constants, unlike LinkedEntityId below,
        /// which uses a literal property name.
        /// </summary>
        public IReference ContentDocumentId
        {
            get => TryGetValue<IReference>(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId);
            set => TrySetValue(SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId, value);
        }

        /// <summary>
        ///     Gets or sets the record which has access to the document.
        /// </summary>
        public IReference LinkedEntityId
        {
            get => TryGetValue<IReference>("linkedentityid");
            set => TrySetValue("linkedentityid", value);
        }
    }
}
