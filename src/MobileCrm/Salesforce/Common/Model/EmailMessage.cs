using MobileCrm.Model;
using MobileCrm.Data;

namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// E-mail record of entity type sf_emailmessage; its status "1" means read, "0" new (unread).
    /// </summary>
    public sealed class EmailMessage : SalesforceEntity, IEmailEntity
    {
        const string StatusNew = "0";
        const string StatusRead = "1";

        public EmailMessage()
            : base("sf_emailmessage")
        {
        }

        public DynamicEntityCollection Attachments
        {
            get { return GetChildrenCollection("sf_attachment.parentid"); }
        }

        public bool IsLocalEmailOnly
        {
            get { return IsExternal; }
        }

        /// <summary>
        /// Null for statuses other than new and read (replied, sent, forwarded, draft); setting it
        /// changes only a new or read status.
        /// </summary>
        public bool? IsRead
        {
            get
            {
                string status = TryGetValue<string>("status");
                return status == StatusRead ? true : status == StatusNew ? (bool?)false : null;
            }
            set
            {
                if (value.HasValue && IsRead.HasValue)
                    TrySetValue("status", value.Value ? StatusRead : StatusNew);
            }
        }
    }
}
