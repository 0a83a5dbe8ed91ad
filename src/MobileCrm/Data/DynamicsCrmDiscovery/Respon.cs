/*
 * Declares XML-serializable message types for a discovery service: an abstract Response base and
 * three request classes deriving from Request. The XmlInclude attributes on Response register each
 * listed subtype, so XmlSerializer can write and read an instance through a member declared as
 * Response and emit the matching xsi:type. Each request class is a plain property bag in which
 * every public property wraps one private field, and XmlSerializer turns each property into a
 * child element in the service's XML namespace. No class checks its values, so callers must set
 * whatever a given call needs before serializing.
 */
namespace MobileCrm.Data.DynamicsCrmDiscovery {
    using System;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrievePolicyResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveClientPatchesResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveOrganizationExtendedDetailsResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveCrmUserIdByExternalIdResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(IsEndUserNotificationAvailableResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveCrmTicketResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveOrganizationResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RetrieveOrganizationsResponse))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public abstract class Response {
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public class RetrieveCrmUserIdByExternalIdRequest : Request {
        
        /// <summary>
        /// The backing fields carry no attributes, so the XML element names come from the public
        /// property names, and a string property left null is omitted from the serialized request.
        /// </summary>
        private string externalIdField;
        
        /// <summary>
        /// OrganizationName and OrganizationId are stored separately, and nothing here keeps them
        /// consistent with each other.
        /// </summary>
        private string organizationNameField;
        
        /// <summary>
        /// Guid is a value type, so OrganizationId is always serialized; if it is never assigned it
        /// goes out as Guid.Empty rather than being left out.
        /// </summary>
        private System.Guid organizationIdField;
        
        /// <summary>
        /// PassportTicket and the UserId/Password pair are independent fields; nothing here
        /// requires one or the other, and both are sent if both are set.
        /// </summary>
        private string passportTicketField;
        
        private string userIdField;
        
        private string passwordField;
        
        /// <remarks/>
        public string ExternalId {
            get {
                // The accessors do no conversion or checking; a read returns exactly the reference
                // last assigned, including null.
                return this.externalIdField;
            }
            set {
                this.externalIdField = value;
            }
        }
        
        /// <remarks/>
        public string OrganizationName {
            get {
                return this.organizationNameField;
            }
            set {
                this.organizationNameField = value;
            }
        }
        
        /// <remarks/>
        public System.Guid OrganizationId {
            get {
                return this.organizationIdField;
            }
            set {
                this.organizationIdField = value;
            }
        }
        
        /// <remarks/>
        public string PassportTicket {
            get {
                return this.passportTicketField;
            }
            set {
                this.passportTicketField = value;
            }
        }
        
        /// <remarks/>
        public string UserId {
            get {
                return this.userIdField;
            }
            set {
                this.userIdField = value;
            }
        }
        
        /// <remarks/>
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public class RetrieveCrmTicketRequest : Request {
        
        /// <summary>
        /// Holds the same credential and organization-name fields as
        /// RetrieveCrmUserIdByExternalIdRequest, without ExternalId and OrganizationId.
        /// </summary>
        private string organizationNameField;
        
        private string passportTicketField;
        
        private string userIdField;
        
        private string passwordField;
        
        /// <remarks/>
        public string OrganizationName {
            get {
                return this.organizationNameField;
            }
            set {
                this.organizationNameField = value;
            }
        }
        
        /// <remarks/>
        public string PassportTicket {
            get {
                return this.passportTicketField;
            }
            set {
                this.passportTicketField = value;
            }
        }
        
        /// <remarks/>
        public string UserId {
            get {
                return this.userIdField;
            }
            set {
                this.userIdField = value;
            }
        }
        
        /// <remarks/>
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public class RetrieveOrganizationRequest : Request {
        
        /// <summary>
        /// Holds the same four strings as RetrieveCrmTicketRequest; as with every string property
        /// here, a null value is simply omitted when serialized.
        /// </summary>
        private string passportTicketField;
        
        private string userIdField;
        
        private string passwordField;
        
        private string organizationNameField;
        
        /// <remarks/>
        public string PassportTicket {
            get {
                return this.passportTicketField;
            }
            set {
                this.passportTicketField = value;
            }
        }
        
        /// <remarks/>
        public string UserId {
            get {
                return this.userIdField;
            }
            set {
                this.userIdField = value;
            }
        }
        
        /// <remarks/>
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        /// <remarks/>
        public string OrganizationName {
            get {
                return this.organizationNameField;
            }
            set {
                this.organizationNameField = value;
            }
        }
    }
}
