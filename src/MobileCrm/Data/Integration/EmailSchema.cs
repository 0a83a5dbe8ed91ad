using System;
using MobileCrm.Data.Integration;
using Renvaren.Data;

// ReSharper disable InconsistentNaming

namespace MobileCrm.Data.Integration
{
    /// <summary>
    /// Represents email CRM entity. Provides access to fixed properties of an email or properties different depending on the special entity type.
    /// </summary>
    public sealed class EmailSchema
    {
        /// <summary>
        /// Set only by the private constructor; EntityName falls back to it when Entity is null,
        /// which is the case only for the fallback schema.
        /// </summary>
        private readonly string _entityNameFallback;

        /// <summary>
        /// True if this instance is fallback email schema, meaning that the entity doesn't exist in metadata and using fallback schema to work with it.
        /// </summary>
        public bool IsFallback { get; private set; }

        /// <summary>
        /// Logical names of the entities an email schema can be created for.
        /// </summary>
        public static readonly string[] SupportedEntities = { "email", "sf_emailmessage" };

        #region Enums
        /// <summary>
        /// Codifies whether an email message is being sent to an external person, or was received by a person in the Microsoft Dynamics CRM organization.
        /// </summary>
        public class MessageDirectionCode
        {
            #pragma warning disable 1591

            /// <summary>
            /// Value written to the directioncode field for an outgoing message; Salesforce uses 0
            /// and Dynamics uses 1.
            /// </summary>
            public int Outgoing { get; private set; }

            /// <summary>
            /// Value for an incoming message; Salesforce uses 1 and Dynamics uses 0, so always
            /// compare against this property rather than a literal.
            /// </summary>
            public int Incoming { get; private set; }

            #pragma warning restore 1591

            internal MessageDirectionCode(int outgoing, int incoming)
            {
                Outgoing = outgoing;
                Incoming = incoming;
            }
        }

        /// <summary>
        /// Specifies the status options of the standard status reason code scheme for an e-mail message.
        /// </summary>
        public class MessageStatusCode
        {
            #pragma warning disable 1591

            /// <summary>
            /// Typed as object because Salesforce supplies string codes while Dynamics supplies the
            /// service status codes.
            /// </summary>
            public object Sent { get; private set; }

            public object Received { get; private set; }

            /// <summary>
            /// Dynamics passes -1 here, whereas Salesforce passes "5".
            /// </summary>
            public object Draft { get; private set; }

            #pragma warning restore 1591

            public MessageStatusCode(object sent, object received, object draft)
            {
                Sent = sent;
                Received = received;
                Draft = draft;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Logical name of the entity this schema describes. Returns logical name of the underlying <see cref="MetaEntity"/>, if available.
        /// </summary>
        public string EntityName
        {
            // The fallback schema has no Entity, so the name passed to the private constructor is
            // returned instead.
            get { return (Entity != null) ? Entity.Name : _entityNameFallback; }
        }

        /// <summary>
        /// Codifies whether an email message is being sent to an external person, or was received by a person in the Microsoft Dynamics CRM organization.
        /// </summary>
        public MessageDirectionCode MessageDirection { get; private set; }

        /// <summary>
        /// Specifies the status options of the standard status reason code scheme for an e-mail message.
        /// </summary>
        public MessageStatusCode MessageStatus { get; private set; }

        /// <summary>
        /// Underlying metaentity this schema was created from.
        /// </summary>
        public MetaEntity Entity { get; private set; }

        /// <summary>
        /// On Dynamics this is the primary key name from the "email" metadata when found; on
        /// Salesforce it is "id2".
        /// </summary>
        public string Activityid { get; private set; }

        public string cc { get; private set; }
        public string createdon { get; private set; }
        public string directioncode { get; private set; }
        public string from { get; private set; }
        public string mimetype { get; private set; }
        public string modifiedon { get; private set; }
        public string description { get; private set; }
        /// <summary>
        /// Empty on Dynamics, where only description carries the body.
        /// </summary>
        public string htmlBody { get; private set; }
        public string textBody { get; private set; }
        public string prioritycode { get; private set; }
        public string renvaren_contentstatus { get; private set; }
        public string renvaren_createdas { get; private set; }
        public string renvaren_createdfrom { get; private set; }
        public string renvaren_eventid { get; private set; }
        public string renvaren_emailid { get; private set; }
        public string renvaren_historyid { get; private set; }
        public string renvaren_islocal { get; private set; }
        public string renvaren_snippet { get; private set; }
        public string renvaren_source { get; private set; }
        public string renvaren_statuscode { get; private set; }
        public string renvaren_threadid { get; private set; }
        public string scheduledend { get; private set; }
        public string scheduledstart { get; private set; }
        public string actualend { get; private set; }
        public string actualstart { get; private set; }
        public string statuscode { get; private set; }
        public string subject { get; private set; }
        public string to { get; private set; }
        public string bcc { get; private set; }
        public string regardingobjectid { get; private set; }

        /// <summary>
        /// An identifier for the message in e-mail header format, used to correlate the message.
        /// </summary>
        public string MessageId { get; private set; }

        /// <summary>
        /// A function that sets body of the email.
        /// The delegate will always set description field, database is expected to synchronizes the field with a database column the fastest (if any).
        /// The third parameter determines whether body is stored as HTML.
        /// When it is null and the entity has separate HTML and text fields, both of them are set.
        /// When it is provided, the corresponding field is set as well (if the entity has one).
        /// </summary>
        public Action<DynamicEntity, string, bool?> SetBody { get; private set; }

        #endregion

        /// <summary>
        /// Gets an instance of email schema that can be used when the email entity is not found in the database/metadata. All property names are default.
        /// </summary>
        public static EmailSchema FallbackSchema
        {
            get
            {
                // Lazy and unsynchronized, so concurrent first calls may each build a schema;
                // every one gets the same Dynamics field names, so the last assignment wins
                // harmlessly.
                if (_fallbackSchema == null)
                {
                    // IsFallback has to be set before the instance is published in
                    // _fallbackSchema.
                    var schema = new EmailSchema("email") { IsFallback = true };
                    schema.FillWithXrmProperties();
                    _fallbackSchema = schema;
                }
                return _fallbackSchema;
            }
        }

        private EmailSchema(string entityName)
        {
            _entityNameFallback = entityName;
            // No-op body setter, so callers can invoke SetBody without a null check;
            // FillWithXrmProperties replaces it afterwards.
            SetBody = (entity, body, isHtml) => { };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailSchema"/> class. Makes sure that the underlying entity has all the fields this schema is interested in.
        /// </summary>
        /// <param name="entity">Entity metadata</param>
        /// <exception cref="NotSupportedException">Thrown when the entity name is not supported (not email or sf_emailmessage).</exception>
        /// <exception cref="ArgumentNullException"><paramref name="entity"/> is null.</exception>
        public EmailSchema(MetaEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            // Placeholder used until one of the Fill methods runs, and kept if the name is
            // unsupported and the constructor throws.
            SetBody = (e, body, isHtml) => { };

            // Names are compared case-sensitively, so "Email" is rejected with
            // NotSupportedException.
            if (entity.Name == "email")
            {
                Entity = entity;
                FillWithXrmProperties();
            }
            else if (entity.Name == "sf_emailmessage")
            {
                Entity = entity;
                FillWithSalesforceProperties();
            }
            else
            {
                throw new NotSupportedException("Cannot create EmailSchema for unsupported entity " + entity.Name + ".");
            }
        }

        private void FillWithSalesforceProperties()
        {
            SetBody = (entity, body, isHtml) =>
            {
                // description is always written first; TrySetValue is used because the entity may
                // lack some of these fields.
                entity.TrySetValue(description, body);
                // When null, both htmlbody and textbody get the same body.
                if (isHtml == null)
                {
                    entity.TrySetValue(htmlBody, body);
                    entity.TrySetValue(textBody, body);
                }
                else
                {
                    // true writes only htmlbody and false only textbody; description was already
                    // set above.
                    entity.TrySetValue(isHtml.Value ? htmlBody : textBody, body);
                }
            };

            MessageDirection = new MessageDirectionCode(0, 1);
            MessageStatus = new MessageStatusCode("3", "3", "5");

            Activityid = "id2";
            cc = "ccaddress";
            createdon = "createdon";
            // Salesforce stores direction in "incoming", which is why MessageDirection is (0, 1)
            // rather than (1, 0) here.
            directioncode = "incoming";
            from = "fromaddress";
            mimetype = "renvaren_mimetype__c";
            modifiedon = "modifiedon";
            description = "renvaren_description__c";
            htmlBody = "htmlbody";
            textBody = "textbody";
            prioritycode = "renvaren_prioritycode__c";
            renvaren_contentstatus = "renvaren_contentstatus__c";
            renvaren_createdas = "renvaren_createdas__c";
            renvaren_createdfrom = "renvaren_createdfrom__c";
            renvaren_eventid = "renvaren_eventid__c";
            renvaren_emailid = "renvaren_emailid__c";
            renvaren_historyid = "renvaren_historyid__c";
            renvaren_islocal = "renvaren_islocal__c";
            renvaren_snippet = "renvaren_snippet__c";
            renvaren_source = "renvaren_source__c";
            renvaren_statuscode = "renvaren_statuscode__c";
            renvaren_threadid = "renvaren_threadid__c";
            // All four schedule and actual date properties map to the single "messagedate" field,
            // so writing one overwrites the others.
            scheduledend = "messagedate";
            scheduledstart = "messagedate";
            actualend = "messagedate";
            actualstart = "messagedate";
            statuscode = "status";
            subject = "subject";
            to = "toaddress";
            bcc = "bccaddress";
            regardingobjectid = "relatedtoid";
            MessageId = "messageidentifier";
        }

        private void FillWithXrmProperties()
        {
            // Dynamics keeps the body only in description, so isHtml is ignored.
            SetBody = (entity, body, isHtml) =>
            {
                entity.TrySetValue(description, body);
            };

            MessageDirection = new MessageDirectionCode(1, 0);
            MessageStatus = new MessageStatusCode(
                EmailService.StatusCode.Sent,
                EmailService.StatusCode.Received,
                -1);

            // The email metadata is looked up even when building the fallback schema; if it is
            // missing, the defaults "activityid" and "subject" are used.
            var activityMeta = Metadata.FindEntity("email", false);

            Activityid = (activityMeta != null) ? activityMeta.PrimaryKeyName : "activityid";
            cc = "cc";
            createdon = "createdon";
            directioncode = "directioncode";
            from = "from";
            mimetype = "mimetype";
            modifiedon = "modifiedon";
            description = "description";
            // Empty field names mark fields that are absent on Dynamics; SetBody here never writes
            // them.
            htmlBody = string.Empty;
            textBody = string.Empty;
            prioritycode = "prioritycode";
            renvaren_contentstatus = "renvaren_contentstatus";
            renvaren_createdas = "renvaren_createdas";
            renvaren_createdfrom = "renvaren_createdfrom";
            renvaren_eventid = "renvaren_eventid";
            renvaren_emailid = "renvaren_emailid";
            renvaren_historyid = "renvaren_historyid";
            renvaren_islocal = "renvaren_islocal";
            renvaren_snippet = "renvaren_snippet";
            renvaren_source = "renvaren_source";
            renvaren_statuscode = "renvaren_statuscode";
            renvaren_threadid = "renvaren_threadid";
            scheduledend = "scheduledend";
            scheduledstart = "scheduledstart";
            actualend = "actualend";
            actualstart = "actualstart";
            statuscode = "statuscode";
            // The metadata's primary field name takes precedence over "subject", so the key may
            // differ per organization.
            subject = (activityMeta != null) ? activityMeta.PrimaryFieldName : "subject";
            to = "to";
            bcc = "bcc";
            regardingobjectid = "regardingobjectid";
            MessageId = "messageid";
        }
        // ReSharper restore InconsistentNaming

        private static EmailSchema _fallbackSchema = null;
    }
}
