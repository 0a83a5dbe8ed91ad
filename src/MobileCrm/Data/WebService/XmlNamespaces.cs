namespace MobileCrm.Data.WebService
{
    /// <summary>
    /// Provides some constants for Xml namespaces, namely those used in Soap messages.
    /// </summary>
    public static class XmlNamespaces
    {
        // Xml base
        /// <summary>
        /// DefaultNamespace
        /// </summary>
        public const string Default = "http://www.w3.org/2000/xmlns/";

        /// <summary>
        /// XsiNamespace
        /// </summary>
        public const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// XsdNamespace
        /// </summary>
        public const string XsdNamespace = "http://www.w3.org/2001/XMLSchema";

        /// <summary>
        /// Used for serializing custom types, such as our nullable types.
        /// </summary>
        public const string Serialization = "http://schemas.microsoft.com/2003/10/Serialization/";

        // System assembly
        /// <summary>
        /// CollectionGeneric
        /// </summary>
        public const string CollectionGeneric = "http://schemas.datacontract.org/2004/07/System.Collections.Generic";

        /// <summary>
        /// Collection
        /// </summary>
        public const string Collection = "http://schemas.datacontract.org/2004/07/System.Collections.Generic";

        // Soap

        public const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Soap12
        /// </summary>
        public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";

        /// <summary>
        /// Soap12Addressing
        /// </summary>
        public const string Soap12Addressing = "http://www.w3.org/2005/08/addressing";

        /// <summary>
        /// Soap12Security
        /// </summary>
        public const string Soap12Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        /// <summary>
        /// Soap12SecurityEx
        /// </summary>
        public const string Soap12SecurityEx = "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd";

        /// <summary>
        /// Soap12SecurityTrust
        /// </summary>
        public const string Soap12SecurityTrust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";

        /// <summary>
        /// An older WS-Trust namespace kept next to the 200512 one, because servers can answer in
        /// either.
        /// </summary>
        public const string Soap12SecurityTrust2 = "http://schemas.xmlsoap.org/ws/2005/02/trust";

        /// <summary>
        /// Soap12SecurityPolicy
        /// </summary>
        public const string Soap12SecurityPolicy = "http://schemas.xmlsoap.org/ws/2004/09/policy";

        /// <summary>
        /// Soap12SecurityUtility
        /// </summary>
        public const string Soap12SecurityUtility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        /// <summary>
        /// Soap12SecuritySignature
        /// </summary>
        public const string Soap12SecuritySignature = "http://www.w3.org/2000/09/xmldsig#";


        // Dynamics CRM
        /// <summary>
        /// PassportSoapFault
        /// </summary>
        public const string PassportSoapFault = "http://schemas.microsoft.com/Passport/SoapServices/SOAPFault";

        /// <summary>
        /// Namespace of the CrmSdk 2006 services.
        /// </summary>
        public const string WebServices2006 = "http://schemas.microsoft.com/crm/2006/WebServices";

        /// <summary>
        /// Namespace of the CrmSdk 2007 services.
        /// </summary>
        public const string WebServices2007 = "http://schemas.microsoft.com/crm/2007/WebServices";

        /// <summary>
        /// DiscoveryAMSX
        /// </summary>
        public const string DiscoveryAMSX = "http://schemas.microsoft.com/crm/2007/CrmDiscoveryService";





        // Xrm
        /// <summary>
        /// CrmContractsWCF
        /// </summary>
        public const string CrmContractsWCF = "http://schemas.microsoft.com/crm/2011/Contracts";

        /// <summary>
        /// XrmContractsWCF
        /// </summary>
        public const string XrmContractsWCF = "http://schemas.microsoft.com/xrm/2011/Contracts";

        /// <summary>
        /// XrmContractsWCF2012
        /// </summary>
        public const string XrmContractsWCF2012 = "http://schemas.microsoft.com/xrm/2012/Contracts";

        /// <summary>
        /// DiscoveryWCF
        /// </summary>
        public const string DiscoveryWCF = "http://schemas.microsoft.com/xrm/2011/Contracts/Discovery";

        /// <summary>
        /// MetadataWCF
        /// </summary>
        public const string MetadataWCF = "http://schemas.microsoft.com/xrm/2011/Metadata";

        /// <summary>
        /// OrganizationWCF
        /// </summary>
        public const string OrganizationWCF = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";

        /// <summary>
        /// OrganizationWCF2012
        /// </summary>
        public const string OrganizationWCF2012 = "http://schemas.microsoft.com/xrm/2012/Contracts/Services";

        /// <summary>
        /// Core types for complex types of CrmSdk 2006.
        /// </summary>
        public const string CoreTypes2006 = "http://schemas.microsoft.com/crm/2006/CoreTypes";

        /// <summary>
        /// Core types for complex types of CrmSdk 2007.
        /// </summary>
        public const string CoreTypes2007 = "http://schemas.microsoft.com/crm/2007/CoreTypes";

        /// <summary>
        /// PasswordText
        /// </summary>
        public const string PasswordText = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";
    }
}
