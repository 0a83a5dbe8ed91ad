using System.Xml.Serialization;

namespace MobileCrm.Data.DynamicsCrmDiscovery;
/// <remarks/>
[XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
public enum EndUserNotificationClient
{
    /// <remarks/>
    None,

    /// <remarks/>
    WebApplication,

    /// <remarks/>
    Portal,

    /// <remarks/>
    Outlook,

    /// <remarks/>
    Email,
}
