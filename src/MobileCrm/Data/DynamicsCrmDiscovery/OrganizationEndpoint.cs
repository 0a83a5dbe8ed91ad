/*
 * Holds one organization's endpoint data as an XmlSerializer type in the CrmDiscoveryService 2007
 * namespace: an integer authentication type plus the metadata service, organization service and
 * web application URLs. Each property reads and writes its backing field directly with no checks,
 * so null URLs and any integer value pass through unchanged.
 */
namespace MobileCrm.Data.DynamicsCrmDiscovery {
    using System.Diagnostics;
    using System.Xml.Serialization;

    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public class OrganizationEndpoint {
        
        /// <summary>
        /// Kept as a raw integer; the class gives it no meaning and does not limit its range.
        /// </summary>
        private int authenticationTypeField;
        
        private string crmMetadataServiceUrlField;
        
        private string crmServiceUrlField;
        
        private string webApplicationUrlField;

        /// <remarks/>
        public int AuthenticationType {
            get {
                return this.authenticationTypeField;
            }
            set {
                this.authenticationTypeField = value;
            }
        }

        /// <remarks/>
        public string CrmMetadataServiceUrl {
            get {
                return this.crmMetadataServiceUrlField;
            }
            set {
                this.crmMetadataServiceUrlField = value;
            }
        }

        /// <remarks/>
        public string CrmServiceUrl {
            get {
                return this.crmServiceUrlField;
            }
            set {
                this.crmServiceUrlField = value;
            }
        }

        /// <remarks/>
        public string WebApplicationUrl {
            get {
                return this.webApplicationUrlField;
            }
            set {
                this.webApplicationUrlField = value;
            }
        }
    }
}
